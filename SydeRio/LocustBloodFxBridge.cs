/*
 * Reaches into an optionally loaded blood effects plugin by reflection and exposes three calls:
 * impact splatter, a gibbed-body query and a corpse impact gib request. The first public call with
 * valid input runs EnsureResolved once. It finds the plugin assembly by GUID and binds typed
 * delegates to static members that have exact signatures and bool returns, storing them in static
 * fields that all methods share. Each public method checks its input, consults the matching
 * IsAvailable getter when one is bound, and returns false when its delegate is missing. An
 * exception clears only that feature's delegates, so later calls return false without rebinding.
 */
using BepInEx.Bootstrap;
using System;
using System.Reflection;
using UnityEngine;

namespace SydeRio
{
    /// <summary>
    /// Loaded-only optional bridge to ZENRIRIXBloodFX's splatter and server gib Facades.
    /// </summary>
    internal static class LocustBloodFxBridge
    {
        /// <summary>Source key submitted with throw-impact corpse gib requests.</summary>
        internal const string ThrowImpactSourceKey = "Creature.ThrowImpact";

        /// <summary>
        /// GUID handed to the loaded-plugin lookup; both type names below are searched only inside
        /// the assembly returned for it.
        /// </summary>
        internal const string PluginGuid = "com.zenririx.bloodfx";
        private const string CreatureBloodTypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXCreatureBlood";
        private const string GibApiTypeName = "ZENRIRIXCompany.Experience.BloodFX.BloodFXGibApi";

        /// <summary>
        /// Set to true before any lookup and never reset, so binding is attempted at most once,
        /// even when the plugin is absent or binding throws.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// A null availability getter means the call goes ahead unchecked; a bound getter that
        /// returns false blocks the call instead.
        /// </summary>
        private static Func<bool> _creatureBloodAvailable;
        private static Func<int, Vector3, Vector3, Vector3, float, bool> _playImpactSplatter;
        private static Func<bool> _gibApiAvailable;
        private static Func<int, bool> _isBodyGibbed;
        private static Func<int, string, Vector3, Vector3, Vector3, bool> _requestCorpseImpactGib;

