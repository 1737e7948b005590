// Stand-in for Unity's navigation module (UnityEngine.AI). The navmesh covers everywhere: a
// sample returns the point itself, every path is complete and straight, and an agent walks
// straight to its destination at its speed during each EngineLoop frame. Not Unity's code.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) =>
            CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);
    }

    /// <summary>Holds its settings; while enabled with a destination it moves its transform there at its speed.</summary>
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float radius = 0.5f;
        public float height = 2f;
        public float baseOffset;
        public int areaMask = NavMesh.AllAreas;
        public int agentTypeID;
        [SerializeField] Vector3 m_Destination;
        [SerializeField] bool m_HasPath;

        public Vector3 destination { get => m_Destination; set => SetDestination(value); }
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            m_Destination = target;
            m_HasPath = true;
            return true;
        }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            m_HasPath = false;
            return true;
        }

        /// <summary>Called by EngineLoop.Frame: each live agent steps toward its destination.</summary>
        internal static void MoveAll(float deltaTime)
        {
            foreach (var agent in Object.FindObjectsOfType<NavMeshAgent>())
            {
                if (!agent.enabled || !agent.m_HasPath) continue;
                var from = agent.transform.position;
                var to = Vector3.MoveTowards(from, agent.m_Destination, agent.speed * deltaTime);
                agent.transform.position = to;
                var flat = new Vector3(to.x - from.x, 0f, to.z - from.z);
                if (flat.sqrMagnitude > 1e-8f) agent.transform.rotation = Quaternion.LookRotation(flat);
            }
        }
    }
}
