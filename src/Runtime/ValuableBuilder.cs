/*
 * Builds pickable valuable prefabs from a declarative spec and registers them through REPOLib.
 * Register looks for a template valuable among the game's resources, clones it under a hidden
 * holder that persists across scenes, and replaces the clone's children with OBJ meshes and
 * spec-defined colliders. It then overrides the presets on the clone's ValuableObject. Loaded
 * meshes, textures, solid-colour textures and the flat normal texture are cached in static fields
 * shared by every build, and one-shot flags limit some diagnostic logging to the first material
 * built. The remaining types are plain data holders for the spec and a small gradient factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

namespace TankMod.Runtime;

internal static class ValuableBuilder
{
    /// <summary>
    /// Parent of every built prefab. Because it is inactive, clones placed under it are inactive in
    /// the hierarchy and stay dormant until the game instantiates them elsewhere.
    /// </summary>
    private static GameObject _holder;
    /// <summary>
    /// One-shot flags. The template shader's property list and its shine values are logged only for
    /// the first material that goes through the template path.
    /// </summary>
    private static bool _shaderLogged;
    private static bool _shineLogged;
    private static Shader _standardShader;
    /// <summary>
    /// Separates "not yet looked up" from "looked up and got null", so a failed Shader.Find runs
    /// only once.
    /// </summary>
    private static bool _standardChecked;

    /// <summary>
    /// Matches shader texture property names that hold data rather than colour. For example,
    /// "_BumpMap" matches "bump" but "_MainTex" matches nothing. An underscore is a word character,
    /// so "\bao\b" cannot match "_AO" and the separate "_ao" branch catches it.
    /// </summary>
    private static readonly Regex DataMapPattern = new Regex(
        @"normal|bump|metal|occlusion|emission|emissive|detail|mask|height|parallax|spec|rough|gloss|\bao\b|_ao",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Keyed by path plus merged flag. The inner dictionary maps part names to meshes, and the same
    /// Mesh instances are reused by every prefab built from that OBJ.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, Mesh>> MeshCache =
        new Dictionary<string, Dictionary<string, Mesh>>();
    private static readonly Dictionary<string, Texture2D> TextureCache =
        new Dictionary<string, Texture2D>();
    /// <summary>
    /// Keyed by the exact Color value, so two colours that differ in any float component get
    /// separate textures.
    /// </summary>
    private static readonly Dictionary<Color, Texture2D> SolidCache =
        new Dictionary<Color, Texture2D>();
    private static Texture2D _flatNormal;

    internal static Transform Holder
    {
        get
        {
            if (_holder == null)
            {
                // DontDestroyOnLoad keeps the holder and every prefab under it alive through scene
                // loads.
                _holder = new GameObject("TankMod Prefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            return _holder.transform;
        }
    }

    /// <summary>
    /// Returns TemplateMissing when no template is found yet, which is kept apart from Failed. Any
    /// exception from building or registering is logged and turned into Failed, so nothing
    /// propagates to the caller.
    /// </summary>
    public static Result Register(ValuableSpec spec, int attempt)
    {
        try
        {
            var template = FindTemplate(spec, attempt);
            if (template == null)
            {
                return Result.TemplateMissing;
            }
            var prefab = Build(spec, template);
            REPOLib.Modules.Valuables.RegisterValuable(
                prefab,
                spec.LevelPresets.ToList());
            TankModPlugin.Logger.LogInfo($"Registered valuable '{spec.Name}' (template '{template.name}', attempt {attempt}).");
            return Result.Registered;
        }
        catch (Exception ex)
        {
            TankModPlugin.Logger.LogError($"Failed to register valuable '{spec.Name}': {ex}");
            return Result.Failed;
        }
    }

    /// <summary>
    /// Tries in order: the explicit Resources path in spec.Template, then the first plain valuable
    /// in the tiny folder, the small folder and the whole Valuables folder, then any loaded
    /// ValuableObject outside a valid scene, meaning a prefab asset rather than a scene instance.
    /// </summary>
    private static GameObject FindTemplate(ValuableSpec spec, int attempt)
    {
        var explicitAsset = Resources.Load<GameObject>(spec.Template);
        if (explicitAsset != null)
        {
            return explicitAsset;
        }

        // Prefer the smallest tiers.
        string[] folders = { "Valuables/01 Tiny", "Valuables/02 Small", "Valuables" };
        foreach (var folder in folders)
        {
            var candidate = Resources.LoadAll<GameObject>(folder).FirstOrDefault(IsPlainValuable);
            if (candidate != null)
            {
                return candidate;
            }
        }

        var loadedPrefab = Resources
            .FindObjectsOfTypeAll<ValuableObject>()
            .Where(v => v.gameObject.scene.IsValid() == false)
            .Select(v => v.gameObject)
            .FirstOrDefault();
        if (loadedPrefab != null)
        {
            return loadedPrefab;
        }

        // Throttles the warning to attempts 0, 120, 240 and so on. The counts it prints show how
        // many candidates each search could see.
        if (attempt == 0 || attempt % 120 == 0)
        {
            TankModPlugin.Logger.LogWarning(
                $"No valuable template yet (attempt {attempt}): " +
                $"'{spec.Template}' not found; " +
                $"LoadAll('Valuables')={Resources.LoadAll<GameObject>("Valuables").Length}, " +
                $"loaded ValuableObjects={Resources.FindObjectsOfTypeAll<ValuableObject>().Length}.");
        }

        return null;
    }

    /// <summary>
    /// A usable template needs both a ValuableObject and a Rigidbody on its root.
    /// </summary>
    private static bool IsPlainValuable(GameObject go)
    {
        return go.GetComponent<ValuableObject>() != null
            && go.GetComponent<Rigidbody>() != null;
    }

    /// <summary>
    /// The template's first renderer material and collider physics material are read from the
    /// template itself, so removing the clone's children does not affect them. Components on the
    /// clone's root, such as ValuableObject, are kept, and only its children are replaced.
    /// </summary>
    private static GameObject Build(ValuableSpec spec, GameObject template)
    {
        var root = UnityEngine.Object.Instantiate(template, Holder);
        root.name = spec.Name;

        var templateRenderer = template.GetComponentInChildren<Renderer>(true);
        var baseMaterial = templateRenderer != null ? templateRenderer.sharedMaterial : null;
        var templateCollider = template.GetComponentInChildren<Collider>(true);
        var physicsMaterial = GetPhysicsMaterial(templateCollider);

        // Replace the template's whole child hierarchy.
        foreach (Transform child in root.transform.Cast<Transform>().ToList())
        {
            UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
        // The resulting hierarchy is root, then "Object", then a visuals node holding one child
        // per mesh part. Colliders are siblings of the visuals under "Object".
        var objectNode = new GameObject("Object").transform;
        objectNode.SetParent(root.transform, false);
        objectNode.localPosition = spec.ObjectPosition;
        objectNode.localRotation = Quaternion.Euler(spec.ObjectEuler);

        BuildVisuals(spec, objectNode, baseMaterial);
        BuildColliders(spec, objectNode, physicsMaterial);
        // Runs last. It throws when the root has no ValuableObject, and Register turns that into
        // Failed.
        ApplyValuableSettings(spec, root);
        return root;
    }

    /// <summary>
    /// Each part spec picks a mesh by name from the loaded OBJ and gets its own child with a
    /// MeshFilter, a MeshRenderer and a fresh material. An unknown part name throws and lists the
    /// available names. A spec with parts "body" and "lid" yields two children.
    /// </summary>
    private static void BuildVisuals(ValuableSpec spec, Transform objectNode, Material baseMaterial)
    {
        // A "*" part asks for a single merged mesh; keep every other part separate.
        var merged = spec.Parts.Any(p => p.Part == "*");
        var meshes = LoadMeshes(spec.Folder + "/" + spec.ObjFile, merged);
        var visuals = new GameObject(spec.Name.ToLowerInvariant()).transform;
        visuals.SetParent(objectNode, false);
        visuals.localPosition = spec.VisualPosition;
        visuals.localRotation = Quaternion.Euler(spec.VisualRotationEuler);
        visuals.localScale = spec.VisualScale;
        // Only a non-zero speed adds SpinWhenHeld, so the default of 0 leaves the visuals static.
        if (spec.SpinWhenHeldSpeed != 0f)
        {
            visuals.gameObject.AddComponent<SpinWhenHeld>().DegreesPerSecond = spec.SpinWhenHeldSpeed;
        }

        foreach (var partSpec in spec.Parts)
        {
            if (!meshes.TryGetValue(partSpec.Part, out var mesh))
            {
                throw new KeyNotFoundException(
                    $"OBJ '{spec.ObjFile}' has no part '{partSpec.Part}'. Parts: {string.Join(", ", meshes.Keys)}");
            }
            // The triangle count is the index array length divided by 3, so 36 indices are logged
            // as 12 triangles.
            TankModPlugin.Logger.LogInfo(
                $"{spec.Name}/{partSpec.Part}: {mesh.vertexCount} vertices, {mesh.triangles.Length / 3} triangles, "
                + $"uv={mesh.uv.Length > 0}, size={mesh.bounds.size}");
            var go = new GameObject(partSpec.Part);
            go.transform.SetParent(visuals, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = CreateMaterial(baseMaterial, partSpec, spec.Folder, spec.Shiny);
        }
    }

    /// <summary>
    /// The key joins path and flag, as in "folder/model.obj|True", so merged and split loads of one
    /// file are cached separately. If loading throws, nothing is cached and the next call retries.
    /// </summary>
    internal static Dictionary<string, Mesh> LoadMeshes(string path, bool merged)
    {
        var cacheKey = $"{path}|{merged}";
        if (!MeshCache.TryGetValue(cacheKey, out var meshes))
        {
            MeshCache[cacheKey] = meshes = ObjLoader.Load(EmbeddedAssets.ReadText(path), merged);
        }
        return meshes;
    }

    /// <summary>
    /// Caches by full embedded path, so parts that share a texture file share one Texture2D.
    /// </summary>
    private static Texture2D LoadTexture(string path)
    {
        if (!TextureCache.TryGetValue(path, out var texture))
        {
            TextureCache[path] = texture = EmbeddedAssets.LoadTexture(path, false);
        }
        return texture;
    }

    /// <summary>
    /// Resolved on first access only, and the outcome is logged once.
    /// </summary>
    private static Shader StandardShader
    {
        get
        {
            if (!_standardChecked)
            {
                _standardChecked = true;
                _standardShader = Shader.Find("Standard");
                TankModPlugin.Logger.LogInfo(_standardShader != null
                    ? "Using the Standard shader for non-shiny valuables."
                    : "Standard shader not available, non-shiny valuables fall back to the template's ShinyMetal.");
            }
            return _standardShader;
        }
    }

    /// <summary>A lit Standard material with no metal and little gloss.</summary>
    private static Material CreateStandardMaterial(Shader shader, MeshPartSpec part, string folder)
    {
        var material = new Material(shader) { name = part.Part };
        if (string.IsNullOrEmpty(part.Texture))
        {
            material.color = part.Color;
        }
        else
        {
            material.color = Color.white;
            material.mainTexture = LoadTexture(folder + "/" + part.Texture);
        }
        if (material.HasProperty("_Metallic")) { material.SetFloat("_Metallic", 0f); }
        if (material.HasProperty("_Glossiness")) { material.SetFloat("_Glossiness", 0.1f); }
        if (material.HasProperty("_GlossMapScale")) { material.SetFloat("_GlossMapScale", 0.1f); }
        TankModPlugin.Logger.LogInfo(
            $"Material '{part.Part}': Standard, " + (string.IsNullOrEmpty(part.Texture) ? $"colour {part.Color}" : $"texture {part.Texture}"));
        return material;
    }

    // A part without a texture gets a small texture of its colour in the albedo slot,
    // so the mesh keeps using its own UVs.
    internal static Material CreateMaterial(Material baseMaterial, MeshPartSpec part, string folder, bool shiny)
    {
        if (!shiny)
        {
            var standard = StandardShader;
            if (standard != null)
            {
                return CreateStandardMaterial(standard, part, folder);
            }
        }
        var material = baseMaterial != null
            ? new Material(baseMaterial)
            : new Material(Shader.Find("Standard"));
        material.name = part.Part;
        var shader = material.shader;
        if (!_shaderLogged)
        {
            _shaderLogged = true;
            var props = Enumerable
                .Range(0, shader.GetPropertyCount())
                .Select(i => $"{shader.GetPropertyName(i)}:{shader.GetPropertyType(i)}");
            TankModPlugin.Logger.LogInfo("Template shader '" + shader.name + "' properties: " + string.Join(", ", props));
        }
        if (!_shineLogged && material.HasProperty("_ShineColor"))
        {
            _shineLogged = true;
            TankModPlugin.Logger.LogInfo(
                $"Template shine: _ShineColor={material.GetColor("_ShineColor")}, " +
                $"_Shine_Remap={material.GetVector("_Shine_Remap")}, " +
                $"_T_Remap={material.GetVector("_T_Remap")}");
        }
        // Colour textures go to the template's main slot; map-like textures (normals,
        // metallic, AO, emission) get neutral values instead.
        string albedoProperty = null;
        var colorProperties = new List<string>();
        // Looks only at 2D texture properties. "_texcoord" is skipped, data maps are neutralised,
        // and every other name becomes an albedo candidate. "_NormalMap" gets the flat normal,
        // while "_BumpMap" matches "bump" without containing "normal" and is cleared to null.
        for (var i = 0; i < shader.GetPropertyCount(); i++)
        {
            if (shader.GetPropertyType(i) != ShaderPropertyType.Texture
                || shader.GetPropertyTextureDimension(i) != TextureDimension.Tex2D)
            {
                continue;
            }
            var name = shader.GetPropertyName(i);
            if (name == "_texcoord")
            {
                continue;
            }
            if (DataMapPattern.IsMatch(name))
            {
                // Normal maps read as a flat normal; other map-like textures are cleared.
                material.SetTexture(name, name.IndexOf("normal", StringComparison.OrdinalIgnoreCase) >= 0
                    ? FlatNormalTexture : null);
            }
            else
            {
                colorProperties.Add(name);
            }
        }
        // Known albedo names are tried in this order. Failing that, the first remaining colour
        // property is used. If there is none, albedoProperty stays null and no texture is
        // assigned.
        foreach (var candidate in new[] { "_Texture", "_MainTex", "_BaseMap", "_Albedo" })
        {
            if (colorProperties.Contains(candidate))
            {
                albedoProperty = candidate;
                break;
            }
        }
        if (albedoProperty == null)
        {
            albedoProperty = colorProperties.FirstOrDefault();
        }
        // Turns off Standard-style feature keywords so the shader does not sample the maps that
        // were just cleared or flattened.
        foreach (var keyword in new[]
        {
            "_NORMALMAP", "_METALLICGLOSSMAP", "_SPECGLOSSMAP", "_PARALLAXMAP", "_EMISSION", "_DETAIL_MULX2",
        })
        {
            material.DisableKeyword(keyword);
        }
        if (material.HasProperty("_Metallic")) { material.SetFloat("_Metallic", 0f); }
        if (material.HasProperty("_Glossiness")) { material.SetFloat("_Glossiness", 0.3f); }
        if (material.HasProperty("_Smoothness")) { material.SetFloat("_Smoothness", 0.3f); }
        if (material.HasProperty("_EmissionColor")) { material.SetColor("_EmissionColor", Color.black); }

        var albedo = string.IsNullOrEmpty(part.Texture)
            ? SolidTexture(part.Color)
            : LoadTexture(folder + "/" + part.Texture);
        if (albedoProperty != null)
        {
            material.SetTexture(albedoProperty, albedo);
        }
        // A non-shiny part reaches this point only when the Standard shader could not be found.
        if (!shiny)
        {
            // Zero the shine colour and drop the reflection texture.
            if (material.HasProperty("_ShineColor")) { material.SetColor("_ShineColor", Color.black); }
            if (material.HasProperty("_Reflection")) { material.SetTexture("_Reflection", null); }
        }
        // Tints are set to white because the part colour already lives in the albedo texture.
        // Keeping the template's tint would multiply into it.
        if (material.HasProperty("_Color")) { material.SetColor("_Color", Color.white); }
        if (material.HasProperty("_BaseColor")) { material.SetColor("_BaseColor", Color.white); }
        TankModPlugin.Logger.LogInfo($"Material '{part.Part}': albedo '{(string.IsNullOrEmpty(part.Texture) ? "solid " + part.Color : part.Texture)}' -> slot '{albedoProperty}' ({albedo.width}x{albedo.height})");
        return material;
    }

    /// <summary>
    /// A 4x4 linear texture whose pixel (0.5, 0.5, 1) decodes to the tangent-space normal (0, 0,
    /// 1), which leaves surface shading unchanged. Apply with makeNoLongerReadable set to true
    /// drops the CPU-side copy after upload.
    /// </summary>
    private static Texture2D FlatNormalTexture
    {
        get
        {
            if (_flatNormal == null)
            {
                _flatNormal = new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = "flat normal" };
                _flatNormal.SetPixels(Enumerable.Repeat(new Color(0.5f, 0.5f, 1f, 1f), 16).ToArray());
                _flatNormal.Apply(false, true);
            }
            return _flatNormal;
        }
    }

    /// <summary>
    /// A 4x4 single-colour texture, so any UV the mesh carries samples the same colour. Point
    /// filtering avoids blending at the edges. Results are cached per colour and never released.
    /// </summary>
    private static Texture2D SolidTexture(Color color)
    {
        if (SolidCache.TryGetValue(color, out var cached))
        {
            return cached;
        }
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false)
        {
            name = $"solid {color}",
            filterMode = FilterMode.Point,
        };
        texture.SetPixels(Enumerable.Repeat(color, 16).ToArray());
        texture.Apply(false, true);
        return SolidCache[color] = texture;
    }

    // Collider.sharedMaterial is accessed by reflection, so the physics material stays untyped here.
    private static readonly PropertyInfo SharedMaterialProperty =
        typeof(Collider).GetProperty("sharedMaterial");

    /// <summary>
    /// Returns null for a null collider, or when the reflected property was not found.
    /// </summary>
    internal static object GetPhysicsMaterial(Collider collider)
    {
        return collider == null ? null : SharedMaterialProperty?.GetValue(collider, null);
    }

    /// <summary>
    /// A null material is skipped, so the collider keeps its default physics material.
    /// </summary>
    private static void SetPhysicsMaterial(Collider collider, object material)
    {
        if (material != null)
        {
            SharedMaterialProperty?.SetValue(collider, material, null);
        }
    }

    private static void BuildColliders(ValuableSpec spec, Transform objectNode, object physicsMaterial)
    {
        BuildColliders(spec.Colliders, objectNode, physicsMaterial);
    }

    /// <summary>
    /// Each spec entry becomes one child of objectNode named by index, such as "Valuable Collider
    /// (0)". The layer falls back to 0 when "PhysGrabObject" does not exist. The tag must be
    /// defined in the project, because Unity throws when assigning an unknown tag.
    /// </summary>
    internal static void BuildColliders(ColliderSpec[] colliders, Transform objectNode, object physicsMaterial)
    {
        var layer = LayerMask.NameToLayer("PhysGrabObject");
        for (var i = 0; i < colliders.Length; i++)
        {
            var specCollider = colliders[i];
            var go = new GameObject($"Valuable Collider ({i})")
            {
                layer = layer == -1 ? 0 : layer,
                tag = "Phys Grab Object",
            };
            go.transform.SetParent(objectNode, false);
            go.transform.localPosition = specCollider.Position;
            go.transform.localRotation = Quaternion.Euler(specCollider.Euler);
            go.transform.localScale = specCollider.Scale;

            Collider collider;
            // Every kind other than Box is built as a capsule.
            if (specCollider.Kind == ColliderKind.Box)
            {
                var box = go.AddComponent<BoxCollider>();
                box.size = specCollider.Size;
                box.center = specCollider.Center;
                collider = box;
                go.AddComponent<PhysGrabObjectBoxCollider>();
            }
            else
            {
                var capsule = go.AddComponent<CapsuleCollider>();
                capsule.radius = specCollider.Radius;
                capsule.height = specCollider.Height;
                // Unity reads the capsule direction as an axis index: 0 is X, 1 is Y and 2 is Z.
                capsule.direction = specCollider.Direction;
                capsule.center = specCollider.Center;
                collider = capsule;
                go.AddComponent<PhysGrabObjectCapsuleCollider>();
            }
            SetPhysicsMaterial(collider, physicsMaterial);
            go.AddComponent<PhysGrabObjectCollider>().colliderID = specCollider.ColliderId;
        }
    }

    /// <summary>
    /// Each preset name falls back to the template's current preset when it is empty or cannot be
    /// found. A custom impact sound replaces whichever audio preset results, so that preset must
    /// exist.
    /// </summary>
    private static void ApplyValuableSettings(ValuableSpec spec, GameObject root)
    {
        var valuable = root.GetComponent<ValuableObject>();
        if (valuable == null)
        {
            throw new InvalidOperationException("Template has no ValuableObject.");
        }

        valuable.durabilityPreset = Preset<Durability>("durability", spec.DurabilityPreset, valuable.durabilityPreset);

        valuable.physAttributePreset = Preset<PhysAttribute>("phys", spec.PhysAttributePreset, valuable.physAttributePreset);
        valuable.audioPreset = Preset<PhysAudio>("audio", spec.PhysAudioPreset, valuable.audioPreset);
        if (!string.IsNullOrEmpty(spec.ImpactAudioPath))
        {
            var originalPreset = valuable.audioPreset;
            if (originalPreset == null)
            {
                throw new InvalidOperationException("No original PhysAudio preset available.");
            }
            var clip = EmbeddedAssets.LoadWavPcm16(spec.ImpactAudioPath);
            valuable.audioPreset = CreateImpactAudioPreset(originalPreset, spec.Name, clip);
            TankModPlugin.Logger.LogInfo(
                $"Loaded custom impact audio for '{spec.Name}': {spec.ImpactAudioPath}");
        }

        // A ValueMax below ValueMin is raised to ValueMin. For example, min 500 with max -1 gives
        // a fixed value of 500. DontUnloadUnusedAsset keeps this unreferenced ScriptableObject
        // from being unloaded as unused.
        if (spec.ValueMin >= 0f)
        {
            var value = ScriptableObject.CreateInstance<Value>();
            value.name = spec.Name + " value";
            value.valueMin = spec.ValueMin;
            value.valueMax = spec.ValueMax >= spec.ValueMin ? spec.ValueMax : spec.ValueMin;
            value.hideFlags = HideFlags.DontUnloadUnusedAsset;
            valuable.valuePreset = value;
        }
        else
        {
            valuable.valuePreset = Preset<Value>("value", spec.ValuePreset, valuable.valuePreset);
        }

        valuable.audioPresetPitch = spec.AudioPitch;
        valuable.volumeType = spec.Volume;
        // A null gradient keeps the template's particle colours.
        if (spec.ParticleColors != null)
        {
            valuable.particleColors = spec.ParticleColors;
        }
    }

    /// <summary>
    /// Builds a new preset rather than editing the shared original. All seven impact, break and
    /// destroy sounds are cloned and given the same clip.
    /// </summary>
    private static PhysAudio CreateImpactAudioPreset(
        PhysAudio original,
        string name,
        AudioClip clip)
    {
        var preset = ScriptableObject.CreateInstance<PhysAudio>();
        preset.name = name + " custom audio";
        preset.hideFlags = HideFlags.DontUnloadUnusedAsset;
        preset.impactLight = CloneCustomSound(original.impactLight, clip);
        preset.impactMedium = CloneCustomSound(original.impactMedium, clip);
        preset.impactHeavy = CloneCustomSound(original.impactHeavy, clip);
        preset.breakLight = CloneCustomSound(original.breakLight, clip);
        preset.breakMedium = CloneCustomSound(original.breakMedium, clip);
        preset.breakHeavy = CloneCustomSound(original.breakHeavy, clip);
        preset.destroy = CloneCustomSound(original.destroy, clip);
        return preset;
    }

    /// <summary>
    /// Starts from the original sound's settings, then forces the single custom clip, the impact
    /// audio type, full volume and no volume randomisation.
    /// </summary>
    private static Sound CloneCustomSound(Sound original, AudioClip clip)
    {
        var sound = CloneSound(original);
        sound.Sounds = new[] { clip };
        sound.Type = AudioManager.AudioType.PhysObjectImpact;
        sound.Volume = 1f;
        sound.VolumeRandom = 0f;
        return sound;
    }

    /// <summary>
    /// The new Sound instance keeps later field assignments on the copy rather than on the
    /// original.
    /// </summary>
    private static Sound CloneSound(Sound original)
    {
        var sound = new Sound();
        Sound.CopySound(original, sound);
        return sound;
    }

    /// <summary>
    /// An empty name returns the fallback silently. A name that PresetLibrary cannot resolve logs a
    /// warning and also returns the fallback.
    /// </summary>
    internal static T Preset<T>(string kind, string name, T fallback) where T : UnityEngine.Object
    {
        if (!string.IsNullOrEmpty(name))
        {
            var found = PresetLibrary.Find<T>(kind, name);
            if (found != null)
            {
                return found;
            }
            TankModPlugin.Logger.LogWarning(typeof(T).Name + $" preset '{name}' not found, using the template's.");
        }
        return fallback;
    }

    internal enum Result
    {
        Registered,
        Failed,
        TemplateMissing,
    }
}

internal enum ColliderKind
{
    Box,
    Capsule,
}

/// <summary>Shape and placement of one valuable collider.</summary>
internal sealed class ColliderSpec
{
    /// <summary>
    /// Position, Euler and Scale place the collider's own GameObject, while Center offsets the
    /// shape inside it.
    /// </summary>
    public ColliderKind Kind;
    public UnityEngine.Vector3 Position;
    public UnityEngine.Vector3 Euler = UnityEngine.Vector3.zero;
    public UnityEngine.Vector3 Scale = UnityEngine.Vector3.one;
    public UnityEngine.Vector3 Center;
    // Box
    public UnityEngine.Vector3 Size = UnityEngine.Vector3.one;
    // Capsule
    public float Radius = 0.5f;
    public float Height = 2f;
    public int Direction = 1;
    /// <summary>
    /// Copied onto the PhysGrabObjectCollider added next to the shape.
    /// </summary>
    public int ColliderId;
}

internal sealed class MeshPartSpec
{
    /// <summary>
    /// The default "*" asks for the merged mesh. An empty Texture makes the part use Color through
    /// a solid texture or the material colour.
    /// </summary>
    public string Part = "*";
    public string Texture = "";
    public UnityEngine.Color Color = UnityEngine.Color.white;
}

/// <summary>How to turn a raw OBJ model into a pickable REPO valuable.</summary>
internal sealed class ValuableSpec
{
    public string Name = "";
    /// <summary>
    /// Tried first as a Resources path before the folder search.
    /// </summary>
    public string Template = "Valuables/01 Tiny/Valuable Diamond";
    public string Folder = "";
    /// <summary>
    /// Folder and ObjFile are joined with "/" to form the embedded OBJ path. Texture names are
    /// resolved inside Folder the same way.
    /// </summary>
    public string ObjFile = "";
    public MeshPartSpec[] Parts = Array.Empty<MeshPartSpec>();

    public UnityEngine.Vector3 ObjectPosition;
    public UnityEngine.Vector3 ObjectEuler;
    public UnityEngine.Vector3 VisualPosition;
    public ColliderSpec[] Colliders = Array.Empty<ColliderSpec>();
    public UnityEngine.Vector3 VisualRotationEuler = UnityEngine.Vector3.zero;
    public UnityEngine.Vector3 VisualScale = UnityEngine.Vector3.one;
    public ValuableVolume.Type Volume = ValuableVolume.Type.Small;
    public string DurabilityPreset = "Durability Default";
    public string ValuePreset = "";
    // A non-negative ValueMin defines this pickup's value range; otherwise ValuePreset is used.
    public float ValueMin = -1f;
    public float ValueMax = -1f;
    public string PhysAttributePreset = "";
    public string PhysAudioPreset = "";
    // Embedded WAV that replaces every impact and break sound of the audio preset.
    public string ImpactAudioPath = "";
    public float AudioPitch = 1f;
    public float SpinWhenHeldSpeed;
    public UnityEngine.Gradient ParticleColors;
    /// <summary>
    /// Shiny keeps the template's reflective material path. When it is false, the Standard shader
    /// is preferred.
    /// </summary>
    public bool Shiny;
    /// <summary>
    /// Level preset names passed to REPOLib when the prefab is registered.
    /// </summary>
    public string[] LevelPresets = { "Valuables - Generic" };
}

internal static class Gradients
{
    /// <summary>
    /// One colour key per tuple, with alpha fixed at 1 at both ends. For example, (1,0,0,0) and
    /// (0,0,1,1) give a gradient from red at time 0 to blue at time 1.
    /// </summary>
    public static UnityEngine.Gradient Make(
        UnityEngine.GradientMode mode,
        params (float R, float G, float B, float Time)[] keys)
    {
        var gradient = new UnityEngine.Gradient();
        gradient.colorKeys = keys.Select(k =>
                new UnityEngine.GradientColorKey(new UnityEngine.Color(k.R, k.G, k.B), k.Time))
            .ToArray();
        gradient.alphaKeys = new[]
        {
            new UnityEngine.GradientAlphaKey(1f, 0f),
            new UnityEngine.GradientAlphaKey(1f, 1f),
        };
        gradient.mode = mode;
        return gradient;
    }
}
