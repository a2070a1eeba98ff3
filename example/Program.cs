// The host's part: boots the stand-in game, loads the plugin the way BepInEx does, then plays the
// tank for a few frames and prints what each step changed.
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

Host.Boot();

// BepInEx finds the plugin class in the plugin's assembly and adds it to a new GameObject.
var pluginType = Assembly.Load("TankMod").GetTypes()
    .Single(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent(pluginType);
for (var frame = 0; frame < 1200 && REPOLib.Modules.Items.Registered.Count == 0; frame++)
{
    Host.Frame();
}
var registered = REPOLib.Modules.Items.Registered.Single();
Console.WriteLine($"> REPOLib holds '{registered.item.itemName}' worth {registered.item.value.valueMin}-{registered.item.value.valueMax}");

// The game spawns a bought item from its prefab; a vanilla vehicle and an enemy stand by.
var tank = Object.Instantiate(registered.gameObject, new Vector3(0f, 0f, 0f), Quaternion.identity);
var vanilla = Object.Instantiate(Resources.Load<GameObject>("Items/Item Door"), new Vector3(5f, 0f, 0f), Quaternion.identity);
var enemy = new GameObject("Enemy") { layer = LayerMask.NameToLayer("Enemy") };
enemy.transform.position = new Vector3(0f, 0.5f, 12f);
enemy.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
// The stand-in has no ground, so the spawned tank is held up rather than left to fall.
tank.GetComponent<Rigidbody>().useGravity = false;
var vehicle = tank.GetComponent<ItemVehicle>();
var grabPoint = vehicle.seats[0].grabPoint;
Console.WriteLine($"> spawned: grab point at {tank.transform.InverseTransformPoint(grabPoint.position)} (vehicle coordinates)");
Host.Frame(2);
Console.WriteLine($"> after the first frames: grab point at {tank.transform.InverseTransformPoint(grabPoint.position)}");

var player = new GameObject("Player").AddComponent<PlayerAvatar>();
player.playerName = "Driver";
vehicle.SetSeat(0, player, true);
Host.Press(InputKey.Grab);
Host.Frame();
var bullet = Resources.FindObjectsOfTypeAll<ItemGunBullet>().LastOrDefault(b => b.gameObject.scene.IsValid());
var hurt = bullet?.GetComponentInChildren<HurtCollider>();
Console.WriteLine(bullet == null
    ? "> Grab: no shot"
    : $"> Grab: bullet hits {bullet.hitPosition} (hit={bullet.bulletHit}); hurt enemy {hurt!.enemyDamage}, player {hurt.playerDamage}, "
      + $"scale {hurt.transform.localScale}, by '{hurt.playerCausingHurt?.playerName}'; tank velocity {tank.GetComponent<Rigidbody>().velocity}");
var bullets = Resources.FindObjectsOfTypeAll<ItemGunBullet>().Length;
Host.Press(InputKey.Grab);
Host.Frame();
Console.WriteLine($"> Grab again inside the cooldown: {Resources.FindObjectsOfTypeAll<ItemGunBullet>().Length - bullets} new bullets");

foreach (var honker in new[] { vanilla.GetComponent<ItemVehicle>(), vehicle })
{
    honker.PlayHonk();
    Console.WriteLine($"> honk '{honker.name}': {honker.honks} honks");
}

vehicle.SetSeat(0, null, false);
Host.Frame(10);
Console.WriteLine($"> unseated, coasting: tank velocity {tank.GetComponent<Rigidbody>().velocity}");

// The game quits: the plugin's GameObject is destroyed.
Object.DestroyImmediate(manager);
vehicle.PlayHonk();
Console.WriteLine($"> after quit, the tank honks: {vehicle.honks} honks");
