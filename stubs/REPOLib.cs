// Small replacement for REPOLib's registries (REPOLib.Modules): keeps what was registered, in
// order, for the host part to read, as the game would offer it in its shop and levels.
using UnityEngine;

namespace REPOLib.Modules;

public static class Items
{
    public static readonly List<ItemAttributes> Registered = new();

    public static void RegisterItem(ItemAttributes itemAttributes) => Registered.Add(itemAttributes);
}

public static class Valuables
{
    public static readonly List<(GameObject Prefab, List<string> Presets)> Registered = new();

    public static void RegisterValuable(GameObject prefab, List<string> presets) => Registered.Add((prefab, presets));
}
