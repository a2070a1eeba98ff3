using System.Collections;
using System.Linq;
using UnityEngine;

namespace TankMod.Runtime;

// Moves the vehicle's cart handle, grab area and seat grab point so that the
// grab point sits on Target, given in vehicle coordinates.
internal sealed class GrabButtonPlacer : MonoBehaviour
{
    // Centre of the grab point, vehicle coordinates.
    public Vector3 Target;

    // Move each prop with its whole subtree; position only, never scale.
    private IEnumerator Start()
    {
        yield return null; // let the host's Awake finish first
        var item = GetComponent<ItemVehicle>();
        if (item == null)
        {
            yield break;
        }

        var cartHandle = Find("Cart Handle");
        var grabArea = Find("Semi Grab Area");
        // Only the first seat's grab point is moved.
        var seat = item.seats != null && item.seats.Length > 0 ? item.seats[0] : null;
        // Reference point, in order of preference: the cart handle, then the seat grab point, then
        // the vehicle origin.
        var fromPoint = cartHandle != null
            ? cartHandle.position
            : seat?.grabPoint != null ? seat.grabPoint.position : transform.position;
        // The offset is taken in vehicle space and then turned into a world vector, so the
        // vehicle's rotation and scale apply. A handle at (0,1,-1) with Target (0,1,-2) gives a
        // local delta of (0,0,-1).
        var localDelta = Target - transform.InverseTransformPoint(fromPoint);
        var worldDelta = transform.TransformVector(localDelta);

        var moved = new System.Collections.Generic.List<Transform>();
        foreach (var candidate in new[] { cartHandle, grabArea, seat?.grabPoint, seat?.grabPointVisual })
        {
            // A prop that is already moved, or a child of one, has been carried along by its
            // parent. This only catches children listed after their parent.
            if (candidate == null || moved.Any(m => candidate == m || candidate.IsChildOf(m)))
            {
                continue;
            }

            var before = transform.InverseTransformPoint(candidate.position);
            moved.Add(candidate);
            // Shifting world position moves the whole subtree and leaves scale unchanged.
            candidate.position += worldDelta;
            TankModPlugin.Logger.LogInfo($"GrabButton: '{candidate.name}' (parent '{candidate.parent?.name}') "
                + $"{before:F2} -> {transform.InverseTransformPoint(candidate.position):F2} (vehicle coordinates)");
        }

        TankModPlugin.Logger.LogInfo(
            $"GrabButton: target {Target:F2}, vehicle scale {transform.lossyScale:F2}");
    }

    private Transform? Find(string name) => ItemBuilder.FindDeep(transform, name);
}
