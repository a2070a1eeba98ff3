/*
 * Hand-builds game templates in Resources, registers items and valuables from specs through
 * ItemBuilder and ValuableBuilder, and then inspects the prefabs that result. The constructor
 * starts the plugin first, so the tank item and its door template already exist. AddValuable and
 * BoxValuable supply valuable templates and a spec whose red mesh parts come from the tank OBJ.
 * The checks cover collider replacement, preset and value lookups with their fallbacks, the order
 * in which templates are chosen, and how a template material is copied.
 */
using TankMod.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using LogLevel = BepInEx.Logging.LogLevel;

namespace TankMod.Tests;

// The Runtime toolkit's builders as other callers use them, on game templates the tests register.
public class ToolkitTests : HostTest
{
    /// <summary>
    /// This embedded folder holds tank.obj, so every spec here loads real mesh data.
    /// </summary>
    private const string Folder = "Mods/TankMod/TankRenders/tank";

    public ToolkitTests() => StartPlugin();

    private static GameObject AddValuable(string path, bool plain)
    {
        // The object is named after the last path segment, and that name is what the registration
        // log reports as the template.
        var go = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
        Resources.Add(path, go);
        go.AddComponent<ValuableObject>();
        // A template with a Rigidbody is preferred over one without, as
        // ValuableTemplateIsLookedUpInOrder shows.
        if (plain)
        {
            go.AddComponent<Rigidbody>();
        }
        return go;
    }

    private static ValuableSpec BoxValuable(params string[] parts) => new()
    {
        Name = "Valuable Box",
        Folder = Folder,
        ObjFile = "tank.obj",
        Parts = parts.Select(p => new MeshPartSpec { Part = p, Color = new Color(1f, 0f, 0f) }).ToArray(),
    };

    [Fact]
    public void PlainItemRegistersOnAMeleeTemplate()
    {
        // The sledge hammer template gets a disabled Item, a Rigidbody, ItemMelee, healthy and
        // broken mesh nodes, a grab collider with a physics material, and a force grab point.
        var hammer = new GameObject("Item Melee Sledge Hammer");
        Resources.Add("Items/Item Melee Sledge Hammer", hammer);
        var templateItem = ScriptableObject.CreateInstance<Item>();
        templateItem.disabled = true;
        hammer.AddComponent<ItemAttributes>().item = templateItem;
        hammer.AddComponent<Rigidbody>();
        hammer.AddComponent<ItemMelee>();
        var mesh = Child(hammer, "Mesh");
        Child(mesh, "Mesh Healthy").AddComponent<MeshRenderer>();
        Child(mesh, "Mesh Broken");
        var physics = new PhysicsMaterial();
        var grab = Child(hammer, "Collider");
        grab.AddComponent<BoxCollider>().sharedMaterial = physics;
        grab.AddComponent<PhysGrabObjectCollider>();
        Child(hammer, "Force Grab Point");
        // The Value asset is named so that the spec's ValuePreset finds it by that name.
        var cheap = ScriptableObject.CreateInstance<Value>();
        cheap.name = "Value Cheap";
        var spec = new ItemSpec
        {
            Name = "Item Box Hammer",
            ItemName = "Box Hammer",
            Folder = Folder,
            ObjFile = "tank.obj",
            Colliders = new[]
            {
                new ColliderSpec { Kind = ColliderKind.Box, Size = new Vector3(2f, 1f, 3f), ColliderId = 1 },
                new ColliderSpec { Kind = ColliderKind.Capsule, Radius = 0.2f, Height = 1f, Direction = 2 },
            },
            ForceGrabPoint = new Vector3(0f, 0.5f, -1f),
            RigidbodyMass = 4f,
            DurabilityDrain = 5f,
            TorqueStrength = 3f,
            ItemType = (int)SemiFunc.itemType.melee,
            MaxAmountInShop = 3,
            ValuePreset = "Value Cheap",
        };

        // The 0 is the attempt number that appears in the log lines.
        Assert.Equal(ValuableBuilder.Result.Registered, ItemBuilder.Register(spec, 0));

        var attributes = REPOLib.Modules.Items.Registered.Last();
        var go = attributes.gameObject;
        // The template's 'Collider' child is removed, and the spec's colliders take its place with
        // the template's physics material.
        Assert.Null(ItemBuilder.FindDeep(go.transform, "Collider"));
        var colliders = go.GetComponentsInChildren<Collider>(true);
        Assert.Equal(new Vector3(2f, 1f, 3f), Assert.IsType<BoxCollider>(colliders[0]).size);
        Assert.Equal(2, Assert.IsType<CapsuleCollider>(colliders[1]).direction);
        Assert.All(colliders, c => Assert.Same(physics, c.sharedMaterial));
        Assert.Equal(new[] { 1, 0 }, go.GetComponentsInChildren<PhysGrabObjectCollider>(true).Select(c => c.colliderID));
        Assert.Equal(new Vector3(2f, 1f, 3f), ItemBuilder.FindDeep(go.transform, "Mesh Broken")!.GetComponent<MeshFilter>().sharedMesh.bounds.size);
        Assert.Equal(new Vector3(0f, 0.5f, -1f), ItemBuilder.FindDeep(go.transform, "Force Grab Point")!.localPosition);
        Assert.Equal((4f, 5f, 3f), (go.GetComponent<Rigidbody>().mass, go.GetComponent<ItemMelee>().durabilityDrainOnEnemiesAndPVP, go.GetComponent<ItemMelee>().torqueStrength));
        var item = attributes.item;
        // disabled is cleared even though the template's Item had it set.
        Assert.Equal(("Box Hammer", SemiFunc.itemType.melee, 3, false), (item.itemName, item.itemType, item.maxAmountInShop, item.disabled));
        Assert.Same(cheap, item.value);
        Assert.Equal(4, attributes.icon.texture.width);
    }

