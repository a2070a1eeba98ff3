using System.Reflection;
using UnityEngine;

namespace TankMod.Runtime;

// Host-side drift control for the tank. While someone is seated it adds
// gravity and caps upward speed; otherwise, unless it is grabbed, it damps
// horizontal and angular motion and caps upward speed more tightly.
internal sealed class IdleBrake : MonoBehaviour
{
    public float HorizontalDamping = 4f;
    public float AngularDamping = 4f;

    // Upward speed cap while nobody is seated.
    public float MaxUpwardSpeed = 0.5f;

    // Upward speed cap while a player is seated.
    public float SeatedMaxUpwardSpeed = 2f;

    /// <summary>
    /// Resolved once. It prefers linearVelocity and falls back to velocity; if neither exists,
    /// FixedUpdate does nothing.
    /// </summary>
    private static readonly PropertyInfo? VelocityProperty =
        typeof(Rigidbody).GetProperty("linearVelocity") ?? typeof(Rigidbody).GetProperty("velocity");

    private ItemVehicle _vehicle = null!;
    private PhysGrabObject _grabObject = null!;
    private Rigidbody _body = null!;

    private void Awake()
    {
        _vehicle = GetComponent<ItemVehicle>();
        _grabObject = GetComponent<PhysGrabObject>();
        _body = GetComponent<Rigidbody>();
    }

    private float _logTimer;
    private int _logCount;

    /// <summary>
    /// Reads a field by name via reflection and yields null when the field does not exist.
    /// </summary>
    private static object? Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(target);

    // Periodic snapshots of the vehicle state while seated.
    private void LogState()
    {
        _logTimer -= Time.fixedDeltaTime;
        // At most one entry every 0.5 s and 80 entries in all, so about 40 seconds of seated time
        // are logged.
        if (_logTimer > 0f || _logCount >= 80 || _vehicle == null || _body == null)
        {
            return;
        }

        _logTimer = 0.5f;
        _logCount++;
        var mesh = _vehicle.meshTransform;
        TankModPlugin.Logger.LogInfo(
            $"TankDebug #{_logCount}: y={_body.position.y:F2} vel={VelocityProperty?.GetValue(_body)} mass={_body.mass} gravity={_body.useGravity} "
            + $"front={Field(_vehicle, "isFrontGrounded")} back={Field(_vehicle, "isBackGrounded")} airborne={Field(_vehicle, "isVehicleAirborne")} "
            + $"slopeValid={Field(_vehicle, "groundSlopeValid")} slope={Field(_vehicle, "groundSlopePitchAngle")} "
            + $"meshLocal={(mesh != null ? mesh.localPosition.ToString("F2") : "none")} meshRot={(mesh != null ? mesh.localEulerAngles.ToString("F1") : "none")} "
            + $"state={_vehicle.currentState}");
    }

    private void FixedUpdate()
    {
        if (_vehicle == null || _body == null || _body.isKinematic)
        {
            return;
        }

        // Only the master client, or single player, changes the body, so clients do not fight over
        // it.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        var seatOccupied = false;
        foreach (var seat in _vehicle.seats)
        {
            if (seat.seatedPlayer != null)
            {
                seatOccupied = true;
            }
        }

        // Neither velocity property exists.
        if (VelocityProperty == null)
        {
            return;
        }

        var velocity = (Vector3)VelocityProperty.GetValue(_body)!;
        if (seatOccupied)
        {
            // Seated: add gravity and trim only excessive upward launches.
            LogState();
            // The default ForceMode.Force with mass times gravity adds one more g, on top of the
            // body's own gravity if useGravity is set.
            _body.AddForce(Physics.gravity * _body.mass);
            if (velocity.y > SeatedMaxUpwardSpeed)
            {
                velocity.y = SeatedMaxUpwardSpeed;
                VelocityProperty.SetValue(_body, velocity);
            }

            return;
        }

        // Leave a grabbed tank to whoever is holding it.
        if (_grabObject != null && _grabObject.grabbed)
        {
            return;
        }

        // The per-step factor: 4 × 0.02 s gives 0.92. Clamp01 keeps it at 0 rather than negative
        // when damping × step exceeds 1.
        var drag = Mathf.Clamp01(1f - HorizontalDamping * Time.fixedDeltaTime);
        velocity.x *= drag;
        velocity.z *= drag;
        // Only upward speed is capped; falling is left untouched.
        if (velocity.y > MaxUpwardSpeed)
        {
            velocity.y = MaxUpwardSpeed;
        }

        VelocityProperty.SetValue(_body, velocity);
        _body.angularVelocity *= Mathf.Clamp01(1f - AngularDamping * Time.fixedDeltaTime);
    }
}
