/*
 * Parses OBJ text line by line into three file-wide attribute lists and routes each face into a
 * named Group, which builds its own vertex list as corners arrive. Once every line has been read,
 * each group is turned into a Mesh, and the result is returned keyed by group name. The attribute
 * lists are shared across groups because OBJ indices count from the start of the file, not from
 * the start of a block. Each Group keeps its own vertex lookup, so the same corner reused inside
 * one group becomes one vertex, while the same corner used in two groups becomes two.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace TankMod.Runtime
{
    /// <summary>
    /// Wavefront .obj loader producing Unity meshes.
    /// Faces are fan-triangulated and every (position, uv, normal) index triple gets its own vertex, because OBJ
    /// indexes attributes independently while Unity meshes share one index buffer. Positions are mirrored on X to
    /// convert from Blender's right-handed space into Unity's left-handed space; normals follow the mirror.
    /// Each o/g block is its own mesh by default, while mergeGroups folds all geometry into a single mesh.
    /// </summary>
    internal static class ObjLoader
    {
        public static Dictionary<string, Mesh> Load(string text, bool mergeGroups = false)
        {
            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var groups = new Dictionary<string, Group>();
            Group current = null;

            // Splitting on '\n' alone still handles CRLF files, because Trim strips the trailing
            // '\r'.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;

                // A null separator splits on any whitespace, and RemoveEmptyEntries collapses runs
                // of spaces and tabs, so parts[0] is always the keyword of the non-empty line.
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // Keywords not listed here, such as material or smoothing statements, fall through
                // and are ignored.
                switch (parts[0])
                {
                    case "v":
                        positions.Add(new Vector3(ParseFloat(parts[1]), ParseFloat(parts[2]), ParseFloat(parts[3])));
                        break;
                    case "vt":
                        uvs.Add(new Vector2(ParseFloat(parts[1]), ParseFloat(parts[2])));
                        break;
                    case "vn":
                        normals.Add(new Vector3(ParseFloat(parts[1]), ParseFloat(parts[2]), ParseFloat(parts[3])));
                        break;
                    case "o":
                    case "g":
                        // Reusing a name reopens the existing group, so two g blocks with the same
                        // name fill one mesh; an o or g line with no name goes to "mesh".
                        current = GetGroup(groups, mergeGroups ? "*" : (parts.Length > 1 ? parts[1] : "mesh"));
                        break;
                    case "f":
                        // Faces that appear before any o or g line go to the default group, which
                        // is "*" when merging.
                        if (current == null)
                            current = GetGroup(groups, mergeGroups ? "*" : "mesh");
                        AddFace(current, parts, positions, uvs, normals);
                        break;
                }
            }

            // A group opened by an o or g line but given no faces still yields an empty mesh in
            // the result.
            var meshes = new Dictionary<string, Mesh>();
            foreach (var kvp in groups)
                meshes[kvp.Key] = kvp.Value.Build();
            return meshes;
        }

        private static Group GetGroup(Dictionary<string, Group> groups, string name)
        {
            if (!groups.TryGetValue(name, out Group group))
                groups[name] = group = new Group(name);
            return group;
        }

        /// <summary>
        /// InvariantCulture makes "0.5" parse the same way on systems whose locale uses a decimal
        /// comma.
        /// </summary>
        private static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static void AddFace(Group group, string[] parts, List<Vector3> positions, List<Vector2> uvs, List<Vector3> normals)
        {
            // There is one slot per face corner; parts[0] is the "f" keyword itself.
            int[] indices = new int[parts.Length - 1];
            for (int i = 1; i < parts.Length; i++)
            {
                // A corner can be v, v/t, v//n or v/t/n; an empty or missing component becomes -1,
                // meaning that attribute is absent.
                var comp = parts[i].Split('/');
                // Counts are taken at the moment the face is read, so a negative relative index
                // refers to attributes defined above this line.
                int v = Resolve(int.Parse(comp[0], CultureInfo.InvariantCulture), positions.Count);
                int t = comp.Length > 1 && comp[1].Length > 0 ? Resolve(int.Parse(comp[1], CultureInfo.InvariantCulture), uvs.Count) : -1;
                int n = comp.Length > 2 && comp[2].Length > 0 ? Resolve(int.Parse(comp[2], CultureInfo.InvariantCulture), normals.Count) : -1;
                indices[i - 1] = group.Vertex(v, t, n, positions, uvs, normals);
            }

            // Fan triangulation, reversed winding to match the X-mirrored handedness.
            for (int i = 1; i < indices.Length - 1; i++)
            {
                // For corners a b c d this emits (a,c,b) then (a,d,c); a triangle gives one
                // triangle, and a face with fewer than three corners adds none.
                group.Triangles.Add(indices[0]);
                group.Triangles.Add(indices[i + 1]);
                group.Triangles.Add(indices[i]);
            }
        }

        /// <summary>
        /// OBJ indices are 1-based, and negative values count back from the end: 3 becomes 2, and
        /// -1 with 10 entries becomes 9.
        /// </summary>
        private static int Resolve(int index, int count) => index > 0 ? index - 1 : count + index;

        /// <summary>
        /// Accumulates the output vertices, attributes and triangle indices of one mesh.
        /// </summary>
        private sealed class Group
        {
            public readonly string Name;
            public readonly List<int> Triangles = new List<int>();
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            /// <summary>
            /// Maps an OBJ corner (position, uv, normal) to its output vertex index; -1 is part of
            /// the key, so the same position with and without a uv gives two vertices.
            /// </summary>
            private readonly Dictionary<(int, int, int), int> _lookup = new Dictionary<(int, int, int), int>();
            private bool _hasUv;
            private bool _hasNormals;

            public Group(string name) { Name = name; }

            public int Vertex(int v, int t, int n, List<Vector3> positions, List<Vector2> uvs, List<Vector3> normals)
            {
                // A corner already seen returns the existing vertex, so shared corners of a fan or
                // of neighbouring faces are not duplicated.
                if (_lookup.TryGetValue((v, t, n), out int existing))
                    return existing;

                Vector3 p = positions[v];
                _vertices.Add(new Vector3(-p.x, p.y, p.z)); // X mirror: Blender (right-handed) to Unity (left-handed)
                // Placeholders keep _uvs and _normals the same length as _vertices, which SetUVs
                // and SetNormals require; the flags record whether any real value arrived.
                if (t >= 0) { _hasUv = true; _uvs.Add(uvs[t]); } else _uvs.Add(Vector2.zero);
                if (n >= 0) { _hasNormals = true; Vector3 nrm = normals[n]; _normals.Add(new Vector3(-nrm.x, nrm.y, nrm.z)); } else _normals.Add(Vector3.up);

                int index = _vertices.Count - 1;
                _lookup[(v, t, n)] = index;
                return index;
            }

            public Mesh Build()
            {
                var mesh = new Mesh { name = Name };
                // The default 16-bit index format can only address vertices 0 to 65535, so larger
                // meshes switch to 32-bit indices.
                if (_vertices.Count > 65535)
                    mesh.indexFormat = IndexFormat.UInt32;
                // Vertices are set before triangles because Unity checks triangle indices against
                // the current vertex count.
                mesh.SetVertices(_vertices);
                if (_hasUv) mesh.SetUVs(0, _uvs);
                mesh.SetTriangles(Triangles, 0);
                // Normals are computed from the triangles only when no corner had one; in a mixed
                // mesh, the up-vector placeholders remain.
                if (_hasNormals) mesh.SetNormals(_normals);
                else mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
