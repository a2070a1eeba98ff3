// Stand-in for the game's side of the host: what the game and the player would do around the plugin
// (boot, frames, a key press, a reset between tests) and the vanilla prefabs the plugin loads by path.
// These prefabs are plain stand-ins built here, not the game's assets.
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

public static class Host
{
    /// <summary>A fresh game with the vanilla shaders, the vehicle template and the cart cannon.</summary>
    public static void Boot()
    {
        Reset();
        AddShaders();
        AddItemDoor();
        AddCartCannon();
    }

    public static void Reset()
    {
        Engine.Reset();
        SemiFunc.Pressed.Clear();
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
        REPOLib.Modules.Items.Registered.Clear();
        REPOLib.Modules.Valuables.Registered.Clear();
        ManualLogSource.History.Clear();
    }

    public static void Frame(int count = 1)
    {
        for (var i = 0; i < count; i++)
        {
            Engine.RunFrame();
            SemiFunc.Pressed.Clear();
        }
    }

    /// <summary>The key counts as pressed down during the next frame only.</summary>
    public static void Press(InputKey key) => SemiFunc.Pressed.Add(key);

    public static void AddShaders()
    {
        Shader.Add("Standard",
            ("_Color", ShaderPropertyType.Color, TextureDimension.None),
            ("_MainTex", ShaderPropertyType.Texture, TextureDimension.Tex2D),
            ("_Glossiness", ShaderPropertyType.Range, TextureDimension.None),
            ("_GlossMapScale", ShaderPropertyType.Range, TextureDimension.None),
            ("_Metallic", ShaderPropertyType.Range, TextureDimension.None),
            ("_BumpMap", ShaderPropertyType.Texture, TextureDimension.Tex2D),
            ("_EmissionColor", ShaderPropertyType.Color, TextureDimension.None));
        Shader.Add("Hurtable/ShinyMetal",
            ("_Color", ShaderPropertyType.Color, TextureDimension.None),
            ("_Texture", ShaderPropertyType.Texture, TextureDimension.Tex2D),
            ("_NormalMap", ShaderPropertyType.Texture, TextureDimension.Tex2D),
            ("_ShineColor", ShaderPropertyType.Color, TextureDimension.None),
            ("_Shine_Remap", ShaderPropertyType.Vector, TextureDimension.None),
            ("_Reflection", ShaderPropertyType.Texture, TextureDimension.Cube),
            ("_texcoord", ShaderPropertyType.Texture, TextureDimension.Tex2D));
    }

    public static GameObject AddItemDoor()
    {
        var door = Prefab("Items/Item Door");
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "Item Door";
        item.itemName = "Door";
        item.description = "A vehicle to ride.";
        item.itemType = SemiFunc.itemType.cart;
        item.itemVolume = SemiFunc.itemVolume.large_wide;
        item.maxAmountInShop = 2;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.valueMin = 4000f;
        item.value.valueMax = 6000f;
        door.AddComponent<ItemAttributes>().item = item;
        door.AddComponent<Rigidbody>().mass = 60f;
        door.AddComponent<PhysGrabObject>();
        door.AddComponent<PhotonView>();
        door.AddComponent<ItemBattery>();
        var vehicle = door.AddComponent<ItemVehicle>();

        var mesh = Child(door, "Mesh", new Vector3(0f, 0.3f, 0f));
        vehicle.meshTransform = mesh.transform;
        var material = new Material(Shader.Find("Hurtable/ShinyMetal")) { name = "Door" };
        foreach (var state in new[] { "Mesh Healthy", "Mesh Broken" })
        {
            var node = Child(mesh, state, Vector3.zero);
            node.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Door " + state };
            node.AddComponent<MeshRenderer>().sharedMaterial = material;
            Child(node, "Wheel", new Vector3(0f, -0.3f, 0.5f));
        }

        var grabCollider = Child(door, "Collider", new Vector3(0f, 0.5f, 0f));
        grabCollider.layer = LayerMask.NameToLayer("PhysGrabObject");
        var box = grabCollider.AddComponent<BoxCollider>();
        box.size = new Vector3(1f, 1f, 2f);
        box.sharedMaterial = new PhysicsMaterial { name = "Phys Vehicle" };
        grabCollider.AddComponent<PhysGrabObjectBoxCollider>();
        grabCollider.AddComponent<PhysGrabObjectCollider>();

        // The seat's grab point rides under the cart handle; its visual stands on its own.
        var handle = Child(door, "Cart Handle", new Vector3(0f, 1f, -1f));
        var grabPoint = Child(handle, "Grab Point", Vector3.zero);
        Child(door, "Semi Grab Area", new Vector3(0f, 0.8f, -1.1f));
        var grabPointVisual = Child(door, "Grab Point Visual", new Vector3(0f, 1f, -1f));
        vehicle.seats = new[] { new ItemVehicle.Seat { grabPoint = grabPoint.transform, grabPointVisual = grabPointVisual.transform } };
        return door;
    }

    public static GameObject AddCartCannon()
    {
        var bullet = Prefab("Items/Cart Cannon Bullet");
        bullet.AddComponent<ItemGunBullet>();
        var hurt = Child(bullet, "Hurt Collider", Vector3.zero);
        hurt.AddComponent<HurtCollider>();
        hurt.SetActive(false);

        var cannon = Prefab("Items/Item Cart Cannon");
        cannon.AddComponent<ItemCartCannon>().bulletPrefab = bullet;
        return cannon;
    }

    private static GameObject Prefab(string path)
    {
        var go = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
        Resources.Add(path, go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }
}
