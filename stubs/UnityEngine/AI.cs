// Stand-in for the engine's navigation agent (UnityEngine.AI): data plus Warp; it does not move by itself.
namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;

        // Every agent stands on the (flat, unbounded) navigation mesh while enabled and active.
        public bool isOnNavMesh
        {
            get { return isActiveAndEnabled; }
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            return true;
        }
    }
}
