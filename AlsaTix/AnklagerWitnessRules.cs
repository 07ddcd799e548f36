/*
 * Holds the tuning values and the pure rules of the witness system: how a guilt score maps to a
 * stage, what counts as serious damage, the cap on guilt, how a witness perceives a scene, which
 * killer reports to accept, and the wording for harm that is no crime. AnklagerWitnessRecord keeps
 * one guilt total split into injury, murder and provocation, and changes it through crimes, hits,
 * decay and forgiveness. AnklagerWitnessHarmlessList checks names against a comma-separated list
 * and parses that list again only when a different string instance is passed in.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Dawn;
using UnityEngine;
using UnityEngine.AI;

namespace AlsaTix
{
    internal readonly struct AnklagerWitnessPoint
    {
        internal readonly float X;
        internal readonly float Y;
        internal readonly float Z;

        internal AnklagerWitnessPoint(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    internal static class AnklagerWitnessRules
    {
        internal const float AggregationSeconds = 0.6f;
        internal const float SeriousShare = 0.4f;
        internal const float SeriousPlayerFloor = 35f;
        internal const float RepeatSeconds = 45f;
        internal const float RepeatMultiplier = 1.25f;
        internal const float RebukeSeconds = 12f;
        internal const float RebukeBonus = 10f;
        internal const float SoftCapThresholds = 2.5f;
        /// <summary>
        /// This floor stops a suspicion threshold of zero or less from making a zero score
        /// Suspicious.
        /// </summary>
        internal const float SuspiciousMinimum = 0.01f;
        internal const float MurderDecayShare = 0.5f;
        internal const float ProvokeCountDecayShare = 0.5f;

        internal const float SelfDefenceSeconds = 20f;
        internal const float InnocenceSnapshotSeconds = 45f;
        internal const float LastAttackerSeconds = 6f;
        internal const float KillerSeconds = 2f;

        internal const float HeardSeconds = 40f;
        /// <summary>
        /// A witness hears a crime only within this share of its full witness distance; see
        /// Perceive.
        /// </summary>
        internal const float HeardDistanceShare = 0.6f;

        internal const float HeardWeight = 0.75f;
        internal const float SensedWeight = 0.6f;
        internal const float GuiltPerHitPoint = 4.1666665f;
        internal const float TickSeconds = 0.25f;

        /// <summary>
        /// These distances go through AnklagerUnits.Metres rather than being used as raw numbers.
        /// </summary>
        internal static readonly float HeardConfirmMetres = AnklagerUnits.Metres(900f);
        internal static readonly float SceneReachMetres = AnklagerUnits.Metres(1500f);

        /// <summary>
        /// The highest stage is checked first, so overlapping thresholds resolve upward. With
        /// thresholds of 10, 30, 60 and 100, a score of 45 is Angry; with a suspicion threshold of
        /// 0, a score of 0 is still Peaceful because of the 0.01 floor.
        /// </summary>
        internal static AnklagerStage StageFor(float score, in AnklagerWitnessSettings settings)
        {
            if (score >= settings.ThresholdJudgement) return AnklagerStage.FinalJudgement;
            if (score >= settings.ThresholdFurious) return AnklagerStage.Furious;
            if (score >= settings.ThresholdAngry) return AnklagerStage.Angry;
            return score >= Math.Max(settings.ThresholdSuspicious, SuspiciousMinimum)
                ? AnklagerStage.Suspicious
                : AnklagerStage.Peaceful;
        }

        /// <summary>
        /// For players the value never drops below 35: full health 100 gives max(35, 40) = 40, and
        /// 50 gives 35. A non-player with 50 health gives 20.
        /// </summary>
        internal static float SeriousDamage(bool victimIsPlayer, float fullHealth)
        {
            float share = SeriousShare * fullHealth;
            return victimIsPlayer ? Math.Max(SeriousPlayerFloor, share) : share;
        }

        /// <summary>
        /// The judgement threshold is raised to at least 1, so the cap is never below 2.5; a
        /// threshold of 100 gives 250.
        /// </summary>
        internal static float SoftCap(in AnklagerWitnessSettings settings)
        {
            return Math.Max(settings.ThresholdJudgement, 1f) * SoftCapThresholds;
        }

        /// <summary>
        /// Sight outranks the supernatural sense, which outranks hearing. With a witness distance
        /// of 50 and no supernatural sense, a scene 30 away is Heard and one 31 away is None.
        /// </summary>
        internal static AnklagerWitnessSense Perceive(
            bool seen, float distanceToScene, in AnklagerWitnessSettings settings)
        {
            if (seen) return AnklagerWitnessSense.Seen;
            if (settings.Supernatural && distanceToScene <= settings.SupernaturalRadius)
                return AnklagerWitnessSense.Sensed;
            return distanceToScene <= settings.WitnessDistance * HeardDistanceShare
                ? AnklagerWitnessSense.Heard
                : AnklagerWitnessSense.None;
        }

        /// <summary>
        /// Only a player killer is accepted, and only when the report comes from that killer or
        /// from the machine running the victim.
        /// </summary>
        internal static bool AcceptsKiller(AnklagerActor killer, bool senderIsKiller, bool senderOwnsVictim)
        {
            return killer.IsPlayer && (senderIsKiller || senderOwnsVictim);
        }

        /// <summary>
        /// The result reads, for example, "Death of X by Y is no crime: self-harm." Both actors are
        /// written with their ToString.
        /// </summary>
        internal static string NoCrimeLine(AnklagerActor attacker, AnklagerActor victim, bool killed,
            AnklagerHarmVerdict verdict)
        {
            return (killed ? "Death" : "Injury") + " of " + victim + " by " + attacker +
                " is no crime: " + Reason(verdict) + ".";
        }

        internal static string Reason(AnklagerHarmVerdict verdict)
        {
            switch (verdict)
            {
                case AnklagerHarmVerdict.SenderNotOwner: return "the sending machine does not run the victim";
                case AnklagerHarmVerdict.NoWatcher: return "no Anklager is registered";
                case AnklagerHarmVerdict.UnknownVictim: return "unknown victim";
                case AnklagerHarmVerdict.VictimGone: return "the victim is no longer present";
                case AnklagerHarmVerdict.NoAttacker: return "no attacker";
                case AnklagerHarmVerdict.SelfHarm: return "self-harm";
                case AnklagerHarmVerdict.Judged: return "a death by the Anklager's blast";
                case AnklagerHarmVerdict.NotProtected: return "the victim is not innocent: neither protected crew nor a harmless creature";
                case AnklagerHarmVerdict.SelfDefence:
                    return "the victim is not innocent: it attacked the attacker within " +
                        SelfDefenceSeconds + " s";
                case AnklagerHarmVerdict.StoppedAttacker:
                    return "the victim is not innocent: a harmless creature that attacked a crew member within " +
                        SelfDefenceSeconds + " s";
                case AnklagerHarmVerdict.VictimGuilty: return "the victim is not innocent: Angry or higher at the attacker's first hit";
                case AnklagerHarmVerdict.NotJudged: return "the attacker is a monster the Anklager does not judge";
                case AnklagerHarmVerdict.AttackerDead: return "the attacker is dead and forgiven";
                // A verdict with no wording falls back to its enum name.
                default: return verdict.ToString();
            }
        }
    }

    internal sealed class AnklagerWitnessRecord
    {
        internal float Injury;
        internal float Murder;
        internal float Provocation;
        internal float ProvokeCount;
        internal double MurderAt = double.NegativeInfinity;
        internal double LastCrime = double.NegativeInfinity;
        internal int Murders;
        internal int Injuries;

        /// <summary>
        /// The Murders and Injuries counts are not part of the score.
        /// </summary>
        internal float Score
        {
            get { return Injury + Murder + Provocation; }
        }

        /// <summary>
        /// Negative points count as zero, but the crime is still counted and timestamped before the
        /// cap is applied.
        /// </summary>
        internal void AddCrime(AnklagerCrimeKind kind, float points, double now, float softCap)
        {
            points = Math.Max(points, 0f);
            if (kind == AnklagerCrimeKind.Murder)
            {
                Murder += points;
                MurderAt = now;
                Murders++;
            }
            else
            {
                Injury += points;
                Injuries++;
            }
            LastCrime = now;
            Cap(softCap);
        }

        internal void AddProvocation(float hitPoints, float softCap)
        {
            hitPoints = Math.Max(hitPoints, 0f);
            // Provocation grows by the hit points times GuiltPerHitPoint, while ProvokeCount keeps
            // the raw hit points.
            Provocation += hitPoints * AnklagerWitnessRules.GuiltPerHitPoint;
            ProvokeCount += hitPoints;
            Cap(softCap);
        }

        internal void Decay(float seconds, double now, in AnklagerWitnessSettings settings)
        {
            // The per-minute rate becomes an amount for this step: with a rate of 12 and a 0.25 s
            // step, Injury and Provocation each lose 0.05.
            float linear = (settings.DecayPerMinute / 60f) * seconds;
            Injury = Math.Max(0f, Injury - linear);
            Provocation = Math.Max(0f, Provocation - linear);
            // ProvokeCount is measured in hit points, so the amount is converted back by dividing
            // by GuiltPerHitPoint and then halved.
            ProvokeCount = Math.Max(
                0f,
                ProvokeCount - linear * AnklagerWitnessRules.ProvokeCountDecayShare /
                    AnklagerWitnessRules.GuiltPerHitPoint);

            // Murder guilt stays fixed until MurderMemorySeconds have passed since the last
            // murder, then fades at half the linear rate. A record with no murder starts at
            // negative infinity, so it is always eligible.
            if (now - MurderAt > settings.MurderMemorySeconds)
            {
                Murder = Math.Max(
                    0f,
                    Murder - linear * AnklagerWitnessRules.MurderDecayShare);
            }
        }

        /// <summary>
        /// Keep is clamped to the range 0 to 1, so 0.5 halves the murder guilt and leaves its
        /// timestamps. A keep of 0 or less also clears both timestamps, so the record reads as if
        /// no crime happened.
        /// </summary>
        internal void Forgive(float keep)
        {
            Injury = 0f;
            Provocation = 0f;
            ProvokeCount = 0f;
            Murder *= Math.Max(0f, Math.Min(keep, 1f));
            if (keep <= 0f)
            {
                MurderAt = double.NegativeInfinity;
                LastCrime = double.NegativeInfinity;
            }
        }

        /// <summary>
        /// Only Injury is trimmed. With a cap of 250, Injury 100 and Murder 180, the excess of 30
        /// leaves Injury at 70; if Murder alone is 300, Injury falls to 0 and the score stays 300.
        /// </summary>
        private void Cap(float softCap)
        {
            float over = Score - softCap;
            if (over <= 0f) return;
            Injury = Math.Max(0f, Injury - over);
        }
    }

    internal sealed class AnklagerWitnessHarmlessList
    {
        private string _source;
        private string[] _names = Array.Empty<string>();

        internal bool Contains(string list, string enemyName)
        {
            // The cache is keyed on the string instance, not its text: a new string with the same
            // content is parsed again. A null list on the first call matches the null source and
            // keeps the empty array.
            if (!ReferenceEquals(list, _source))
            {
                _source = list;
                _names = Parse(list);
            }
            if (string.IsNullOrWhiteSpace(enemyName)) return false;
            string name = enemyName.Trim();
            for (int i = 0; i < _names.Length; i++)
            {
                // Names match after trimming, using an ordinal comparison that ignores case.
                if (string.Equals(_names[i], name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        internal static string[] Parse(string list)
        {
            if (string.IsNullOrWhiteSpace(list)) return Array.Empty<string>();
            // The split array is reused: non-empty trimmed names are packed to the front, then the
            // array is cut to that count, so " A, ,b," becomes ["A", "b"].
            string[] raw = list.Split(',');
            int total = 0;
            for (int i = 0; i < raw.Length; i++)
            {
                string name = raw[i].Trim();
                if (name.Length > 0) raw[total++] = name;
            }
            Array.Resize(ref raw, total);
            return raw;
        }
    }
}
