// Stand-in for the core mod's monitor arbiter (ZENRIRIXCore replacement): leases of ship monitor surfaces, granted by priority.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZENRIRIXCore.Modules.Monitor
{
    /// <summary>How urgent a use of a monitor surface is; a higher one takes the surface from a lower one.</summary>
    public enum MonitorPriority
    {
        Background = 0,
        Informational = 10,
        Controlling = 20,
        Priority = 30,
        Safety = 40,
    }

    public enum MonitorLeaseOutcome
    {
        /// <summary>The surface was free; the lease is active.</summary>
        Granted,
        /// <summary>The surface was held at a lower priority; the new lease is active above it.</summary>
        Preempted,
        /// <summary>The same owner already held the surface; that lease was replaced.</summary>
        Renewed,
        /// <summary>The surface is held at the same or a higher priority; no lease.</summary>
        Occupied,
        /// <summary>The request was malformed (no owner or surface); no lease.</summary>
        Invalid,
    }

    public sealed class MonitorLeaseRequest
    {
        public MonitorLeaseRequest(string ownerId, string surface, MonitorPriority priority, UnityEngine.Object source,
            float durationSeconds, bool preemptEqual, string label)
        {
            OwnerId = ownerId;
            Surface = surface;
            Priority = priority;
            Source = source;
            DurationSeconds = durationSeconds;
            PreemptEqual = preemptEqual;
            Label = label;
        }

        public string OwnerId { get; }
        /// <summary>The surface asked for, e.g. "monitor.wall".</summary>
        public string Surface { get; }
        public MonitorPriority Priority { get; }
        /// <summary>The object showing on the surface, if any.</summary>
        public UnityEngine.Object Source { get; }
        /// <summary>Seconds until the lease lapses by itself; 0 or less holds it until released.</summary>
        public float DurationSeconds { get; }
        /// <summary>Whether the request may take the surface from a holder of the same priority.</summary>
        public bool PreemptEqual { get; }
        public string Label { get; }
    }

    public sealed class MonitorLease
    {
        internal MonitorLease(int id, MonitorLeaseRequest request, float acquiredAt)
        {
            Id = id;
            OwnerId = request.OwnerId;
            Surface = request.Surface;
            Priority = request.Priority;
            Source = request.Source;
            Label = request.Label;
            AcquiredAt = acquiredAt;
            ExpiresAt = request.DurationSeconds > 0f ? acquiredAt + request.DurationSeconds : float.PositiveInfinity;
        }

        public int Id { get; }
        public string OwnerId { get; }
        public string Surface { get; }
        public MonitorPriority Priority { get; }
        public UnityEngine.Object Source { get; }
        public string Label { get; }
        public float AcquiredAt { get; }
        public float ExpiresAt { get; }

        /// <summary>Still held (not released, not lapsed).</summary>
        public bool IsHeld => MonitorArbiter.IsHeld(this);

        /// <summary>Held and the top lease of its surface (the one that shows).</summary>
        public bool IsActive => MonitorArbiter.GetActive(Surface) == this;

        public override string ToString() => $"{Label} ({OwnerId}) on {Surface} at {Priority}";
    }

    public static class MonitorArbiter
    {
        private static readonly List<MonitorLease> s_leases = new List<MonitorLease>();
        private static int s_nextId = 1;

        public static MonitorLease Acquire(MonitorLeaseRequest request, out MonitorLeaseOutcome outcome)
        {
            if (request == null || string.IsNullOrEmpty(request.OwnerId) || string.IsNullOrEmpty(request.Surface))
            {
                outcome = MonitorLeaseOutcome.Invalid;
                return null;
            }
            Prune();

            MonitorLease own = s_leases.FirstOrDefault(l => l.Surface == request.Surface && l.OwnerId == request.OwnerId);
            MonitorLease top = Top(request.Surface, except: own);
            if (top != null && (top.Priority > request.Priority || (top.Priority == request.Priority && !request.PreemptEqual)))
            {
                outcome = MonitorLeaseOutcome.Occupied;
                return null;
            }

            if (own != null)
            {
                s_leases.Remove(own);
                outcome = MonitorLeaseOutcome.Renewed;
            }
            else
            {
                outcome = top != null ? MonitorLeaseOutcome.Preempted : MonitorLeaseOutcome.Granted;
            }
            var lease = new MonitorLease(s_nextId++, request, Time.time);
            s_leases.Add(lease);
            return lease;
        }

        /// <summary>Gives the surface back; the next lease below it (if any) shows again.</summary>
        public static void Release(MonitorLease lease)
        {
            if (lease != null)
            {
                s_leases.Remove(lease);
            }
        }

        /// <summary>Whether any held lease, on any surface, is at this priority or above.</summary>
        public static bool IsAnyHeldAtOrAbove(MonitorPriority priority)
        {
            Prune();
            return s_leases.Any(l => l.Priority >= priority);
        }

        /// <summary>The lease that shows on a surface (highest priority, latest among equals), or null.</summary>
        public static MonitorLease GetActive(string surface)
        {
            Prune();
            return Top(surface, except: null);
        }

        internal static bool IsHeld(MonitorLease lease)
        {
            Prune();
            return s_leases.Contains(lease);
        }

        /// <summary>Forgets every lease (for hosts that start over in one process).</summary>
        public static void Reset()
        {
            s_leases.Clear();
        }

        private static MonitorLease Top(string surface, MonitorLease except)
        {
            MonitorLease best = null;
            foreach (MonitorLease lease in s_leases)
            {
                if (lease == except || lease.Surface != surface)
                {
                    continue;
                }
                if (best == null || lease.Priority >= best.Priority)
                {
                    best = lease;
                }
            }
            return best;
        }

        private static void Prune()
        {
            float now = Time.time;
            s_leases.RemoveAll(l => l.ExpiresAt <= now);
        }
    }
}
