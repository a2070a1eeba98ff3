/*
 * A seated local player presses Grab, which starts the local cooldown and either fires directly on
 * the master or asks the master through TankFireRequestRPC. Shoot runs on the master: it spends
 * ammo, casts the aiming ray, applies recoil and broadcasts TankShootRPC with the end point.
 * TankShootRPC then spawns the bullet on every client and configures its HurtCollider before
 * activating it. Source must be assigned before any shot, and private ItemVehicle state is reached
 * through reflection.
 */
using System.Collections;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace TankMod.Runtime
{
    /// <summary>
    /// Seat-operated vehicle cannon built on the game's cart-cannon bullet. The aiming ray is instant; every
    /// shot runs on the master client and is shown to every client over an RPC. Optionally the vehicle's
    /// battery is detached from the vehicle and its charge used as ammunition, one bar per shot.
    /// </summary>
    internal sealed class TankCannon : MonoBehaviour
    {
        /// <summary>
        /// The cart cannon whose bullet prefab, line curve and sounds this reuses.
        /// </summary>
        public static ItemCartCannon Source;

        /// <summary>
        /// If the field is not found, this stays null and Update treats the local player as
        /// unseated, so the cannon never fires.
        /// </summary>
        private static readonly FieldInfo LocalSeatField = typeof(ItemVehicle).GetField("localSeatIndex", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo VehicleBatteryField = typeof(ItemVehicle).GetField("itemBattery", BindingFlags.Instance | BindingFlags.NonPublic);

        public Transform Muzzle;
        public float Cooldown = 1.5f;
        public float Range = 60f;
        public float RecoilImpulse = 20f;
        public int EnemyDamage = 2000;
        public int PlayerDamage = 75;
        public float EnemyStunTime = 8f;
        public float EnemyHitForce = 70f;
        public float PhysHitForce = 80f;
        public float PlayerHitForce = 60f;
        public float BlastScale = 1.75f;
        public bool UseBatteryAsAmmo;

        private ItemVehicle _vehicle;
        private PhotonView _view;
        private PhysGrabObject _grabObject;
        private ParticleScriptExplosion _explosion;
        private ItemBattery _battery;
        /// <summary>
        /// Seconds left before the next shot; it is kept per client and only gates that client's
        /// own input.
        /// </summary>
        private float _cooldownTimer;

        private void Awake()
        {
            _vehicle = GetComponent<ItemVehicle>();
            _view = GetComponent<PhotonView>();
            _grabObject = GetComponent<PhysGrabObject>();
            _explosion = GetComponent<ParticleScriptExplosion>();
            _battery = GetComponent<ItemBattery>();
        }

        private IEnumerator Start()
        {
            // Yielding null resumes on the next frame, after the Start methods of this object's
            // other components have run.
            yield return null;

            if (UseBatteryAsAmmo && _vehicle != null && VehicleBatteryField != null)
            {
                // Only the vehicle's reference is cleared; the ItemBattery component stays on this
                // object and is still read through _battery.
                VehicleBatteryField.SetValue(_vehicle, null);
                TankModPlugin.Logger.LogInfo("Tank cannon: battery detached from the vehicle, used as ammo.");
            }
        }

        private bool HasAmmo()
        {
            // Firing is always allowed outside battery mode or without a battery; otherwise at
            // least one whole bar must remain.
            return !UseBatteryAsAmmo || _battery == null || _battery.batteryLifeInt > 0;
        }

        private void Update()
        {
            // The timer counts down even while nobody is seated.
            if (_cooldownTimer > 0f)
                _cooldownTimer -= Time.deltaTime;

            if (_vehicle == null || Muzzle == null)
                return;

            // Any seat index of zero or more can fire, not just the pilot's; -1 means the local
            // player is not seated.
            int localSeat = LocalSeatField != null ? (int)LocalSeatField.GetValue(_vehicle) : -1;
            if (localSeat < 0 || _cooldownTimer > 0f)
                return;

            if (!SemiFunc.InputDown(InputKey.Grab))
                return;

            if (!HasAmmo())
                return;

            // The cooldown starts before the request is sent, so a client cannot send further
            // requests during it whatever the master decides.
            _cooldownTimer = Cooldown;
            if (SemiFunc.IsMasterClientOrSingleplayer())
                Shoot(); // the master is authoritative: apply the hit here, no network round trip
            else
                _view?.RPC(nameof(TankFireRequestRPC), RpcTarget.MasterClient);
        }

        // --- master side ---

        [PunRPC]
        public void TankFireRequestRPC(PhotonMessageInfo info = default)
        {
            // This guard stops the shot from running on a client that receives the RPC while it is
            // not the master.
            if (SemiFunc.IsMasterClientOrSingleplayer())
                Shoot();
        }

        // --- shared ---

        private void Shoot()
        {
            // Ammo is checked again on the master, whose battery state decides the shot.
            if (Muzzle == null || _view == null || !HasAmmo())
                return;

            if (UseBatteryAsAmmo)
                _battery?.RemoveFullBar(1);

            // Instant aiming ray; without a hit the shot ends at full range.
            Vector3 start = Muzzle.position;
            Vector3 dir = Muzzle.forward;
            Vector3 end = start + dir * Range;
            bool surfaceHit = false;
            // The mask adds the Enemy layer to the vision-obstructing layers, so enemies also stop
            // the ray within Range.
            if (Physics.Raycast(start, dir, out RaycastHit rayHit, Range,
                    SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Enemy")))
            {
                end = rayHit.point;
                surfaceHit = true;
            }

            if (_grabObject != null && _grabObject.rb != null)
                _grabObject.rb.AddForceAtPosition(-dir * RecoilImpulse, start, ForceMode.Impulse);

            // RpcTarget.All includes the master itself; in singleplayer, the method is called
            // directly with default message info.
            if (SemiFunc.IsMultiplayer())
                _view.RPC(nameof(TankShootRPC), RpcTarget.All, end, true, surfaceHit);
            else
                TankShootRPC(end, true, surfaceHit);
        }

        [PunRPC]
        public void TankShootRPC(Vector3 endPosition, bool bulletHit, bool surfaceHit, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
                return;

            if (Source == null || Source.bulletPrefab == null || Muzzle == null)
            {
                TankModPlugin.Logger.LogWarning("Tank cannon: no bullet prefab available.");
                return;
            }

            // The bullet is a local Unity Instantiate on each client, not a networked object.
            GameObject bulletObject = Instantiate(Source.bulletPrefab, Muzzle.position, Muzzle.rotation);
            var bullet = bulletObject.GetComponent<ItemGunBullet>();
            bullet.hitPosition = endPosition;
            bullet.bulletHit = bulletHit;
            // These fields are set by name through reflection; a name that is not found is skipped
            // without error.
            SetField(bullet, "surfaceHit", surfaceHit);
            SetField(bullet, "surfaceImpactStrength", 0f);
            bullet.shootLineWidthCurve = Source.animationCurve;

            // The hit sound plays at the end point and the shot sound plays at the muzzle, so a
            // shot at full range is heard at both ends.
            Source.soundHit.Play(endPosition, 1f, 1f, 1f, 1f);
            Source.shootSound.Play(Muzzle.position, 1f, 1f, 1f, 1f);
            GameDirector.instance.CameraShake.ShakeDistance(6f, 3f, 12f, Muzzle.position, 0.15f);
            GameDirector.instance.CameraImpact.ShakeDistance(10f, 3f, 12f, Muzzle.position, 0.08f);
            _explosion?.PlayExplosionSoundMedium(endPosition);

            // The bullet's hurt collider applies the area damage when it activates.
            var hurt = bulletObject.GetComponentInChildren<HurtCollider>(true);
            if (hurt != null)
            {
                hurt.enemyDamage = EnemyDamage;
                hurt.playerDamage = PlayerDamage;
                hurt.enemyStunTime = EnemyStunTime;
                hurt.enemyHitForce = EnemyHitForce;
                hurt.physHitForce = PhysHitForce;
                hurt.playerHitForce = PlayerHitForce;
                // This multiplies the prefab's existing scale: a collider of scale 1 becomes 1.75
                // with the default BlastScale.
                hurt.transform.localScale *= BlastScale;
            }

            // Credit the pilot (seat 0) as the one causing the hurt.
            PlayerAvatar pilot = _vehicle != null && _vehicle.seats.Length > 0 ? _vehicle.seats[0].seatedPlayer : null;
            if (hurt != null && pilot != null)
            {
                hurt.playerCausingHurt = pilot;
                hurt.playerHitFullRuckus = true;
            }

            // Activation comes last, so the damage values, scale and credited player are already
            // in place when the hurt collider starts.
            bullet.ActivateAll();
        }

        /// <summary>
        /// Type.GetField with Instance looks up fields on the runtime type, but private fields
        /// declared on base classes are not returned.
        /// </summary>
        private static void SetField(object target, string name, object value)
        {
            var field = target.GetType().GetField(name,
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            field?.SetValue(target, value);
        }
    }
}
