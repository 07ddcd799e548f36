// Stand-in for UnityEngine.Rigidbody (Unity engine): keeps the values set; no simulation. Position/rotation map to the transform.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 1E+32f;

        /// <summary>
        /// These three do nothing here; in Unity they recompute the mass properties from the
        /// colliders and wake the body.
        /// </summary>
        public void ResetCenterOfMass() { }
        public void ResetInertiaTensor() { }
        public void WakeUp() { }
    }
}
