/*
 * Defines the tank's shop entry as a vehicle specification: a door template, an embedded OBJ
 * model, heavy physics tuning and a fixed value range, which the plugin's registration loop feeds
 * to ItemBuilder.
 */
using TankMod.Runtime;
using UnityEngine;

namespace TankMod.Items;

// Shop item definition for the tank, registered once by the plugin itself.
internal static class Tank
{
    /// <summary>
    /// Being a VehicleSpec, this goes down the VehicleBuilder path in ItemBuilder.Register. With
    /// KeepTemplateShopSettings set, ApplyItem ignores ItemType, SecretShopType and ValuePreset.
    /// ValueMin of zero or more still installs a private 700000 to 1000000 value.
    /// </summary>
    public static readonly ItemSpec Spec = new VehicleSpec
    {
        Name = "Item Vehicle Tank",
        ItemName = "Tank",
        Description = "A heavy tracked vehicle - drive over loose debris or enemies, gunner takes the seated position.\n\nPETTING DISABLED",
        Template = "Items/Item Door",
        Folder = "Mods/TankMod/TankRenders/tank",
        ObjFile = "tank.obj",
        RigidbodyMass = 500f,
        DurabilityDrain = 3f,
        TorqueStrength = 10f,
        ValuePreset = "Value Expensive",
        ItemType = (int)SemiFunc.itemType.furniture,
        SecretShopType = (int)SemiFunc.itemSecretShopType.mostExpensive,
        KeepTemplateShopSettings = true,
        MaxPurchase = true,
        ValueMin = 700000f,
        ValueMax = 1000000f,
    };
}