    [Fact]
    public void ValuableRegistersWithItsLevelPresets()
    {
        AddValuable("Valuables/01 Tiny/Valuable Diamond", true);
        var strong = ScriptableObject.CreateInstance<Durability>();
        strong.name = "Durability Strong";
        var heavy = ScriptableObject.CreateInstance<PhysAttribute>();
        // The barrel's unnamed physAttributePreset is what the 'PhysAttribute Heavy' request
        // resolves to.
        AddValuable("Valuables/04 Big/Valuable Arctic Barrel", true).GetComponent<ValuableObject>().physAttributePreset = heavy;
        var spec = BoxValuable("Box");
        spec.Colliders = new[] { new ColliderSpec { Size = new Vector3(2f, 1f, 3f) } };
        spec.DurabilityPreset = "Durability Strong";
        spec.PhysAttributePreset = "PhysAttribute Heavy";
        spec.ValueMin = 100f;
        // A ValueMax below ValueMin is raised to it, giving a range of 100 to 100.
        spec.ValueMax = 50f;
        spec.SpinWhenHeldSpeed = 45f;
        spec.LevelPresets = new[] { "Valuables - Generic", "Valuables - Manor" };

        Assert.Equal(ValuableBuilder.Result.Registered, ValuableBuilder.Register(spec, 0));

        var (prefab, presets) = Assert.Single(REPOLib.Modules.Valuables.Registered);
        Assert.Equal(spec.LevelPresets, presets);
        // The prefab has one child; that child's first child is the visuals node, named with the
        // spec name in lower case and holding one child per part.
        var visuals = prefab.transform.Cast<Transform>().Single().Cast<Transform>().First();
        Assert.Equal("valuable box", visuals.name);
        Assert.Equal(45f, visuals.GetComponent<SpinWhenHeld>().DegreesPerSecond);
        Assert.Equal("Box", visuals.Cast<Transform>().Single().name);
        Assert.Single(prefab.GetComponentsInChildren<BoxCollider>(true));
        var valuable = prefab.GetComponent<ValuableObject>();
        Assert.Same(strong, valuable.durabilityPreset);
        Assert.Same(heavy, valuable.physAttributePreset);
        Assert.Equal((100f, 100f), (valuable.valuePreset.valueMin, valuable.valuePreset.valueMax));
    }

