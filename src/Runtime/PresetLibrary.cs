/*
 * Finds a preset by name, first among all loaded instances of T and then through the (kind, name)
 * entry in PresetSources. That entry gives a resource path whose prefab's ValuableObject holds the
 * preset field selected by kind. An empty name, an unknown key, a missing component or an unknown
 * kind all return null.
 */
using System.Linq;
using UnityEngine;

namespace TankMod.Runtime
{
    /// <summary>
    /// Resolves valuable-object presets (durability, value, physics, audio) by name. Loaded objects are
    /// searched first, then the preset is taken from the matching valuable prefab via PresetSources.
    /// </summary>
    internal static class PresetLibrary
    {
        public static T Find<T>(string kind, string name) where T : Object
        {
            if (string.IsNullOrEmpty(name))
                return null;

            // FindObjectsOfTypeAll also returns inactive objects and assets, and the first exact
            // name match wins.
            var loaded = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(p => p.name == name);
            if (loaded != null)
                return loaded;

            if (!PresetSources.Map.TryGetValue((kind, name), out string prefabPath))
                return null;

            var valuable = Resources.Load<GameObject>(prefabPath)?.GetComponent<ValuableObject>();
            if (valuable == null)
                return null;

            Object preset = kind switch
            {
                "durability" => valuable.durabilityPreset,
                "value" => valuable.valuePreset,
                "phys" => valuable.physAttributePreset,
                "audio" => valuable.audioPreset,
                _ => null
            };
            // The cast yields null when kind selects a preset that is not a T.
            return preset as T;
        }
    }
}
