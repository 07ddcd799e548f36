// Stand-in for UnityEngine.AI.NavMeshAgent (Unity engine): moves its transform straight toward the destination at its speed each frame.
namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        private Vector3 _destination;
        private bool _hasPath;

        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public int avoidancePriority { get; set; } = 50;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public bool isStopped { get; set; }

        /// <summary>The velocity of the last frame's move (zero while stopped or arrived); setting it lasts until the next frame.</summary>
        public Vector3 velocity { get; set; }

        /// <summary>Every point is on the mesh, so an enabled agent on an active object is on it.</summary>
        public bool isOnNavMesh => isActiveAndEnabled;

        /// <summary>Paths are made at once.</summary>
        public bool pathPending => false;

        public bool hasPath => _hasPath;

        /// <summary>Every path is complete.</summary>
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;

        public Vector3 destination
        {
            get => _hasPath ? _destination : transform.position;
            set => SetDestination(value);
        }

        /// <summary>The path is straight, so the next corner is the destination.</summary>
        public Vector3 steeringTarget => _hasPath ? _destination : transform.position;

        public bool SetDestination(Vector3 target)
        {
            _destination = target;
            _hasPath = true;
            return true;
        }

        /// <summary>Moves the agent at once and drops its path, as Unity does.</summary>
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            _hasPath = false;
            velocity = Vector3.zero;
            return true;
        }

        // Called by the stand-in's player loop once a frame, like any behaviour's Update: straight toward the
        // destination at speed, stopping stoppingDistance short of it; turns toward the move at angularSpeed.
        private void Update()
        {
            float dt = Time.deltaTime;
            if (!_hasPath || isStopped || dt <= 0f)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 position = transform.position;
            Vector3 toTarget = _destination - position;
            float distance = toTarget.magnitude;
            float travel = distance - stoppingDistance;
            if (travel <= 0f || speed <= 0f)
            {
                velocity = Vector3.zero;
                return;
            }
            float step = speed * dt;
            if (step > travel) step = travel;
            Vector3 direction = toTarget / distance;
            Vector3 move = direction * step;
            transform.position = position + move;
            velocity = move / dt;
            if (updateRotation && (direction.x != 0f || direction.z != 0f))
            {
                float wantedYaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
                float yaw = Mathf.MoveTowardsAngle(transform.eulerAngles.y, wantedYaw, angularSpeed * dt);
                transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            }
        }
    }
}