    [Fact]
    public void ValuableTemplateIsLookedUpInOrder()
    {
        var spec = BoxValuable("Box");
        string Template()
        {
            Assert.Equal(ValuableBuilder.Result.Registered, ValuableBuilder.Register(spec, 1));
            var line = Logged(LogLevel.Info).Last();
            // The template name is read from the last Info line; 10 is the length of "template '".
            return line.Substring(line.IndexOf("template '") + 10).Split('\'')[0];
        }

        // With no valuable templates yet, the result is TemplateMissing with a warning rather than
        // Failed.
        Assert.Equal(ValuableBuilder.Result.TemplateMissing, ValuableBuilder.Register(spec, 0));
        Assert.StartsWith("No valuable template yet (attempt 0)", Logged(LogLevel.Warning).Last());
        AddValuable("Valuables/01 Tiny/Valuable Loose", false);
        Assert.Equal("Valuable Loose", Template());
        // Plain has a Rigidbody, so it wins over Loose even though it comes from a later size
        // folder.
        AddValuable("Valuables/02 Small/Valuable Plain", true);
        Assert.Equal("Valuable Plain", Template());
        AddValuable("Valuables/Valuable Chosen", false);
        // An explicit spec.Template wins over the Rigidbody preference.
        spec.Template = "Valuables/Valuable Chosen";
        Assert.Equal("Valuable Chosen", Template());

        spec.Parts = BoxValuable("Box", "Turret").Parts;
        // Asking for a part the OBJ lacks fails, and the error lists the parts it does have.
        Assert.Equal(ValuableBuilder.Result.Failed, ValuableBuilder.Register(spec, 0));
        Assert.Contains("OBJ 'tank.obj' has no part 'Turret'. Parts: Box", Logged(LogLevel.Error).Last());
    }

    [Fact]
    public void PresetNamesAndValueRangesFallBack()
    {
        var fallback = ScriptableObject.CreateInstance<Value>();
        Assert.Same(fallback, ValuableBuilder.Preset("value", "Value Nowhere", fallback));
        // A name that is not found falls back to the template's preset and warns, with the kind
        // capitalised.
        Assert.Equal("Value preset 'Value Nowhere' not found, using the template's.", Logged(LogLevel.Warning).Last());
        var warnings = Logged(LogLevel.Warning).Count();
        // An empty name falls back silently.
        Assert.Same(fallback, ValuableBuilder.Preset("value", "", fallback));
        Assert.Equal(warnings, Logged(LogLevel.Warning).Count());

        var door = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Items/Item Door"));
        // With only ValueMin given, the maximum ends up equal to it, 500 to 500.
        ItemBuilder.ApplyItem(new ItemSpec { Name = "Item Cheap Door", ValueMin = 500f }, door);
        var value = door.GetComponent<ItemAttributes>().item.value;
        Assert.Equal((500f, 500f), (value.valueMin, value.valueMax));
    }

    [Fact]
    public void TemplateMaterialTakesTheAlbedoAndClearsDataMaps()
    {
        // The shader has albedo, main, normal, metallic, cube and colour slots, and the template
        // fills every texture slot with one old texture.
        var shader = Shader.Add("Test/Maps",
            ("_Albedo", ShaderPropertyType.Texture, TextureDimension.Tex2D),
            ("_MainTex", ShaderPropertyType.Texture, TextureDimension.Tex2D),
            ("_NormalMap", ShaderPropertyType.Texture, TextureDimension.Tex2D),
            ("_MetallicGlossMap", ShaderPropertyType.Texture, TextureDimension.Tex2D),
            ("_Reflection", ShaderPropertyType.Texture, TextureDimension.Cube),
            ("_Color", ShaderPropertyType.Color, TextureDimension.None));
        var old = new Texture2D(2, 2);
        var template = new Material(shader);
        foreach (var property in new[] { "_Albedo", "_MainTex", "_NormalMap", "_MetallicGlossMap", "_Reflection" })
        {
            template.SetTexture(property, old);
        }
        var part = new MeshPartSpec { Part = "Hull", Color = new Color(1f, 0f, 0f) };

        // With true the template's shader is kept: _MainTex becomes a solid texture named from the
        // part colour, the normal map becomes a flat normal, the metallic map is cleared, _Albedo
        // and the cube map keep the old texture, and the colour is set to white.
        var shiny = ValuableBuilder.CreateMaterial(template, part, Folder, true);

        Assert.Same(shader, shiny.shader);
        Assert.Equal("solid RGBA(1.000, 0.000, 0.000, 1.000)", shiny.GetTexture("_MainTex")!.name);
        Assert.Same(old, shiny.GetTexture("_Albedo"));
        Assert.Equal("flat normal", shiny.GetTexture("_NormalMap")!.name);
        Assert.Null(shiny.GetTexture("_MetallicGlossMap"));
        Assert.Same(old, shiny.GetTexture("_Reflection"));
        Assert.Equal(Color.white, shiny.GetColor("_Color"));
        // The template material itself is left unchanged.
        Assert.Same(old, template.GetTexture("_NormalMap"));

        // With false the template is ignored, and a Standard material tinted with the part colour
        // is made instead.
        var plain = ValuableBuilder.CreateMaterial(template, part, Folder, false);
        Assert.Equal(("Standard", new Color(1f, 0f, 0f)), (plain.shader.name, plain.color));
    }
}
