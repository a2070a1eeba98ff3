using System;
using UnityEngine;

namespace TankMod.Runtime;

/// <summary>
/// An item built on a vehicle template. It keeps the template's own colliders, since the vehicle
/// drives on them, and gets the tank's parts: brake, grab button and cannon.
/// </summary>
internal class VehicleSpec : ItemSpec
{
}

internal static class VehicleBuilder
{
    public static GameObject Build(VehicleSpec spec, GameObject template)
    {
        var go = UnityEngine.Object.Instantiate(template, ValuableBuilder.Holder);
        go.name = spec.Name;
        var baseMaterial = template.GetComponentInChildren<Renderer>(true)?.sharedMaterial;
        var (mesh, _) = ItemBuilder.ReplaceMeshes(go, spec, baseMaterial);
        ItemBuilder.ApplyTuning(spec, go);
        ItemBuilder.ApplyItem(spec, go);

        // An icon failure is only logged; the item still registers with the template's icon.
        try
        {
            go.GetComponent<ItemAttributes>().icon = ItemBuilder.LoadIcon(spec.Folder);
        }
        catch (Exception ex)
        {
            TankModPlugin.Logger.LogWarning($"Could not load an icon for '{spec.Name}': {ex.Message}");
        }

        // The grab button sits on top of the model and the muzzle at its front face, both in
        // vehicle coordinates, so they follow the model wherever the template puts its mesh node.
        var node = ItemBuilder.FindDeep(go.transform, "Mesh Healthy")!;
        var bounds = mesh.bounds;
        Vector3 ToVehicle(Vector3 meshPoint) => go.transform.InverseTransformPoint(node.TransformPoint(meshPoint));

        go.AddComponent<IdleBrake>();
        go.AddComponent<GrabButtonPlacer>().Target = ToVehicle(new Vector3(bounds.center.x, bounds.max.y, bounds.center.z));

        var muzzle = new GameObject("Muzzle").transform;
        muzzle.SetParent(go.transform, false);
        muzzle.localPosition = ToVehicle(new Vector3(bounds.center.x, bounds.center.y, bounds.max.z));
        go.AddComponent<TankCannon>().Muzzle = muzzle;
        TankCannon.Source = Resources.Load<GameObject>("Items/Item Cart Cannon")?.GetComponent<ItemCartCannon>();
        return go;
    }
}
