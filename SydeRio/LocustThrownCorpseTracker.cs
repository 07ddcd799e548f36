/*
 * Keeps up to four thrown player corpses in a fixed array and, each tick, checks whether each
 * torso has struck level geometry hard enough to splatter or gib. Track fills or reuses an entry,
 * Tick walks the active entries, and TickEntry first lets HuntImpalePhysics advance the per-body
 * state and decide whether to keep it, then runs TryDetectSolidImpact, which finds surfaces with
 * SweepWorld sphere casts. Impact outcomes come from HuntImpalePhysics.EvaluateCorpseImpact and
 * are carried out through LocustBloodFxBridge. Each entry keeps the previous tick's position and
 * velocity so the next tick can sweep the path between samples.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace SydeRio
{
    /// <summary>
    /// Reacts to player corpses that are thrown while the player is dead. A
    /// tracked body is dropped once it is grabbed, attached, deactivated or
    /// gibbed. The host owns the gib decision; splatter plays on every peer.
    /// </summary>
    internal sealed class LocustThrownCorpseTracker
    {
        /// <summary>
        /// Fixed pool size; when all four entries are active and none matches, Track evicts the one
        /// with the largest elapsed time.
        /// </summary>
        private const int MaxTrackedBodies = 4;
        /// <summary>
        /// Capacity of the shared hit buffer; SphereCastNonAlloc reports at most this many hits per
        /// sweep.
        /// </summary>
        private const int SweepHitCapacity = 8;
        private const float TorsoSweepRadius = 0.22f;
        /// <summary>
        /// Extra sweep length beyond the tick's displacement, so a surface just ahead of the torso
        /// still counts.
        /// </summary>
        private const float SweepLookAheadMeters = 0.16f;
        /// <summary>
        /// Speed the torso must lose along its previous heading in one tick to count as a bounce;
        /// the bounce path also needs at least this plus 1.5 m/s beforehand.
        /// </summary>
        private const float BounceDecelThresholdMps = 4f;
        /// <summary>
        /// These layers are removed from the round's solid mask before every sweep.
        /// </summary>
        private const int IgnoredEntityLayers =
            (1 << 3) | (1 << 19) | (1 << 20);

        private readonly Entry[] _entries = new Entry[MaxTrackedBodies];
        /// <summary>
        /// Shared by every SweepWorld call so sweeps do not allocate.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[SweepHitCapacity];

        internal bool HasActive
        {
            get
            {
                for (int i = 0; i < _entries.Length; i++)
                    if (_entries[i].Active) return true;
                return false;
            }
        }

        /// <summary>
        /// Starts or restarts tracking a launched corpse; it does nothing for a negative slot, a
        /// missing body or torso, or a body already deactivated or inactive in the hierarchy.
        /// </summary>
        internal void Track(int slot, ulong expectedClientId, DeadBodyInfo body,
            Rigidbody torso, Vector3 launchVelocity)
        {
            if (slot < 0 || body == null || torso == null ||
                body.deactivated || !body.gameObject.activeInHierarchy)
                return;

            int target = -1;
            float oldest = -1f;
            int oldestIndex = 0;
            // An active entry for the same slot or body wins even if an empty entry came earlier;
            // otherwise the first empty entry is used, with the oldest active one as fallback.
            // Example: four active entries aged 1.0, 3.5, 2.0 and 0.5 s with no match replace
            // index 1.
            for (int i = 0; i < _entries.Length; i++)
            {
                if (_entries[i].Active &&
                    (_entries[i].Slot == slot || _entries[i].Body == body))
                {
                    target = i;
                    break;
                }

                if (!_entries[i].Active && target < 0)
                    target = i;
                else if (_entries[i].Active &&
                         _entries[i].State.ElapsedSeconds > oldest)
                {
                    oldest = _entries[i].State.ElapsedSeconds;
                    oldestIndex = i;
                }
            }

            if (target < 0)
                target = oldestIndex;

            // State is reset so a re-thrown body starts fresh, and PrevVelocity is seeded with the
            // launch velocity so the first tick's sweep velocity is at least the launch velocity.
            _entries[target] = new Entry
            {
                Active = true,
                Slot = slot,
                ExpectedClientId = expectedClientId,
                Body = body,
                Torso = torso,
                SplatterKey = body.GetInstanceID(),
                PrevPos = torso.position,
                PrevVelocity = launchVelocity,
                State = default
            };
        }

        /// <summary>
        /// Advances every active entry once; isServer gates the gib checks inside TickEntry.
        /// </summary>
        internal void Tick(float deltaTime, bool isServer)
        {
            StartOfRound sor = StartOfRound.Instance;
            // Without a round there is no layer mask to sweep against, so all tracking is dropped.
            if (sor == null) { ClearAll(); return; }

            int solidMask = sor.collidersAndRoomMaskAndDefault & ~IgnoredEntityLayers;
            for (int i = 0; i < _entries.Length; i++)
            {
                if (_entries[i].Active)
                    TickEntry(ref _entries[i], deltaTime, isServer, solidMask);
            }
        }

        internal void ClearAll()
        {
            for (int i = 0; i < _entries.Length; i++)
                _entries[i] = default;
        }

        private void TickEntry(ref Entry entry, float deltaTime, bool isServer,
            int solidMask)
        {
            DeadBodyInfo body = entry.Body;
            Rigidbody torso = entry.Torso;
            PlayerControllerB victim =
                ObnoTec.Shared.VictimRpc.FromSlot(entry.Slot);
            // If any condition fails, AdvanceThrownCorpse still runs with active false and its
            // result decides whether the entry is dropped; the client-id check stops a slot now
            // held by a different client from counting as the same victim.
            bool active = body != null && torso != null &&
                          !body.deactivated && body.gameObject.activeInHierarchy &&
                          victim != null && victim.actualClientId == entry.ExpectedClientId &&
                          victim.isPlayerDead && ReferenceEquals(victim.deadBody, body) &&
                          body.attachedTo == null && !IsGrabbed(body);
            // Gib status is read only on the server; clients always pass false.
            bool alreadyGibbed = isServer &&
                                 LocustBloodFxBridge.IsBodyGibbed(entry.Slot);

            // With the torso gone, the previous position and zero velocity keep the sweep inputs
            // defined.
            Vector3 position = torso != null ? torso.position : entry.PrevPos;
            Vector3 velocity = torso != null ? torso.velocity : Vector3.zero;
            float speed = velocity.magnitude;
            // A false return clears the entry and skips the impact check for this tick.
            if (!HuntImpalePhysics.AdvanceThrownCorpse(
                    ref entry.State, deltaTime, speed, active, alreadyGibbed))
            {
                entry = default;
                return;
            }

            if (TryDetectSolidImpact(entry.PrevPos, position, entry.PrevVelocity,
                    velocity, deltaTime, solidMask, out Vector3 hitPoint,
                    out Vector3 surfaceNormal, out Vector3 impactVelocity))
            {
                HuntCorpseImpactDecision decision =
                    HuntImpalePhysics.EvaluateCorpseImpact(ref entry.State,
                        ToHuntVec3(impactVelocity), ToHuntVec3(surfaceNormal),
                        isServer, alreadyGibbed);

                if (decision.ShouldSplatter)
                {
                    LocustBloodFxBridge.PlayImpactSplatter(
                        entry.SplatterKey, hitPoint, surfaceNormal,
                        impactVelocity, decision.SplatterScale);
                }

                // The bridge may refuse the request; only a successful one is logged and can end
                // tracking.
                if (decision.ShouldRequestGib &&
                    LocustBloodFxBridge.RequestCorpseImpactGib(entry.Slot,
                        LocustBloodFxBridge.ThrowImpactSourceKey, hitPoint, surfaceNormal,
                        impactVelocity))
                {
                    Plugin.Log?.LogInfo(string.Format(
                        "[Locust] thrown corpse impact gib triggered for slot {0} at speed {1:F1} m/s",
                        entry.Slot, impactVelocity.magnitude));

                    // Tracking ends only if the gib actually took effect; otherwise the entry
                    // stays and ShouldDisarm decides.
                    if (LocustBloodFxBridge.IsBodyGibbed(entry.Slot) ||
                        body.deactivated || !body.gameObject.activeInHierarchy)
                    {
                        entry = default;
                        return;
                    }
                }

                if (decision.ShouldDisarm)
                {
                    entry = default;
                    return;
                }
            }

            // Stored only while the entry survives; these become next tick's sweep start and
            // bounce reference.
            entry.PrevPos = position;
            entry.PrevVelocity = velocity;
        }

        /// <summary>
        /// Tries two detections and returns the first match: a sweep along the tick's displacement,
        /// then a bounce check for a torso that lost speed without moving far. Both require the
        /// speed into the surface, the negated dot of velocity with the normal, to reach
        /// HuntImpalePhysics.MinImpactSpeedMps.
        /// </summary>
        private bool TryDetectSolidImpact(Vector3 prevPos, Vector3 currPos,
            Vector3 prevVel, Vector3 currVel, float deltaTime, int solidMask,
            out Vector3 hitPoint, out Vector3 hitNormal, out Vector3 impactVelocity)
        {
            hitPoint = Vector3.zero;
            hitNormal = Vector3.zero;
            impactVelocity = Vector3.zero;

            Vector3 displacement = currPos - prevPos;
            float distance = displacement.magnitude;
            // Movement of 1 cm or less skips the displacement sweep.
            if (distance > 0.01f)
            {
                Vector3 direction = displacement / distance;
                // The larger velocity is used because a collision during the tick may already have
                // cut the current one; if both are under 0.1 m/s, displacement over deltaTime
                // stands in.
                Vector3 sweepVelocity = prevVel.sqrMagnitude > currVel.sqrMagnitude
                    ? prevVel : currVel;
                if (sweepVelocity.sqrMagnitude < 0.01f && deltaTime > 0.0001f)
                    sweepVelocity = displacement / deltaTime;

                if (SweepWorld(prevPos, direction, distance + SweepLookAheadMeters,
                        solidMask, out Vector3 point, out Vector3 normal) &&
                    -Vector3.Dot(sweepVelocity, normal) >= HuntImpalePhysics.MinImpactSpeedMps)
                {
                    hitPoint = point;
                    hitNormal = normal;
                    impactVelocity = sweepVelocity;
                    return true;
                }
            }

            float previousSpeed = prevVel.magnitude;
            // Bounce path needs at least 5.5 m/s before the tick and at least 4 m/s lost along
            // that heading. Example: 8 m/s forward falling to 2 m/s loses 6; with deltaTime 0.02
            // the range is 8 × 0.02 + 0.35 = 0.51 m, clamped to 0.45–1.5 m.
            if (previousSpeed >= BounceDecelThresholdMps + 1.5f)
            {
                Vector3 direction = prevVel / previousSpeed;
                float loss = Vector3.Dot(prevVel - currVel, direction);
                if (loss >= BounceDecelThresholdMps)
                {
                    float range = Mathf.Clamp(
                        previousSpeed * Mathf.Max(deltaTime, 0.02f) + 0.35f,
                        0.45f, 1.5f);
                    if (SweepWorld(prevPos, direction, range, solidMask,
                            out Vector3 point, out Vector3 normal) &&
                        -Vector3.Dot(prevVel, normal) >= HuntImpalePhysics.MinImpactSpeedMps)
                    {
                        hitPoint = point;
                        hitNormal = normal;
                        // The pre-bounce velocity is reported because the current one is already
                        // reduced.
                        impactVelocity = prevVel;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the nearest sphere-cast hit from origin, skipping ignored colliders and zero
        /// normals, with the normal normalised.
        /// </summary>
        private bool SweepWorld(Vector3 origin, Vector3 direction, float maxDistance,
            int solidMask, out Vector3 hitPoint, out Vector3 hitNormal)
        {
            hitPoint = Vector3.zero;
            hitNormal = Vector3.zero;

            int count = Physics.SphereCastNonAlloc(origin, TorsoSweepRadius, direction,
                _hits, maxDistance, solidMask, QueryTriggerInteraction.Ignore);
            float bestDistance = float.PositiveInfinity;
            bool found = false;

            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _hits[i];
                if (IsIgnoredCollider(hit.collider))
                    continue;

                // Unity reports a collider overlapped at the start of the sweep with zero distance
                // and no usable point, so a ray from 0.25 m behind the origin finds the contact
                // and that back-off is subtracted from its distance.
                if (hit.distance <= 0f)
                {
                    if (Physics.Raycast(origin - direction * 0.25f, direction,
                            out RaycastHit exact, maxDistance + 0.25f, solidMask,
                            QueryTriggerInteraction.Ignore) &&
                        !IsIgnoredCollider(exact.collider))
                    {
                        if (exact.normal.sqrMagnitude <= 0.0001f)
                            continue;
                        float distance = Mathf.Max(0f, exact.distance - 0.25f);
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            hitPoint = exact.point;
                            hitNormal = exact.normal.normalized;
                            found = true;
                        }
                    }
                }
                else if (hit.normal.sqrMagnitude > 0.0001f && hit.distance < bestDistance)
                {
                    bestDistance = hit.distance;
                    hitPoint = hit.point;
                    hitNormal = hit.normal.normalized;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Triggers and anything under a player, enemy or corpse hierarchy are not solid, so the
        /// body's own limbs and nearby characters cannot register an impact.
        /// </summary>
        private static bool IsIgnoredCollider(Collider collider)
        {
            if (collider == null || collider.isTrigger)
                return true;
            return collider.GetComponentInParent<PlayerControllerB>() != null ||
                   collider.GetComponentInParent<EnemyAI>() != null ||
                   collider.GetComponentInParent<DeadBodyInfo>() != null;
        }

        /// <summary>
        /// A body counts as held if its grab object is held by a player or an enemy, held on the
        /// server, or flagged as enemy-held by the ragdoll type.
        /// </summary>
        private static bool IsGrabbed(DeadBodyInfo body)
        {
            GrabbableObject grab = body.grabBodyObject;
            return grab != null && (grab.isHeld || grab.isHeldByEnemy ||
                grab.heldByPlayerOnServer ||
                (grab is RagdollGrabbableObject ragdoll && ragdoll.heldByEnemy));
        }

        /// <summary>
        /// Copies components into the HuntVec3 type taken by HuntImpalePhysics.
        /// </summary>
        private static HuntVec3 ToHuntVec3(Vector3 v) => new HuntVec3(v.x, v.y, v.z);

        private struct Entry
        {
            internal bool Active;
            internal int Slot;
            internal ulong ExpectedClientId;
            internal DeadBodyInfo Body;
            internal Rigidbody Torso;
            /// <summary>
            /// Instance id of the body, passed to every splatter call for this corpse.
            /// </summary>
            internal int SplatterKey;
            internal Vector3 PrevPos;
            internal Vector3 PrevVelocity;
            /// <summary>
            /// Per-body state that HuntImpalePhysics updates by reference each tick.
            /// </summary>
            internal HuntThrownCorpseState State;
        }
    }
}
