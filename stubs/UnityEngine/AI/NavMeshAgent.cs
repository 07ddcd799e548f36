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
        public bool autoRepath { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public int avoidancePriority { get; set; } = 50;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public bool isStopped { get; set; }

        /// <summary>The velocity of the last frame's move (zero while stopped or arrived).</summary>
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity => velocity;

        /// <summary>Every point is on the mesh, so an enabled agent on an active object is on it.</summary>
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool isOnOffMeshLink => false;
        public bool pathPending => false;
        public bool hasPath => _hasPath;
        public bool isPathStale => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;

        public Vector3 destination
        {
            get => _hasPath ? _destination : transform.position;
            set => SetDestination(value);
        }

        public Vector3 nextPosition
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Vector3 steeringTarget => _hasPath ? _destination : transform.position;

        public float remainingDistance => _hasPath ? Vector3.Distance(transform.position, _destination) : 0f;

        public NavMeshPath path
        {
            get
            {
                var current = new NavMeshPath();
                if (_hasPath) current.SetStraight(transform.position, _destination);
                return current;
            }
            set => SetPath(value);
        }

        public bool SetDestination(Vector3 target)
        {
            _destination = target;
            _hasPath = true;
            return true;
        }

        public bool SetPath(NavMeshPath path)
        {
            if (path == null || path.status == NavMeshPathStatus.PathInvalid || path.StandInCorners.Length == 0) return false;
            return SetDestination(path.StandInCorners[path.StandInCorners.Length - 1]);
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            path.SetStraight(transform.position, targetPosition);
            return true;
        }

        public void ResetPath()
        {
            _hasPath = false;
            velocity = Vector3.zero;
        }

        /// <summary>Moves the agent at once and drops its path, as Unity does.</summary>
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            _hasPath = false;
            velocity = Vector3.zero;
            return true;
        }

        public void Move(Vector3 offset)
        {
            transform.position = transform.position + offset;
        }

        // Called by the stand-in's player loop once a frame, like any behaviour's Update.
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
            if (updatePosition) transform.position = position + move;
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
