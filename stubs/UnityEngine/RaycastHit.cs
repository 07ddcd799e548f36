// Stand-in for UnityEngine.RaycastHit (Unity engine): what a ray or shape cast hit.
namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => (object)m_Collider == null ? null : m_Collider.transform;
        public Rigidbody rigidbody => (object)m_Collider == null ? null : m_Collider.attachedRigidbody;
    }
}
