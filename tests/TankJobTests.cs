/*
 * Exercises the tank's runtime behaviours on a spawned tank in the host simulation. These are
 * grab-point placement, the idle brake, the cart-cannon shot with its damage, recoil and cooldown,
 * routing of the shot to the master client, and the suppressed honk. ReadyTank and Seat prepare a
 * tank without gravity, an enemy target and a seated player. Host.Press and Host.Frame then drive
 * the input and the 0.02 s physics steps, and Bullets collects the bullets spawned into the scene.
 */
using Photon.Pun;
using TankMod.Runtime;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TankMod.Tests;

public class TankJobTests : HostTest
{
    /// <summary>
    /// Works in the tank's own space, so the checks hold whatever the tank's position, rotation and
    /// scale.
    /// </summary>
    private static Vector3 Local(GameObject tank, Transform part) => tank.transform.InverseTransformPoint(part.position);

    /// <summary>
    /// FindObjectsOfTypeAll also returns prefab assets; only objects in a valid scene are spawned
    /// bullets.
    /// </summary>
    private static ItemGunBullet[] Bullets() =>
        Resources.FindObjectsOfTypeAll<ItemGunBullet>().Where(b => b.gameObject.scene.IsValid()).ToArray();

    // A spawned tank with no gravity, so that only the plugin moves it, and an enemy 12 m ahead.
    private static (GameObject Tank, ItemVehicle Vehicle, Rigidbody Body) ReadyTank()
    {
        var tank = SpawnTank(Vector3.zero, Quaternion.identity);
        var body = tank.GetComponent<Rigidbody>();
        body.useGravity = false;
        // The 2 m box sits on the Enemy layer, centred at z = 12, so its near face is at z = 11,
        // where the shot is expected to land.
        var enemy = new GameObject("Enemy") { layer = LayerMask.NameToLayer("Enemy") };
        enemy.transform.position = new Vector3(0f, 0.5f, 12f);
        enemy.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
        return (tank, tank.GetComponent<ItemVehicle>(), body);
    }

    private static PlayerAvatar Seat(ItemVehicle vehicle)
    {
        var player = new GameObject("Player").AddComponent<PlayerAvatar>();
        vehicle.SetSeat(0, player, true);
        return player;
    }

    [Fact]
    public void GrabPointIsMovedOntoTheTargetOnARotatedScaledTank()
    {
        // The tank is offset, turned 90 degrees and doubled in size, so the placement has to be
        // correct in local space.
        var tank = Object.Instantiate(StartPlugin().gameObject, new Vector3(3f, 0f, 2f), Quaternion.Euler(0f, 90f, 0f));
        tank.transform.localScale = new Vector3(2f, 2f, 2f);
        var seat = tank.GetComponent<ItemVehicle>().seats[0];
        var area = ItemBuilder.FindDeep(tank.transform, "Semi Grab Area")!;
        var (areaBefore, visualBefore, grabBefore) = (Local(tank, area), Local(tank, seat.grabPointVisual), Local(tank, seat.grabPoint));

        Host.Frame(2);

        var target = tank.GetComponent<GrabButtonPlacer>().Target;
        var delta = target - grabBefore;
        // The grab point rides under the cart handle: carried there, not moved a second time.
        Assert.Equal(target, Local(tank, seat.grabPoint));
        Assert.Equal(target, Local(tank, ItemBuilder.FindDeep(tank.transform, "Cart Handle")!));
        // The grab area and its visual keep their offsets from the grab point, both shifting by
        // the same delta.
        Assert.Equal(areaBefore + delta, Local(tank, area));
        Assert.Equal(visualBefore + delta, Local(tank, seat.grabPointVisual));
        Assert.Equal(Vector3.one, area.localScale);
    }

    [Fact]
    public void IdleBrakeDampsAnUnmannedTankAndLeavesOthersAlone()
    {
        var (_, vehicle, body) = ReadyTank();
        // Sets the velocity and a spin of 10 about y, runs one 0.02 s frame, and returns the
        // velocity after the brake.
        Vector3 Step(Vector3 velocity)
        {
            body.velocity = velocity;
            body.angularVelocity = new Vector3(0f, 10f, 0f);
            Host.Frame();
            return body.velocity;
        }

        // Factor 1 - 4 x 0.02 = 0.92; upward speed capped at 0.5; falling untouched.
        Assert.Equal(new Vector3(9.2f, 0.5f, -9.2f), Step(new Vector3(10f, 5f, -10f)));
        Assert.Equal(new Vector3(0f, 9.2f, 0f), body.angularVelocity);
        // When unmanned, downward speed is not braked.
        Assert.Equal(new Vector3(0f, -3f, 0f), Step(new Vector3(0f, -3f, 0f)));

        // While the tank is held, the brake leaves it alone entirely.
        vehicle.GetComponent<PhysGrabObject>().grabbed = true;
        Assert.Equal(new Vector3(10f, 5f, 0f), Step(new Vector3(10f, 5f, 0f)));
        vehicle.GetComponent<PhysGrabObject>().grabbed = false;

        // Seated: capped at 2, then one more g over the step.
        Seat(vehicle);
        Assert.Equal(new Vector3(10f, 2f - 9.81f * 0.02f, 0f), Step(new Vector3(10f, 5f, 0f)));

        // Once InRoom is set, this instance applies no brake, even to a seated tank.
        PhotonNetwork.InRoom = true;
        Assert.Equal(new Vector3(10f, 5f, 0f), Step(new Vector3(10f, 5f, 0f)));
    }