        /// <summary>Requests a BloodFX impact splatter when present; fails silently otherwise.</summary>
        internal static bool PlayImpactSplatter(
            int key,
            Vector3 point,
            Vector3 surfaceNormal,
            Vector3 impactVelocity,
            float scale)
        {
            // Near-zero normals are rejected because a sqrMagnitude of 1e-4 is a length of 0.01; a
            // normal of (0, 0.005, 0) has sqrMagnitude 2.5e-5 and returns false here. Invalid
            // input returns before EnsureResolved, so it never triggers binding.
            if (!IsFinite(point) || !IsFinite(surfaceNormal) || !IsFinite(impactVelocity)
                || surfaceNormal.sqrMagnitude <= 1e-4f)
            {
                return false;
            }

            try
            {
                EnsureResolved();
                var play = _playImpactSplatter;
                if (play == null) return false;
                var available = _creatureBloodAvailable;
                // Availability is asked on every call, so a BloodFX that reports unavailable later
                // just yields false here.
                if (available != null && !available()) return false;
                return play(key, point, surfaceNormal, impactVelocity, scale);
            }
            catch (Exception exc)
            {
                // Exceptions thrown inside BloodFX land here too; because _resolved stays true,
                // clearing these fields turns splatter off for the rest of the session.
                _playImpactSplatter = null;
                _creatureBloodAvailable = null;
                Plugin.Log?.LogWarning("[Locust] Disabled optional BloodFX splatter bridge: "
                    + exc.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>Returns true only when BloodFX reports a valid gibbed slot.</summary>
        internal static bool IsBodyGibbed(int playerSlot)
        {
            // Negative slots are answered locally and never reach BloodFX.
            if (playerSlot < 0) return false;
            try
            {
                EnsureResolved();
                var query = _isBodyGibbed;
                // False covers both an unbound query and a body that is not gibbed, and callers
                // cannot tell these apart.
                return query != null && query(playerSlot);
            }
            catch (Exception exc)
            {
                // Only the query is dropped; the corpse-gib request and its availability getter
                // stay bound.
                _isBodyGibbed = null;
                Plugin.Log?.LogWarning("[Locust] Disabled optional BloodFX IsBodyGibbed bridge: "
                    + exc.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>Submits one corpse impact gib request to BloodFX.</summary>
        internal static bool RequestCorpseImpactGib(
            int playerSlot,
            string sourceKey,
            Vector3 impactPoint,
            Vector3 impactNormal,
            Vector3 impactVelocity)
        {
            // The same finite and normal-length rules as the splatter path apply, plus a non-empty
            // source key such as ThrowImpactSourceKey.
            if (playerSlot < 0 || string.IsNullOrEmpty(sourceKey)
                || !IsFinite(impactPoint) || !IsFinite(impactNormal) || !IsFinite(impactVelocity)
                || impactNormal.sqrMagnitude <= 1e-4f)
            {
                return false;
            }

            try
            {
                EnsureResolved();
                var request = _requestCorpseImpactGib;
                if (request == null) return false;
                var available = _gibApiAvailable;
                if (available != null && !available()) return false;
                return request(playerSlot, sourceKey, impactPoint, impactNormal, impactVelocity);
            }
            catch (Exception exc)
            {
                _requestCorpseImpactGib = null;
                _gibApiAvailable = null;
                Plugin.Log?.LogWarning(
                    "[Locust] Disabled optional BloodFX corpse-gib bridge: "
                    + exc.GetBaseException().Message);
                return false;
            }
        }

        private static void EnsureResolved()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                // When the plugin is not loaded, every delegate stays null and each public method
                // returns false from then on.
                if (!ObnoTec.Shared.LoadedPlugins.TryGetAssembly(PluginGuid, out var assembly)) return;
                BindCreatureBlood(assembly);
                BindGibApi(assembly);
                // Logs only if at least one target was bound, so an assembly without the expected
                // types stays silent.
                if (_playImpactSplatter != null || _requestCorpseImpactGib != null || _isBodyGibbed != null)
                {
                    Plugin.Log?.LogInfo($"[Locust] Optional BloodFX bridge bound (splatter={_playImpactSplatter != null}, corpseGib={_requestCorpseImpactGib != null}, isBodyGibbed={_isBodyGibbed != null}).");
                }
            }
            catch (Exception exc)
            {
                // A throw partway through, for example in BindGibApi after the splatter delegate
                // was bound, discards everything bound so far.
                _creatureBloodAvailable = null;
                _playImpactSplatter = null;
                _gibApiAvailable = null;
                _isBodyGibbed = null;
                _requestCorpseImpactGib = null;
                Plugin.Log?.LogWarning("[Locust] Optional BloodFX bridge resolution failed: "
                    + exc.GetBaseException().Message);
            }
        }

        private static void BindCreatureBlood(Assembly assembly)
        {
            // A missing type gives null rather than an exception, and GetMethod matches exact
            // parameter types, so any signature change leaves the delegate null.
            var type = assembly.GetType(CreatureBloodTypeName, throwOnError: false);
            if (type == null) return;
            _creatureBloodAvailable = BindStaticBoolProperty(type, "IsAvailable");
            var impact = type.GetMethod(
                "PlayImpactSplatter",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(int), typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(float) },
                null);
            // Checking the return type first means CreateDelegate is never asked to bind a
            // matching-parameter method whose result is not bool.
            if (impact != null && impact.ReturnType == typeof(bool))
            {
                _playImpactSplatter = (Func<int, Vector3, Vector3, Vector3, float, bool>)Delegate.CreateDelegate(
                    typeof(Func<int, Vector3, Vector3, Vector3, float, bool>),
                    impact);
            }
        }

        private static void BindGibApi(Assembly assembly)
        {
            var type = assembly.GetType(GibApiTypeName, throwOnError: false);
            if (type == null) return;
            _gibApiAvailable = BindStaticBoolProperty(type, "IsAvailable");
            var queryMethod = type.GetMethod(
                "IsBodyGibbed",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(int) },
                null);
            if (queryMethod != null && queryMethod.ReturnType == typeof(bool))
            {
                _isBodyGibbed = (Func<int, bool>)Delegate.CreateDelegate(
                    typeof(Func<int, bool>),
                    queryMethod);
            }
            // Bound independently of IsBodyGibbed, so either one can exist without the other.
            var request = type.GetMethod(
                "RequestCorpseImpactGib",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(int), typeof(string), typeof(Vector3), typeof(Vector3), typeof(Vector3) },
                null);
            if (request != null && request.ReturnType == typeof(bool))
            {
                _requestCorpseImpactGib = (Func<int, string, Vector3, Vector3, Vector3, bool>)
                    Delegate.CreateDelegate(
                        typeof(Func<int, string, Vector3, Vector3, Vector3, bool>),
                        request);
            }
        }

        private static Func<bool> BindStaticBoolProperty(Type type, string propertyName)
        {
            var property = type.GetProperty(
                propertyName,
                BindingFlags.Public | BindingFlags.Static);
            // A property that is not bool or has no public getter yields null, which the callers
            // treat as having no availability check.
            var getter = property != null && property.PropertyType == typeof(bool)
                ? property.GetGetMethod()
                : null;
            return getter == null
                ? null
                : (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getter);
        }

        /// <summary>
        /// One NaN or infinite component, as in (1, NaN, 0), is enough to fail the whole vector.
        /// </summary>
        private static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }
    }
}
