/*
 * Drives the plugin through the host simulation to check how the tank item gets registered. The
 * item is built from the 'Items/Item Door' template, the attempt is retried each frame until that
 * template exists, and the plugin logs and abandons the attempt after a failure or after too many
 * tries. StartPlugin returns the registered item's attributes, Host.Frame advances frames, and
 * Logged reads the captured log lines of one level.
 */
using TankMod.Items;
using TankMod.Runtime;
using UnityEngine;
using Xunit;

namespace TankMod.Tests;

public class RegistrationTests : HostTest
{
    [Fact]
    public void PluginRegistersTheTankInTheShop()
    {
        var attributes = StartPlugin();

        var item = attributes.item;
        Assert.Equal("Tank", item.itemName);
        Assert.Equal(Tank.Spec.Description, item.description);
        Assert.Equal((700000f, 1000000f), (item.value.valueMin, item.value.valueMax));
        // Template shop settings kept, on a copy of the template's Item.
        Assert.Equal((SemiFunc.itemType.cart, 2), (item.itemType, item.maxAmountInShop));
        // The Item is a fresh copy, so editing it leaves the door template's shared Item asset
        // unchanged.
        Assert.NotSame(Resources.Load<GameObject>("Items/Item Door").GetComponent<ItemAttributes>().item, item);
        Assert.Equal((4, 4), (attributes.icon.texture.width, attributes.icon.texture.height));

        var tank = attributes.gameObject;
        foreach (var node in new[] { "Mesh Healthy", "Mesh Broken" })
        {
            // Both the intact and the broken mesh nodes get the tank OBJ, whose bounds are 2 x 1 x
            // 3.
            var mesh = ItemBuilder.FindDeep(tank.transform, node)!.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(new Vector3(2f, 1f, 3f), mesh.bounds.size);
        }
        Assert.Equal(500f, tank.GetComponent<Rigidbody>().mass);
        Assert.NotNull(tank.GetComponent<IdleBrake>());
        Assert.Equal(new Vector3(0f, 1.3f, 0f), tank.GetComponent<GrabButtonPlacer>().Target);
        Assert.Equal(new Vector3(0f, 0.8f, 1.5f), tank.GetComponent<TankCannon>().Muzzle.localPosition);
        Assert.Same(Resources.Load<GameObject>("Items/Item Cart Cannon").GetComponent<ItemCartCannon>(), TankCannon.Source);
        // The prefab is kept inactive under ValuableBuilder.Holder rather than left live in the
        // scene.
        Assert.Same(ValuableBuilder.Holder, tank.transform.parent);
        Assert.False(tank.activeInHierarchy);
    }

    [Fact]
    public void TemplateThatAppearsLaterStillRegisters()
    {
        Host.Reset();
        Host.AddShaders();
        AddPlugin();
        Host.Frame(5);
        // With the shaders present but no door template, five frames register nothing.
        Assert.Empty(REPOLib.Modules.Items.Registered);

        Host.AddItemDoor();
        Host.Frame();

        Assert.Equal("Tank", Assert.Single(REPOLib.Modules.Items.Registered).item.itemName);
        // The next frame finds the door and registers the item, and the log records the attempt
        // count as 6.
        Assert.Contains("Registered item 'Tank' (template 'Item Door', attempt 6).", Logged(BepInEx.Logging.LogLevel.Info));
    }

    [Fact]
    public void MissingTemplateGivesUpAfter1200AttemptsWarningEvery120()
    {
        Host.Reset();
        AddPlugin();
        // 1199 frames stay inside the attempt budget, so no error has been logged yet.
        Host.Frame(1199);
        Assert.Empty(Logged(BepInEx.Logging.LogLevel.Error));

        Host.Frame(5);

        var warned = Logged(BepInEx.Logging.LogLevel.Warning).ToList();
        // A warning is logged at every 120th attempt, from 0 to 1080, ten in all, and then comes
        // the single give-up error.
        Assert.Equal(Enumerable.Range(0, 10).Select(i => $"Item template 'Items/Item Door' not found yet (attempt {i * 120})."), warned);
        Assert.Equal("Gave up registering item 'Item Vehicle Tank': no vanilla item template became available.",
            Assert.Single(Logged(BepInEx.Logging.LogLevel.Error)));
    }

    [Fact]
    public void BuildThatThrowsIsLoggedAndNotTriedAgain()
    {
        var template = Resources.Load<GameObject>("Items/Item Door");
        // Removing the template's 'Mesh Healthy' node makes the build throw.
        UnityEngine.Object.DestroyImmediate(ItemBuilder.FindDeep(template.transform, "Mesh Healthy")!.gameObject);

        AddPlugin();
        // Running 1300 frames, past the 1200-attempt limit, still yields exactly one error, which
        // shows a build that throws is not retried.
        Host.Frame(1300);

        var error = Assert.Single(Logged(BepInEx.Logging.LogLevel.Error));
        Assert.StartsWith("Failed to register item 'Item Vehicle Tank'", error);
        Assert.Contains("Template has no 'Mesh Healthy' node.", error);
        Assert.Empty(REPOLib.Modules.Items.Registered);
    }
}
