/*
 * Turns this object about its own Y axis while the nearest PhysGrabObject at or above it reports
 * grabbed.
 */
using UnityEngine;

namespace TankMod.Runtime
{
    /// <summary>
    /// Rotates this object while the parent PhysGrabObject is held.
    /// </summary>
    internal sealed class SpinWhenHeld : MonoBehaviour
    {
        public float DegreesPerSecond = 90f;

        private PhysGrabObject _grabObject;

        private void Awake()
        {
            // The lookup runs once; without a PhysGrabObject, the object never spins.
            _grabObject = GetComponentInParent<PhysGrabObject>();
        }

        private void Update()
        {
            if (_grabObject != null && _grabObject.grabbed)
                transform.Rotate(0f, DegreesPerSecond * Time.deltaTime, 0f, Space.Self);
        }
    }
}