    [Fact]
    public void SeatedGrabFiresTheCartCannonBullet()
    {
        var (tank, vehicle, body) = ReadyTank();
        var pilot = Seat(vehicle);
        var muzzle = tank.GetComponent<TankCannon>().Muzzle;

        // Grab is the fire input while seated.
        Host.Press(InputKey.Grab);
        Host.Frame();

        var bullet = Assert.Single(Bullets());
        Assert.Equal(muzzle.position, bullet.transform.position);
        // The enemy box's near face, level with the muzzle.
        Assert.Equal(new Vector3(0f, muzzle.position.y, 11f), bullet.hitPosition);
        Assert.True(bullet.bulletHit);
        // The bullet's line-width curve is shared with the cart cannon source, not copied.
        Assert.Same(TankCannon.Source.animationCurve, bullet.shootLineWidthCurve);
        var hurt = bullet.GetComponentInChildren<HurtCollider>();
        Assert.True(hurt.gameObject.activeInHierarchy);
        // The hurt collider gets 2000 enemy damage, 75 player damage, a stun time of 8, and hit
        // forces of 70, 80 and 60 for enemies, physics objects and players.
        Assert.Equal((2000, 75, 8f, 70f, 80f, 60f),
            (hurt.enemyDamage, hurt.playerDamage, hurt.enemyStunTime, hurt.enemyHitForce, hurt.physHitForce, hurt.playerHitForce));
        Assert.Equal(new Vector3(1.75f, 1.75f, 1.75f), hurt.transform.localScale);
        // The seated pilot is credited as the cause of the hurt.
        Assert.Same(pilot, hurt.playerCausingHurt);
        Assert.True(hurt.playerHitFullRuckus);
        // Recoil: 20 N·s backwards on 500 kg.
        Assert.Equal(-0.04f, body.velocity.z, 4);
    }

    [Fact]
    public void CannonCooldownMissAndUnseatedRules()
    {
        var (tank, vehicle, _) = ReadyTank();
        // With nobody in the seat, the grab input fires nothing.
        Host.Press(InputKey.Grab);
        Host.Frame();
        Assert.Empty(Bullets());

        Seat(vehicle);
        // Once the enemy is gone nothing is hit, so the shot ends 60 m out along the muzzle's
        // forward axis.
        Object.DestroyImmediate(Resources.FindObjectsOfTypeAll<BoxCollider>().Single(b => b.name == "Enemy").gameObject);
        Host.Press(InputKey.Grab);
        Host.Frame();
        var muzzle = tank.GetComponent<TankCannon>().Muzzle;
        Assert.Equal(muzzle.position + muzzle.forward * 60f, Assert.Single(Bullets()).hitPosition);

        // A second press right away is swallowed by the cooldown, so only one bullet exists.
        Host.Press(InputKey.Grab);
        Host.Frame();
        Assert.Single(Bullets());

        // 1.5 s of cooldown at 0.02 s a frame.
        Host.Frame(75);
        Host.Press(InputKey.Grab);
        Host.Frame();
        Assert.Equal(2, Bullets().Length);
    }

    [Fact]
    public void ClientAsksTheMasterToFire()
    {
        var (tank, vehicle, _) = ReadyTank();
        Seat(vehicle);
        PhotonNetwork.InRoom = true;

        Host.Press(InputKey.Grab);
        Host.Frame();

        // A client sends a single TankFireRequestRPC to the master client and spawns nothing
        // locally.
        Assert.Equal((nameof(TankCannon.TankFireRequestRPC), RpcTarget.MasterClient), Assert.Single(tank.GetComponent<PhotonView>().Sent));
        Assert.Empty(Bullets());
    }

    [Fact]
    public void CannonWithoutSourceWarnsAndFiresNothing()
    {
        var (_, vehicle, _) = ReadyTank();
        Seat(vehicle);
        // With the static Source cleared there is no bullet prefab, so a press only logs a
        // warning.
        TankCannon.Source = null!;

        Host.Press(InputKey.Grab);
        Host.Frame();

        Assert.Contains("Tank cannon: no bullet prefab available.", Logged(BepInEx.Logging.LogLevel.Warning));
        Assert.Empty(Bullets());
    }

    [Fact]
    public void TankDoesNotHonkUntilThePluginIsGone()
    {
        var tank = SpawnTank(Vector3.zero, Quaternion.identity).GetComponent<ItemVehicle>();
        var vanilla = Object.Instantiate(Resources.Load<GameObject>("Items/Item Door")).GetComponent<ItemVehicle>();

        vanilla.PlayHonk();
        tank.PlayHonk();
        // The vanilla vehicle honks, but the tank's honk is suppressed while the plugin object
        // exists.
        Assert.Equal((1, 0), (vanilla.honks, tank.honks));

        // Once the TankModPlugin object is destroyed, the tank's honk goes through, taking its
        // count from 0 to 1.
        Object.DestroyImmediate(Resources.FindObjectsOfTypeAll<TankModPlugin>().Single().gameObject);
        tank.PlayHonk();
        Assert.Equal(1, tank.honks);
    }
}
