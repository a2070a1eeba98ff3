// Stand-in for the game's own classes (global namespace) that the plugin uses: items, valuables,
// presets, the vehicle, the cart cannon and its bullet, and SemiFunc. The fields are the ones the
// plugin reads and writes; input and "who is master" are state that the host part sets through Host.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum InputKey { Grab }

public static class SemiFunc
{
    public enum itemType { drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, gun, tracker, mine, pocket_cart, tool, furniture }
    public enum emojiIcon { drone_heal, drone_zero_gravity, drone_indestructible, drone_feather, drone_torque, drone_battery, orb_heal, orb_zero_gravity, orb_indestructible, orb_feather, orb_torque, orb_battery, orb_magnet, grenade_explosive, grenade_stun, weapon_baseball_bat, weapon_sledgehammer }
    public enum itemVolume { small, medium, large, large_wide, power_crystal, upgrade, healthPack, large_high }
    public enum itemSecretShopType { none, shop_attic, mostExpensive }

    internal static readonly HashSet<InputKey> Pressed = new();

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    // An RPC that only the master may send: true in single player or when the master sent it.
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !PhotonNetwork.InRoom || info.Sender is { IsMasterClient: true };

    /// <summary>
    /// True only from Host.Press until the end of the next Host.Frame, which clears the set after
    /// each frame, rather than from the player's actual input as in the game.
    /// </summary>
    public static bool InputDown(InputKey key) => Pressed.Contains(key);
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject", "StaticGrabObject");
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class Durability : ScriptableObject
{
}

public class PhysAttribute : ScriptableObject
{
}

public class AudioManager
{
    public enum AudioType { Default, PhysObjectImpact }
}

[Serializable]
public class Sound
{
    public AudioClip[] Sounds = Array.Empty<AudioClip>();
    public AudioManager.AudioType Type;
    public float Volume = 0.5f;
    public float VolumeRandom = 0.1f;

    public static void CopySound(Sound from, Sound to)
    {
        to.Sounds = from.Sounds;
        to.Type = from.Type;
        to.Volume = from.Volume;
        to.VolumeRandom = from.VolumeRandom;
    }

    // No audio device here, so nothing is heard.
    public void Play(Vector3 position, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier, float offscreenFalloffMultiplier)
    {
    }
}

public class PhysAudio : ScriptableObject
{
    public Sound impactLight = new(), impactMedium = new(), impactHeavy = new();
    public Sound breakLight = new(), breakMedium = new(), breakHeavy = new();
    public Sound destroy = new();
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public string? itemNameLocalized;
    public string description = "";
    public SemiFunc.itemType itemType;
    public SemiFunc.emojiIcon emojiIcon;
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public int maxAmount = 1;
    public int maxAmountInShop = 1;
    public bool maxPurchase;
    public int maxPurchaseAmount = 1;
    public bool physicalItem = true;
    public Value value;
    public bool disabled;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
}

public class ItemMelee : MonoBehaviour
{
    public float durabilityDrainOnEnemiesAndPVP = 1f;
    public float torqueStrength = 1f;
}

public class NotValuableObject : MonoBehaviour
{
    public Gradient particleColors;
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
}

public class ValuableObject : MonoBehaviour
{
    public Durability durabilityPreset;
    public Value valuePreset;
    public PhysAttribute physAttributePreset;
    public PhysAudio audioPreset;
    public float audioPresetPitch = 1f;
    public ValuableVolume.Type volumeType;
    public Gradient particleColors;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public Rigidbody rb;

    private void Awake() => rb = GetComponent<Rigidbody>();
}

public class PhysGrabObjectCollider : MonoBehaviour
{
    public int colliderID;
}

public class PhysGrabObjectBoxCollider : MonoBehaviour
{
}

public class PhysGrabObjectCapsuleCollider : MonoBehaviour
{
}

public class PlayerAvatar : MonoBehaviour
{
    public string playerName = "";
}

public class ItemBattery : MonoBehaviour
{
    public int batteryLifeInt = 6;

    public void RemoveFullBar(int bars) => batteryLifeInt = Math.Max(0, batteryLifeInt - bars);
}

public class ItemVehicle : MonoBehaviour
{
    public enum State { Idle, Driving }

    [Serializable]
    public class Seat
    {
        public Transform grabPoint;
        public Transform grabPointVisual;
        public PlayerAvatar? seatedPlayer;
    }

    public Seat[] seats = Array.Empty<Seat>();
    public Transform meshTransform;
    public State currentState;
    public int honks;
    private int localSeatIndex = -1;
    private ItemBattery? itemBattery;

    private void Awake() => itemBattery = GetComponent<ItemBattery>();

    // Not inlined, so that a Harmony patch on it takes effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayHonk() => honks++;

    /// <summary>Host side: seats a player, or empties the seat with null; local marks this machine's player.</summary>
    public void SetSeat(int seat, PlayerAvatar? player, bool local)
    {
        seats[seat].seatedPlayer = player;
        if (player != null && local)
        {
            localSeatIndex = seat;
        }
        else if (localSeatIndex == seat)
        {
            localSeatIndex = -1;
        }
        currentState = seats.Any(s => s.seatedPlayer != null) ? State.Driving : State.Idle;
    }
}

public class ItemCartCannon : MonoBehaviour
{
    public GameObject bulletPrefab;
    public AnimationCurve animationCurve = new();
    public Sound soundHit = new();
    public Sound shootSound = new();
}

public class ItemGunBullet : MonoBehaviour
{
    public Vector3 hitPosition;
    public bool bulletHit;
    public AnimationCurve shootLineWidthCurve;
    private bool surfaceHit;
    private float surfaceImpactStrength = 1f;

    // Shows the shot: every inactive part of the bullet (the hurt collider among them) comes on.
    public void ActivateAll()
    {
        foreach (var part in gameObject.GetComponentsInChildren<Transform>(true))
        {
            part.gameObject.SetActive(true);
        }
    }
}

public class HurtCollider : MonoBehaviour
{
    public int enemyDamage;
    public int playerDamage;
    public float enemyStunTime;
    public float enemyHitForce;
    public float physHitForce;
    public float playerHitForce;
    public PlayerAvatar? playerCausingHurt;
    public bool playerHitFullRuckus;
}

public class ParticleScriptExplosion : MonoBehaviour
{
    /// <summary>
    /// The body is empty, so no explosion sound plays here, while the game's method plays one at
    /// the given position.
    /// </summary>
    public void PlayExplosionSoundMedium(Vector3 position)
    {
    }
}

public class CameraShake
{
    // No camera here, so nothing shakes.
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
    {
    }
}

public class GameDirector
{
    public static GameDirector instance = new();
    public CameraShake CameraShake = new();
    public CameraShake CameraImpact = new();
}
