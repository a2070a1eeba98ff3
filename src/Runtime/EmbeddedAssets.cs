/*
 * Resolves a path to a manifest resource of the plugin assembly and turns it into bytes, text, a
 * texture or an audio clip. Every loader reaches the resource through Open, which converts
 * backslashes to forward slashes on both sides and matches by suffix, ignoring case. When no
 * resource matches, Open throws with the full list of resource names. The WAV loader walks the
 * chunks itself and builds a non-streamed AudioClip from 16-bit samples.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TankMod.Runtime;

// Loads assets embedded as manifest resources in the plugin assembly.
internal static class EmbeddedAssets
{
    private static readonly Assembly Assembly = typeof(EmbeddedAssets).Assembly;
    /// <summary>
    /// Read once at type initialization. Open scans this array in manifest order, so the first name
    /// ending in the wanted path wins.
    /// </summary>
    private static readonly string[] Names = Assembly.GetManifestResourceNames();

    public static byte[] ReadBytes(string path)
    {
        using var stream = Open(path);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    public static string ReadText(string path)
    {
        using var stream = Open(path);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static Texture2D LoadTexture(string path, bool linear = false)
    {
        // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the decoded
        // image. The true argument requests a mipmap chain, and linear selects linear rather than
        // sRGB sampling.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
        {
            name = Path.GetFileNameWithoutExtension(path),
        };
        if (!ImageConversion.LoadImage(texture, ReadBytes(path)))
        {
            throw new InvalidDataException($"Could not decode texture '{path}'.");
        }

        // Repeat suits tiling material textures; LoadIcon switches its texture back to Clamp.
        texture.wrapMode = TextureWrapMode.Repeat;
        return texture;
    }

    private static Stream Open(string path)
    {
        var wanted = Normalize(path);
        var name = Names.FirstOrDefault(n => Normalize(n).EndsWith(wanted, StringComparison.OrdinalIgnoreCase));
        if (name == null)
        {
            throw new FileNotFoundException($"Embedded asset '{path}' not found. Available: {string.Join(", ", Names)}");
        }

        // A name was found in the assembly's own list, so a stream is expected and the result is
        // not null-checked.
        return Assembly.GetManifestResourceStream(name)!;
    }

    // Decodes a 16-bit PCM WAV resource into an AudioClip.
    public static AudioClip LoadWavPcm16(string path)
    {
        var bytes = ReadBytes(path);
        int channelCount = 0;
        int sampleRate = 0;
        var bitDepth = 0;
        var audioFormat = 0;
        var dataStart = -1;
        var dataByteLength = 0;

        using (var file = new MemoryStream(bytes))
        using (var reader = new BinaryReader(file))
        {
            // The first and third 32-bit words must equal fixed header tags. The second is a size
            // field that is read only to skip it.
            if (reader.ReadUInt32() != 0x46464952u)
            {
                throw new InvalidDataException("Invalid WAV file.");
            }

            reader.ReadUInt32();
            if (reader.ReadUInt32() != 0x45564157u)
            {
                throw new InvalidDataException("Invalid WAV file.");
            }

            // Walks chunks while a full 8-byte header, a four-character id plus a 32-bit size,
            // still fits. Chunks with any other id are skipped by seeking to the next one.
            while (file.Position + 8 <= file.Length)
            {
                var id = new string(reader.ReadChars(4));
                var size = reader.ReadInt32();
                var next = file.Position + size;
                if (id == "fmt ")
                {
                    audioFormat = reader.ReadUInt16();
                    channelCount = reader.ReadUInt16();
                    sampleRate = reader.ReadInt32();
                    // Byte rate and block align are skipped. Only the format code, channel count,
                    // sample rate and bit depth are kept.
                    reader.ReadInt32();
                    reader.ReadUInt16();
                    bitDepth = reader.ReadUInt16();
                }
                else if (id == "data")
                {
                    // Records only the offset and length of the data chunk. The samples are read
                    // later from the original byte array.
                    dataStart = (int)file.Position;
                    dataByteLength = size;
                }

                // Chunks are padded to an even length, so an odd size such as 7 advances 8 bytes.
                file.Position = next + (size & 1);
            }
        }

        // Format code 1 at 16 bits is the only layout accepted, as the error message states.
        if (audioFormat != 1 || bitDepth != 16)
        {
            throw new InvalidDataException($"Expected 16-bit PCM WAV. Format: {audioFormat}, Bit depth: {bitDepth}");
        }

        if (dataStart < 0 || channelCount <= 0 || sampleRate <= 0)
        {
            throw new InvalidDataException("WAV file is missing audio data.");
        }

        // Two bytes per sample, interleaved across channels. A 1000-byte data chunk gives 500
        // samples.
        var sampleCount = dataByteLength / 2;
        var samples = new float[sampleCount];
        for (var i = 0; i < sampleCount; i++)
        {
            var value = BitConverter.ToInt16(bytes, dataStart + i * 2);
            // Scales each sample into [-1, 1): -32768 maps to -1 and 32767 to about 0.99997.
            samples[i] = value / 32768f;
        }

        // A frame holds one sample per channel, so 500 stereo samples make 250 frames.
        var frameCount = sampleCount / channelCount;
        var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frameCount, channelCount, sampleRate, false);
        clip.SetData(samples, 0);
        // Keeps Unity's unused-asset cleanup from unloading the clip.
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    private static string Normalize(string s) => s.Replace('\\', '/');
}
