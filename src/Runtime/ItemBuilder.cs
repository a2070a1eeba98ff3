/*
 * Turns an ItemSpec into a registered shop item by cloning a vanilla prefab loaded from Resources.
 * Register loads the template and reports TemplateMissing so the caller can retry. It hands
 * vehicle specs to VehicleBuilder and all other specs to Build, then gives the prefab's
 * ItemAttributes to REPOLib. Build removes the template's grab colliders, adds the spec's
 * colliders and swaps in the OBJ mesh, then applies physics tuning, a cloned Item asset and an
 * icon. Any exception during registration becomes a Failed result instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TankMod.Runtime;

/// <summary>
/// Plain settings for one item. Several fields use a negative number or null to mean that the
/// template's setting is kept.
/// </summary>
internal class ItemSpec
{
    public string Name = "";
    public string ItemName = "";
    public string Description = "";

    // Resources path of the vanilla item prefab that is cloned.
    public string Template = "Items/Item Melee Sledge Hammer";

    public string Folder = "";
    public string ObjFile = "";
    /// <summary>
    /// Part.Part names the OBJ part that ReplaceMeshes looks up. The value "*" also changes the
    /// flag passed to LoadMeshes.
    /// </summary>
    public MeshPartSpec Part = new();
    /// <summary>
    /// Local transform written onto each mesh node by ReplaceMeshes. MeshScale defaults to one, so
    /// an unset spec leaves the size unchanged.
    /// </summary>
    public Vector3 MeshPosition;
    public Vector3 MeshEuler;
    public Vector3 MeshScale = Vector3.one;

    // Numeric SemiFunc enum values.
    public int ItemType = 7;
    public int EmojiIcon = 16;
    public int ItemVolume = 2;
    public int SecretShopType = 1;
    public int MaxAmount = 1;
    public int MaxAmountInShop = 1;
    public bool MaxPurchase;
    public int MaxPurchaseAmount = 1;
    public bool PhysicalItem = true;

    // Keeps the template item's shop settings instead of the values above.
    public bool KeepTemplateShopSettings;

    // Shop value handling: name of a vanilla Value asset used as the preset,
    // overridden per item when ValueMin >= 0.
    public string ValuePreset = "Value Expensive";
    /// <summary>
    /// ApplyItem raises a ValueMax below ValueMin to ValueMin. Only ValueMin decides whether the
    /// override happens.
    /// </summary>
    public float ValueMin = -1f;
    public float ValueMax = -1f;

    // Colliders built in place of the template's own grab colliders.
    public ColliderSpec[] Colliders = Array.Empty<ColliderSpec>();

    // Physics tuning (negative = keep the template's value).
    public float RigidbodyMass = -1f;
    /// <summary>
    /// Both of these take effect only when the clone has an ItemMelee component.
    /// </summary>
    public float DurabilityDrain = -1f;
    public float TorqueStrength = -1f;

    // Local position for the template's 'Force Grab Point', if set.
    public Vector3? ForceGrabPoint;

    // Overrides the particle colors of NotValuableObject, if set.
    public Gradient? ParticleColors;
}

internal static class ItemBuilder
{
    // Template nodes whose meshes are replaced by the OBJ part.
    private static readonly string[] MeshNodes = { "Mesh Healthy", "Mesh Broken" };

    /// <summary>
    /// attempt comes from the caller's retry loop and only sets how often the missing-template
    /// warning is logged.
    /// </summary>
    public static ValuableBuilder.Result Register(ItemSpec spec, int attempt)
    {
        try
        {
            var template = Resources.Load<GameObject>(spec.Template);
            if (template == null)
            {
                // Warns on attempt 0 and then on every 120th attempt (120, 240 and so on), not on
                // each retry.
                if (attempt == 0 || attempt % 120 == 0)
                {
                    TankModPlugin.Logger.LogWarning($"Item template '{spec.Template}' not found yet (attempt {attempt}).");
                }

                return ValuableBuilder.Result.TemplateMissing;
            }

            // Vehicle specs take the VehicleBuilder path; every other spec uses Build below.
            var prefab = spec is VehicleSpec vehicle
                ? VehicleBuilder.Build(vehicle, template)
                : Build(spec, template);
            REPOLib.Modules.Items.RegisterItem(prefab.GetComponent<ItemAttributes>());
            TankModPlugin.Logger.LogInfo($"Registered item '{spec.ItemName}' (template '{template.name}', attempt {attempt}).");
            return ValuableBuilder.Result.Registered;
        }
        catch (Exception ex)
        {
            TankModPlugin.Logger.LogError($"Failed to register item '{spec.Name}': {ex}");
            return ValuableBuilder.Result.Failed;
        }
    }

    private static GameObject Build(ItemSpec spec, GameObject template)
    {
        var go = UnityEngine.Object.Instantiate(template, ValuableBuilder.Holder);
        go.name = spec.Name;
        // The render material and physics material are read from the untouched template before the
        // clone's colliders and meshes are destroyed. The true argument includes inactive
        // children.
        var baseMaterial = template.GetComponentInChildren<Renderer>(true)?.sharedMaterial;
        var physicsMaterial = ValuableBuilder.GetPhysicsMaterial(template.GetComponentInChildren<Collider>(true));

        // Drop the template's own grab colliders; the spec's colliders replace them.
        foreach (var grabCollider in go.GetComponentsInChildren<PhysGrabObjectCollider>(true))
        {
            // DestroyImmediate is used instead of the deferred Destroy, so the old colliders are
            // already gone when BuildColliders runs in this same call.
            UnityEngine.Object.DestroyImmediate(grabCollider.gameObject);
        }
        ValuableBuilder.BuildColliders(spec.Colliders, go.transform, physicsMaterial);

        ReplaceMeshes(go, spec, baseMaterial);
        // Binds grab only when ForceGrabPoint has a value. A template without the node is only
        // logged, not treated as fatal.
        if (spec.ForceGrabPoint is { } grab)
        {
            var point = FindDeep(go.transform, "Force Grab Point");
            if (point != null)
            {
                point.localPosition = grab;
            }
            else
            {
                TankModPlugin.Logger.LogWarning("Template has no 'Force Grab Point'.");
            }
        }

        ApplyTuning(spec, go);
        ApplyItem(spec, go);

        // The icon is optional. If icon.png is missing or cannot be decoded, only a warning is
        // logged and the clone keeps the template's icon.
        try
        {
            var attributes = go.GetComponent<ItemAttributes>();
            attributes.icon = LoadIcon(spec.Folder);
        }
        catch (Exception ex)
        {
            TankModPlugin.Logger.LogWarning($"Could not load an icon for '{spec.Name}': {ex.Message}");
        }

        return go;
    }

    // Puts the OBJ part with a fresh material on each mesh node of the template.
    internal static (Mesh, Material) ReplaceMeshes(GameObject root, ItemSpec spec, Material? baseMaterial)
    {
        var meshes = ValuableBuilder.LoadMeshes(spec.Folder + "/" + spec.ObjFile, spec.Part.Part == "*");
        // A missing part throws with the list of available parts, and Register turns that into
        // Failed.
        if (!meshes.TryGetValue(spec.Part.Part, out var mesh))
        {
            throw new KeyNotFoundException($"OBJ '{spec.ObjFile}' has no part '{spec.Part.Part}'. Parts: {string.Join(", ", meshes.Keys)}");
        }

        var material = ValuableBuilder.CreateMaterial(baseMaterial, spec.Part, spec.Folder, false);
        TankModPlugin.Logger.LogInfo($"{spec.Name}: {mesh.vertexCount} vertices, size={mesh.bounds.size}");
        // Each node in MeshNodes gets the same mesh and the one shared material. A node missing
        // from the template aborts the build.
        foreach (var nodeName in MeshNodes)
        {
            var node = FindDeep(root.transform, nodeName);
            if (node == null)
            {
                throw new InvalidOperationException($"Template has no '{nodeName}' node.");
            }

            // ToList copies the children first, so destroying them does not change the list that
            // is being enumerated.
            foreach (Transform child in node.Cast<Transform>().ToList())
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            // Only the node's own MeshFilter and MeshRenderer are removed; any other components on
            // the node stay.
            foreach (var component in node.GetComponents<Component>().Where(c => c is MeshFilter or MeshRenderer))
            {
                UnityEngine.Object.DestroyImmediate(component);
            }

            // Position, rotation and scale replace the template's values rather than combining
            // with them.
            node.localPosition = spec.MeshPosition;
            node.localRotation = Quaternion.Euler(spec.MeshEuler);
            node.localScale = spec.MeshScale;
            node.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            node.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        return (mesh, material);
    }

    /// <summary>
    /// Each override applies only when its spec value is non-negative (or non-null) and the target
    /// component exists. Absent components are skipped without a message.
    /// </summary>
    internal static void ApplyTuning(ItemSpec spec, GameObject root)
    {
        if (spec.RigidbodyMass >= 0f)
        {
            var body = root.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.mass = spec.RigidbodyMass;
            }
        }

        var melee = root.GetComponent<ItemMelee>();
        if (melee != null)
        {
            if (spec.DurabilityDrain >= 0f)
            {
                melee.durabilityDrainOnEnemiesAndPVP = spec.DurabilityDrain;
            }

            if (spec.TorqueStrength >= 0f)
            {
                melee.torqueStrength = spec.TorqueStrength;
            }
        }

        var notValuable = root.GetComponent<NotValuableObject>();
        if (notValuable != null && spec.ParticleColors != null)
        {
            notValuable.particleColors = spec.ParticleColors;
        }
    }

    /// <summary>
    /// Instantiating the Item asset makes a copy, so the edits below never reach the vanilla asset.
    /// The prefab's ItemAttributes is then pointed at that copy.
    /// </summary>
    internal static void ApplyItem(ItemSpec spec, GameObject root)
    {
        var attributes = root.GetComponent<ItemAttributes>();
        if (attributes == null || attributes.item == null)
        {
            throw new InvalidOperationException("Template has no ItemAttributes/Item.");
        }

        var item = UnityEngine.Object.Instantiate(attributes.item);
        item.name = spec.Name;

        item.itemName = spec.ItemName;
        item.itemNameLocalized = null; // the serialized localized string overrides itemName otherwise
        item.description = spec.Description;
        // With KeepTemplateShopSettings set, type, icon, volume, shop limits and the preset value
        // all stay as copied from the template.
        if (!spec.KeepTemplateShopSettings)
        {
            item.itemType = (SemiFunc.itemType)spec.ItemType;
            item.emojiIcon = (SemiFunc.emojiIcon)spec.EmojiIcon;
            item.itemVolume = (SemiFunc.itemVolume)spec.ItemVolume;
            item.itemSecretShopType = (SemiFunc.itemSecretShopType)spec.SecretShopType;
            item.maxAmount = spec.MaxAmount;
            item.maxAmountInShop = spec.MaxAmountInShop;
            item.maxPurchase = spec.MaxPurchase;
            item.maxPurchaseAmount = spec.MaxPurchaseAmount;
            item.physicalItem = spec.PhysicalItem;
            item.value = ValuableBuilder.Preset<Value>("value", spec.ValuePreset, item.value);
        }

        // Set in every case, so the item is enabled even if the template's Item was disabled.
        item.disabled = false;

        if (spec.ValueMin >= 0f)
        {
            // Private instance, never mutating the shared vanilla Value asset.
            var value = ScriptableObject.CreateInstance<Value>();
            value.name = spec.Name + " Value";
            value.valueMin = spec.ValueMin;
            // With ValueMin 700000 and ValueMax 1000000 both are kept; a ValueMax of 500 would
            // become 700000.
            value.valueMax = spec.ValueMax >= spec.ValueMin ? spec.ValueMax : spec.ValueMin;
            value.hideFlags = HideFlags.DontUnloadUnusedAsset;
            item.value = value;
        }

        // Keep the cloned item loaded.
        item.hideFlags = HideFlags.DontUnloadUnusedAsset;
        attributes.item = item;
    }

    internal static Sprite LoadIcon(string folder)
    {
        var texture = EmbeddedAssets.LoadTexture(folder + "/icon.png");
        // Clamp replaces the Repeat set by LoadTexture, so sampling does not wrap at the edges of
        // the sprite.
        texture.wrapMode = TextureWrapMode.Clamp;
        // Uses the full texture as the sprite rectangle, with the pivot at the centre.
        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }

    /// <summary>
    /// Depth-first search that checks each child and then that child's subtree before moving to the
    /// next sibling. A deep match under an earlier child therefore beats a direct match on a later
    /// one. The parent itself is never compared, and null means no match.
    /// </summary>
    internal static Transform? FindDeep(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name)
            {
                return child;
            }

            var found = FindDeep(child, name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
}
