/*
 * Wires the Anklager's systems behind static seams and drives its favor and witnessing logic. Each
 * seam starts at a default instance and is swapped for the real one during Install, which runs
 * each install step in its own guard so one failure leaves that seam at its default. The favor
 * service subscribes to the witness's events, and a per-frame host tick drives conduct rewards,
 * heal offers and reminders. The file also holds the networked snapshot of an Anklager's visible
 * state, which is clamped when read, the pooled beam visuals for blessings, and the behaviour that
 * turns to, stares at and walks toward an offender. Install order matters, because the later steps
 * subscribe to whatever Witness is current when they run.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.UI;
using ObnoTec.Shared;
using Random = UnityEngine.Random;

namespace AlsaTix
{
    /// <summary>
    /// Static holder for the shared services. Install fills it and ResetRound clears per-round
    /// state, and both isolate each step so one exception cannot skip the others.
    /// </summary>
    internal static class AnklagerSeams
    {
        /// <summary>
        /// Stays null until InstallWitness succeeds, which is why ResetWitness reaches it through a
        /// null-conditional call.
        /// </summary>
        internal static AnklagerWitnessService WitnessService { get; private set; }

        /// <summary>
        /// Each seam is non-null from the start and is replaced only when its install step yields a
        /// non-null value, so callers never need a null check.
        /// </summary>
        internal static IAnklagerLedger Ledger { get; private set; } = new AnklagerNoLedger();
        internal static IAnklagerWitness Witness { get; private set; } = new AnklagerNoWitness();
        internal static IAnklagerWatcher Watcher { get; private set; } = new AnklagerNoWatcher();
        internal static IAnklagerJudgement Judgement { get; private set; } = new AnklagerNoJudgement();
        internal static IAnklagerLocalEffects LocalEffects { get; private set; } = new AnklagerNoLocalEffects();
        internal static IAnklagerFavor Favor { get; private set; } = new AnklagerNoFavor();

        /// <summary>
        /// Built eagerly and readonly, so it exists even if InstallFavor fails. Favor points at it
        /// only after a successful install.
        /// </summary>
        internal static readonly AnklagerFavorService FavorService = new AnklagerFavorService();

        /// <summary>
        /// One object fills both the ledger and witness roles, so what the witness records is what
        /// the ledger reads. If the constructor throws, neither ref is assigned and both seams keep
        /// their defaults.
        /// </summary>
        static void InstallWitness(ref IAnklagerLedger ledger, ref IAnklagerWitness witness)
        {
            WitnessService = new AnklagerWitnessService();
            ledger = WitnessService;
            witness = WitnessService;
        }

        static void InstallWatcher(ref IAnklagerWatcher watcher)
        {
            watcher = new AnklagerWatcherService();
        }

        static void InstallJudgement(ref IAnklagerJudgement judgement)
        {
            judgement = new AnklagerJudgementService();
            // Subscribes through the Witness property, which Install has already set from
            // InstallWitness. If that step failed, the handler attaches to the default witness
            // instead.
            Witness.CrimePerceived += AnklagerAI.JudgementOnCrimePerceived;
        }

        static void InstallPresentation(ref IAnklagerLocalEffects localEffects)
        {
            localEffects = AnklagerLocalEffects.Instance;
        }

        static void InstallFavor(ref IAnklagerFavor favor)
        {
            // Listens to the current Witness, so this step must run after InstallWitness. If
            // Listen throws, favor stays null and Favor keeps its default, although any handler
            // attached before the throw remains.
            FavorService.Listen(Witness);
            favor = FavorService;
        }

        static void ResetWitness()
        {
            // Does nothing when the witness service was never installed.
            WitnessService?.ResetRound();
        }

        static void ResetJudgement()
        {
            // A round can end while someone's vision is still denied by the chair or
            // the jail, and the next round starts without those Anklagers to return
            // it. Holds are on the player, so the round owns clearing them.
            AnklagerJudgementPlayerHold.ReleaseAll();

            // Strikes are cleared after the holds are released, so the release runs while the
            // round's judgement data still exists.
            AnklagerJudgementService.Strikes.Clear();
        }

        static void ResetPresentation()
        {
            // Resets the shared local-effects instance and every effects runner, whether or not
            // InstallPresentation published it as the seam.
            AnklagerLocalEffects.Instance.HostReset();
            AnklagerEffectsRunner.ResetAll();
        }

        static void ResetFavor()
        {
            // A round has its own people, doings, and conduct.
            FavorService.Reset();
        }

        /// <summary>
        /// Builds each seam into a local, reports any exception through Fault, and publishes the
        /// result only when it is non-null. The order is fixed: the judgement and favor steps read
        /// Witness, so the witness step must come first.
        /// </summary>
        internal static void Install()
        {
            // The locals start null so that "this step produced nothing" can be told apart from a
            // successful install.
            IAnklagerLedger ledger = null;
            IAnklagerWitness witness = null;
            try
            {
                InstallWitness(ref ledger, ref witness);
            }
            catch (Exception error)
            {
                AnklagerAI.Fault(nameof(InstallWitness), error);
            }

            if (ledger != null)
            {
                Ledger = ledger;
            }

            if (witness != null)
            {
                Witness = witness;
            }

            IAnklagerWatcher watcher = null;
            try
            {
                InstallWatcher(ref watcher);
            }
            catch (Exception error)
            {
                AnklagerAI.Fault(nameof(InstallWatcher), error);
            }

            if (watcher != null)
            {
                Watcher = watcher;
            }

            IAnklagerJudgement judgement = null;
            try
            {
                InstallJudgement(ref judgement);
            }
            catch (Exception error)
            {
                AnklagerAI.Fault(nameof(InstallJudgement), error);
            }

            if (judgement != null)
            {
                Judgement = judgement;
            }

            IAnklagerLocalEffects localEffects = null;
            try
            {
                InstallPresentation(ref localEffects);
            }
            catch (Exception error)
            {
                AnklagerAI.Fault(nameof(InstallPresentation), error);
            }

            if (localEffects != null)
            {
                LocalEffects = localEffects;
            }

            IAnklagerFavor favor = null;
            try
            {
                InstallFavor(ref favor);
            }
            catch (Exception error)
            {
                AnklagerAI.Fault(nameof(InstallFavor), error);
            }

            if (favor != null)
            {
                Favor = favor;
            }
        }

        /// <summary>
        /// Clears per-round state in the order witness, judgement, presentation, favor. Each step
        /// has its own guard, so a fault in one still lets the later ones run.
        /// </summary>
        internal static void ResetRound()
        {
            try
            {
                ResetWitness();
            }
            catch (Exception error)
            {
                AnklagerAI.Fault(nameof(ResetWitness), error);
            }

            try
            {
                ResetJudgement();
            }
            catch (Exception error)
            {
                AnklagerAI.Fault(nameof(ResetJudgement), error);
            }

            try
            {
                ResetPresentation();
            }
            catch (Exception error)
            {
                AnklagerAI.Fault(nameof(ResetPresentation), error);
            }

            try
            {
                ResetFavor();
            }
            catch (Exception error)
            {
                AnklagerAI.Fault(nameof(ResetFavor), error);
            }
        }
    }




    /// <summary>
    /// Everything clients need to draw one Anklager, sent as a single value. Equality and the hash
    /// cover every field, so a change to any field counts as a different snapshot.
    /// </summary>
    public struct AnklagerSnapshot : INetworkSerializable, IEquatable<AnklagerSnapshot>
    {
        internal AnklagerState State;
        internal AnklagerStage Stage;
        internal AnklagerEyeMode EyeMode;
        internal AnklagerClip Clip;
        internal float ClipSpeed;
        internal float Glow;
        internal float Fade;
        /// <summary>
        /// Actors travel on the wire as a kind byte and an id and are rebuilt through FromWire when
        /// read.
        /// </summary>
        internal AnklagerActor Accused;
        internal AnklagerActor LookAt;

        /// <summary>
        /// Start of the charge in server time, kept as a double. ChargeLength is its duration in
        /// seconds and is clamped to 0..MaxChargeSeconds when read.
        /// </summary>
        internal double ChargeStart;
        internal float ChargeLength;

        // Widely above anything the clips need, so only garbage is clamped.
        internal const float MaxClipSpeed = 10f;
        internal const float MaxChargeSeconds = 60f;

        /// <summary>
        /// A default struct would have ClipSpeed 0 and Fade 0. This sets both to 1 and leaves every
        /// other field at its default.
        /// </summary>
        internal static AnklagerSnapshot Initial => new AnklagerSnapshot { ClipSpeed = 1f, Fade = 1f };

        /// <summary>
        /// Returns the charge's completed fraction, clamped to 0..1. For example, with ChargeStart
        /// 10 and ChargeLength 4, server time 12 gives 0.5, time 16 gives 1 and time 9 gives 0. A
        /// zero length returns 0 before any division happens.
        /// </summary>
        internal float ChargeProgress(double serverTime)
        {
            if (ChargeLength <= 0f)
            {
                return 0f;
            }

            double elapsed = (serverTime - ChargeStart) / ChargeLength;
            if (elapsed <= 0d)
            {
                return 0f;
            }

            return elapsed >= 1d ? 1f : (float)elapsed;
        }

        /// <summary>
        /// Written as !(value &gt;= min) so that NaN, which fails every comparison, falls to min.
        /// For example, Sane(NaN, 0, 1) is 0, Sane(2, 0, 1) is 1 and Sane(+inf, 0, 10) is 10.
        /// </summary>
        internal static float Sane(float value, float min, float max)
        {
            if (!(value >= min))
            {
                return min;
            }

            return value <= max ? value : max;
        }

        /// <summary>
        /// Enums and actors are copied into byte and ulong locals so that one sequence of
        /// SerializeValue calls both writes and reads them. The call order is the wire format, so
        /// reader and writer must match field for field.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            byte state = (byte)State;
            byte stage = (byte)Stage;
            byte eye = (byte)EyeMode;
            byte clip = (byte)Clip;
            byte accusedKind = (byte)Accused.Kind;
            ulong accusedId = Accused.Id;
            byte lookKind = (byte)LookAt.Kind;
            ulong lookId = LookAt.Id;

            serializer.SerializeValue(ref state);
            serializer.SerializeValue(ref stage);
            serializer.SerializeValue(ref eye);
            serializer.SerializeValue(ref clip);
            serializer.SerializeValue(ref ClipSpeed);
            serializer.SerializeValue(ref Glow);
            serializer.SerializeValue(ref Fade);
            serializer.SerializeValue(ref accusedKind);
            serializer.SerializeValue(ref accusedId);
            serializer.SerializeValue(ref lookKind);
            serializer.SerializeValue(ref lookId);
            serializer.SerializeValue(ref ChargeStart);
            serializer.SerializeValue(ref ChargeLength);

            // The writer stops here because its fields already hold the values it sent. Only the
            // reader rebuilds and clamps them.
            if (!serializer.IsReader)
            {
                return;
            }

            // Unclamped values would put garbage into transform scale and a
            // shader property. Enums beyond any we know fall back to their first
            // value.
            ClipSpeed = Sane(ClipSpeed, 0f, MaxClipSpeed);
            Glow = Sane(Glow, 0f, 1f);
            Fade = Sane(Fade, 0f, 1f);
            ChargeLength = Sane(ChargeLength, 0f, MaxChargeSeconds);

            // State and Clip are bounded by their counts, while Stage and EyeMode accept bytes 0
            // through 4. For example, a stage byte of 7 becomes stage 0.
            State = (AnklagerState)(state < AnklagerStates.Count ? state : 0);
            Stage = (AnklagerStage)(stage <= 4 ? stage : 0);
            EyeMode = (AnklagerEyeMode)(eye <= 4 ? eye : 0);
            Clip = (AnklagerClip)(clip < AnklagerAssetNames.ClipCount ? clip : 0);
            Accused = AnklagerActor.FromWire(accusedKind, accusedId);
            LookAt = AnklagerActor.FromWire(lookKind, lookId);
        }

        /// <summary>
        /// The floats are compared with Equals, so two NaN values count as equal and an unchanged
        /// NaN field does not make snapshots differ.
        /// </summary>
        public bool Equals(AnklagerSnapshot other) =>
            State == other.State && Stage == other.Stage && EyeMode == other.EyeMode &&
            Clip == other.Clip && ClipSpeed.Equals(other.ClipSpeed) &&
            Glow.Equals(other.Glow) && Fade.Equals(other.Fade) &&
            Accused == other.Accused && LookAt == other.LookAt &&
            ChargeStart.Equals(other.ChargeStart) && ChargeLength.Equals(other.ChargeLength);

        public override bool Equals(object obj) => obj is AnklagerSnapshot other && Equals(other);

        /// <summary>
        /// Packs the four enum bytes into one int, one byte each, then folds in each remaining
        /// field by multiplying by 397 and XOR-ing.
        /// </summary>
        public override int GetHashCode() =>
            ((((((((byte)State | (byte)Stage << 8 | (byte)EyeMode << 16 | (byte)Clip << 24) * 397 ^
                ClipSpeed.GetHashCode()) * 397 ^ Glow.GetHashCode()) * 397 ^ Fade.GetHashCode()) * 397 ^
                Accused.GetHashCode()) * 397 ^ LookAt.GetHashCode()) * 397 ^ ChargeStart.GetHashCode()) * 397 ^
                ChargeLength.GetHashCode();
    }

    /// <summary>
    /// Hands the Anklager's spawn table and display name to the shared weighting base, together
    /// with the caller's multiplier, moon-override and warning callbacks.
    /// </summary>
    sealed class AnklagerSpawnWeights : ContextualSpawnWeights
    {
        internal AnklagerSpawnWeights(
            Func<float> multiplier,
            Func<string> moonOverrides,
            Action<string> logWarning)
            : base(SpawnWeightTable.Anklager, "Anklager", multiplier, moonOverrides, logWarning)
        {
        }
    }

    /// <summary>
    /// Draws favor blessings as pooled pairs of line renderers under one parent. Show claims or
    /// creates an entry, Draw updates every active entry each frame and frees finished ones, and
    /// Destroy removes the whole pool.
    /// </summary>
    sealed class AnklagerFavorBeams
    {
        /// <summary>
        /// Shared by every instance. The loaded flag is set before the load, so a null result is
        /// not retried and Show then does nothing.
        /// </summary>
        static Material _material;
        static bool _materialLoaded;
        readonly Transform _parent;
        readonly List<Bless> _blesses = new List<Bless>();
        readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();

        /// <summary>
        /// The shader property ID is looked up once and reused by every Tint call.
        /// </summary>
        static readonly int UnlitColour = Shader.PropertyToID("_UnlitColor");

        internal AnklagerFavorBeams(Transform parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Reuses the first inactive entry, or creates a new one when all are busy, then restarts
        /// its timer at now. If there is no material, nothing is created.
        /// </summary>
        internal void Show(AnklagerActor player, float now)
        {
            Material material = GlowMaterial();
            if (material == null)
            {
                return;
            }

            Bless bless = null;
            // The loop stops at the first inactive entry, so the pool grows only when every entry
            // is in use.
            for (int i = 0; i < _blesses.Count && bless == null; i++)
            {
                if (!_blesses[i].Active)
                {
                    bless = _blesses[i];
                }
            }

            if (bless == null)
            {
                bless = new Bless(_parent, material);
                _blesses.Add(bless);
            }

            bless.Player = player;
            bless.Start = now;
            bless.Active = true;
        }
        /// <summary>
        /// For each active entry, progress is derived from the time since Show. A finished entry, a
        /// missing head or an unresolvable recipient hides the entry and frees it for reuse. The
        /// beam runs from head to recipient, and the glow is a short view-aligned segment centred
        /// on the recipient.
        /// </summary>
        internal void Draw(Transform head, float now)
        {
            StartOfRound round = StartOfRound.Instance;
            Camera camera = round != null ? round.activeCamera : null;

            for (int i = 0; i < _blesses.Count; i++)
            {
                Bless bless = _blesses[i];
                if (!bless.Active)
                {
                    continue;
                }

                // now must come from the same clock as the value passed to Show, or the elapsed
                // time is meaningless.
                float progress = AnklagerFavorBless.Progress(now - bless.Start);
                if (progress >= 1f || head == null ||
                    !AnklagerActors.TryGetPoints(
                        bless.Player, out _, out Vector3 recipient, out _))
                {
                    bless.Hide();
                    continue;
                }

                float alpha = AnklagerFavorBless.Alpha(progress);
                bless.Beam.SetPosition(0, head.position);
                bless.Beam.SetPosition(1, recipient);
                bless.Beam.widthMultiplier = AnklagerFavorBless.BeamWidth(progress);
                Tint(bless.Beam, new Color(AnklagerFavorBless.BeamRed, AnklagerFavorBless.BeamGreen, AnklagerFavorBless.BeamBlue), alpha);
                bless.Beam.enabled = true;

                // The beam has already been drawn at this point, so only the glow is skipped.
                if (camera == null)
                {
                    // Without a camera there is no screen plane to face the glow to.
                    bless.Glow.enabled = false;
                    continue;
                }

                float size = AnklagerFavorBless.SpriteSize(progress);
                // The glow spans one size along the camera's up axis and has that same width,
                // which makes a square facing the camera. For example, size 0.4 puts the ends 0.2
                // above and below the recipient.
                Vector3 across = 0.5f * size * camera.transform.up;
                bless.Glow.SetPosition(0, recipient - across);
                bless.Glow.SetPosition(1, recipient + across);
                bless.Glow.widthMultiplier = size;
                Tint(bless.Glow, new Color(AnklagerFavorBless.SpriteRed, AnklagerFavorBless.SpriteGreen, AnklagerFavorBless.SpriteBlue), alpha);
                bless.Glow.enabled = true;
            }
        }

        void Tint(LineRenderer line, Color colour, float alpha)
        {
            // The colour rides with its alpha, so fading the beam has to
            // scale the colour and not only the blend.
            line.GetPropertyBlock(_properties);
            // For example, colour (1, 0.8, 0.2) at alpha 0.5 becomes (0.5, 0.4, 0.1, 0.5).
            _properties.SetColor(
                UnlitColour, new Color(colour.r * alpha, colour.g * alpha, colour.b * alpha, alpha));
            line.SetPropertyBlock(_properties);
        }

        /// <summary>
        /// Destroying each root also destroys its beam and glow children. The pool is then emptied,
        /// so a later Show builds fresh entries. Unity's null check skips roots that are already
        /// destroyed.
        /// </summary>
        internal void Destroy()
        {
            for (int i = 0; i < _blesses.Count; i++)
            {
                if (_blesses[i].Root != null)
                {
                    UnityEngine.Object.Destroy(_blesses[i].Root);
                }
            }

            _blesses.Clear();
        }

        static Material GlowMaterial()
        {
            if (!_materialLoaded)
            {
                _materialLoaded = true;
                _material = AnklagerAssets.Material("AnklagerGlow");
            }

            return _material;
        }

        /// <summary>
        /// One pooled blessing. Active marks it as in use, and Show overwrites Player and Start
        /// each time the entry is reused.
        /// </summary>
        sealed class Bless
        {
            internal readonly GameObject Root;
            internal readonly LineRenderer Beam;
            internal readonly LineRenderer Glow;
            internal AnklagerActor Player;
            internal float Start;
            internal bool Active;

            internal Bless(Transform parent, Material material)
            {
                Root = new GameObject("FavorBless");
                Root.transform.SetParent(parent, false);
                Beam = CreateLine(Root.transform, "Beam", material);
                Glow = CreateLine(Root.transform, "Glow", material);
            }

            internal void Hide()
            {
                Active = false;
                Beam.enabled = false;
                Glow.enabled = false;
            }

            /// <summary>
            /// Builds a two-point world-space line that starts disabled and casts no shadows. It
            /// uses sharedMaterial, so per-line colour comes from property blocks rather than
            /// material copies.
            /// </summary>
            static LineRenderer CreateLine(Transform parent, string name, Material material)
            {
                GameObject lineObject = new GameObject(name);
                lineObject.transform.SetParent(parent, false);
                LineRenderer line = lineObject.AddComponent<LineRenderer>();
                line.enabled = false;
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.alignment = LineAlignment.View;
                line.textureMode = LineTextureMode.Stretch;
                line.numCapVertices = 0;
                line.startWidth = 1f;
                line.endWidth = 1f;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.sharedMaterial = material;
                return line;
            }
        }
    }

    /// <summary>
    /// Host-side favor logic. Witness events add harm and crime to the deed record and the ledger,
    /// HostTick runs the periodic conduct, heal and reminder work, and every tier change is
    /// announced in chat. Settings are reread from config before each public query and each piece
    /// of due work.
    /// </summary>
    sealed class AnklagerFavorService : IAnklagerFavor
    {
        readonly AnklagerFavorLedger _ledger = new AnklagerFavorLedger();
        readonly AnklagerFavorDeeds _deeds = new AnklagerFavorDeeds(new SpawnedEnemies());
        /// <summary>
        /// Heal rolls use System.Random, separate from UnityEngine.Random.
        /// </summary>
        readonly System.Random _random = new System.Random();
        /// <summary>
        /// These lists are reused between calls so the ticks do not allocate new ones.
        /// </summary>
        readonly List<AnklagerActor> _liked = new List<AnklagerActor>();
        readonly List<string> _names = new List<string>();
        readonly List<AnklagerFavorChange> _changes = new List<AnklagerFavorChange>();
        /// <summary>
        /// Players whose health the host can no longer see. Injured treats them as hurt until a
        /// heal answer arrives.
        /// </summary>
        readonly HashSet<AnklagerActor> _healthUnknown = new HashSet<AnklagerActor>();
        /// <summary>
        /// Holds the frame of the last tick, so HostTick does work at most once per frame however
        /// often it is called. It starts at -1 so the first call always runs.
        /// </summary>
        int _tickedFrame = -1;

        /// <summary>
        /// Settings are refreshed first, so a config change applies to the very next query.
        /// </summary>
        public AnklagerFavorTier Tier(AnklagerActor actor)
        {
            ReadSettings();
            return _ledger.Tier(actor);
        }

        public float ProtectMultiplier(AnklagerActor victim)
        {
            ReadSettings();
            return _ledger.ProtectMultiplier(victim);
        }

        internal void Listen(IAnklagerWitness witness)
        {
            witness.Harmed += OnHarmed;
            witness.CrimeCommitted += OnCrime;
        }

        /// <summary>
        /// The three ledger ticks and the deed pruning run before the enabled check, so their
        /// timers keep moving while favor is off. Settings are read, and the actual work done, only
        /// when something is due and favor is enabled.
        /// </summary>
        internal void HostTick()
        {
            if (_tickedFrame == Time.frameCount)
            {
                return;
            }

            _tickedFrame = Time.frameCount;
            double now = Now();

            bool conduct = _ledger.ConductTick(now);
            bool heals = _ledger.HealTick(now);
            bool wants = _ledger.RemindTick(now);

            if (conduct)
            {
                // Deed memory forgets on its own clock, whether or not a reward
                // is owed, or one long fight would keep an old deed credible.
                _deeds.Prune(now);
            }

            // && binds tighter than ||, so this reads as (nothing due) or (favor disabled).
            if (!conduct && !heals && !wants || !Plugin.ModConfig.FavorEnabled.Value)
            {
                return;
            }

            ReadSettings();
            if (conduct)
            {
                RewardConduct(now);
            }

            if (heals)
            {
                OfferHeals(now);
            }

            if (wants)
            {
                Remind();
            }
        }

        // A player one of our Anklagers healed in person reports how healthy they
        // ended up, which is how the host learns the number. The offer is settled
        // here and nowhere else, so a late answer to one cancelled before the
        // player reached it cannot restart a different one.
        internal void HostHealed(
            AnklagerAI healer, PlayerControllerB player, int request, int health, int healed)
        {
            AnklagerActor patient = AnklagerActors.From(player);
            // The request id must match the offer the ledger still has open for this patient.
            // Otherwise the answer is dropped.
            if (!_ledger.TakeHealAnswer(patient, request))
            {
                // Not a player's answer or not this one: nothing to settle, and the
                // player's own health is not presented either.
                return;
            }

            // The answer carries the real health value, so the patient stops counting as injured
            // by default.
            _healthUnknown.Remove(patient);

            // The offer is settled above, but nothing is shown to a player who is dead or not
            // controlled.
            if (!player.isPlayerControlled || player.isPlayerDead)
            {
                return;
            }

            if (healed <= 0)
            {
                // Nothing was healed. Refund the cooldown the offer cost, so the
                // next injury still finds the offer ready.
                _ledger.CancelHealCooldown(patient);
                healer.FavorHostShowHealth(player, health, false);
                return;
            }

            healer.FavorHostShowHealth(player, health, true);
            // The chat line goes out only when the ledger allows it at this time.
            if (_ledger.TakeMendsLine(patient, Now()))
            {
                AnklagerChat.Send(AnklagerChatLines.Mends(player.playerUsername));
            }

            if (Plugin.ModConfig.DebugLogs.Value)
            {
                Plugin.Log.LogInfo($"[Anklager] Healed {player.playerUsername} by {healed} to {health}.");
            }
        }

        // The host stops seeing this player's health from here on, so the player
        // counts as injured until an answer says otherwise.
        internal void HostHealthUnknown(PlayerControllerB player)
        {
            // From now on Injured returns true for this player, until HostHealed removes them.
            _healthUnknown.Add(AnklagerActors.From(player));
        }

        // A slot's player is gone and its replacement is someone else. Favor,
        // deeds, conduct, and offers are all keyed by slot and belong to whoever
        // earned them, so none of it may be inherited.
        internal void HostForget(AnklagerActor actor)
        {
            _ledger.Forget(actor);
            _deeds.Forget(actor);
            _healthUnknown.Remove(actor);
        }

        /// <summary>
        /// Clears everything kept per round. Settings are not stored anywhere else and are reread
        /// on next use. Setting the frame back to -1 lets a tick run even in the same frame as the
        /// reset.
        /// </summary>
        internal void Reset()
        {
            _ledger.Clear();
            _deeds.Clear();
            _healthUnknown.Clear();
            _liked.Clear();
            _names.Clear();
            _changes.Clear();
            _tickedFrame = -1;
        }

        /// <summary>
        /// Every harm is noted, whatever the outcome and whoever the attacker, but only kills by
        /// players can earn favor. The kill position travels as a SightAt, so crediting can check
        /// who witnessed it there.
        /// </summary>
        void OnHarmed(AnklagerHarm harm)
        {
            ReadSettings();
            if (!_ledger.Settings.Enabled)
            {
                return;
            }

            double now = Now();
            // Creatures the witness treats as harmless count as offensive victims and never as
            // monsters.
            bool harmless = AnklagerSeams.Witness.IsHarmlessCreature(harm.Victim);
            // Harm need not have killed: a player or a harmless creature still
            // counts against the attacker.
            bool offensive = harm.Victim.IsPlayer | harmless;
            _deeds.NoteHarm(harm.Attacker, harm.Victim, offensive, now);

            if (!harm.Killed || !harm.Attacker.IsPlayer)
            {
                return;
            }

            bool monster = harm.Victim.IsEnemy && !harmless;

            AnklagerFavorService.SightAt where = new AnklagerFavorService.SightAt(harm.Position);
            // SightAt is passed by ref as a generic struct, so the interface call does not box it.
            float earned = _deeds.Credit<SightAt>(
                harm.Attacker, harm.Victim, harm.Innocent, Angered(harm.Victim), monster,
                now, _ledger.Settings.Deed, ref where);

            // Zero or less means the deed earned nothing, so there is no ledger change and no log
            // line.
            if (earned <= 0f)
            {
                return;
            }

            if (Plugin.ModConfig.DebugLogs.Value)
            {
                Plugin.Log.LogInfo(
                    $"[Anklager] Favor {AnklagerActors.Name(harm.Attacker)} +{earned:0.#} for a kill.");
            }

            AnklagerFavorChange change = _ledger.Add(harm.Attacker, earned);
            Announce(in change);
        }

        /// <summary>
        /// The deed note and the ledger's crime record happen even with favor disabled. Only the
        /// announcement and the outrage line depend on it. The outrage timer is stamped only after
        /// both names resolve, so a failed lookup does not use up the cooldown.
        /// </summary>
        void OnCrime(AnklagerCrime crime)
        {
            ReadSettings();
            double now = Now();
            _deeds.NoteCrime(crime.Offender, crime.Victim);

            AnklagerFavorChange change = _ledger.Crime(crime.Offender, crime.Kind, now);
            if (!_ledger.Settings.Enabled)
            {
                return;
            }

            Announce(in change);

            // Outrage is spoken only when it is due and the offender was seen.
            if (!_ledger.OutrageDue(crime.Victim, now) ||
                !AnklagerSeams.Witness.IsWitnessed(crime.Offender, crime.Position))
            {
                return;
            }

            string offender = AnklagerActors.Name(crime.Offender);
            string victim = AnklagerActors.Name(crime.Victim);
            if (offender == null || victim == null)
            {
                return;
            }

            _ledger.NoteOutrage(crime.Victim, now);
            AnklagerChat.Send(AnklagerChatLines.DaresToHarm(offender, victim));
        }

        /// <summary>
        /// Each player slot's index becomes its actor, and its conduct is judged at that player's
        /// current position. Retier runs after every slot is processed and fills _changes with any
        /// further tier moves, and those are announced too.
        /// </summary>
        void RewardConduct(double now)
        {
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            for (int i = 0; players != null && i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player == null)
                {
                    continue;
                }

                AnklagerActor actor = AnklagerActor.Player(i);
                AnklagerFavorService.SightAt sight = new AnklagerFavorService.SightAt(player.transform.position);
                // Only a living player earns anything.
                bool conducting = player.isPlayerControlled && !player.isPlayerDead;
                AnklagerFavorChange change = _ledger.Conduct<SightAt>(
                    actor, conducting, AnklagerSeams.Ledger.GlobalStage(actor), now, ref sight);
                Announce(in change);
            }

            _ledger.Retier(_changes);
            for (int i = 0; i < _changes.Count; i++)
            {
                AnklagerFavorChange change = _changes[i];
                Announce(in change);
            }
        }

        /// <summary>
        /// For each living, injured player whose heal is due, a random roll decides whether to
        /// offer a heal. The nearest suitable Anklager is asked to heal, and the request id from
        /// StartHeal goes with the request and must come back in HostHealed.
        /// </summary>
        void OfferHeals(double now)
        {
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            for (int i = 0; players != null && i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                AnklagerActor actor = AnklagerActor.Player(i);
                if (player == null || !player.isPlayerControlled || player.isPlayerDead ||
                    !_ledger.HealDue(actor, now) || !Injured(player))
                {
                    continue;
                }

                // A failed roll skips StartHeal, so no cooldown starts and the next due tick rolls
                // again.
                if (!AnklagerFavorLedger.RollsHeal(_random.NextDouble()))
                {
                    continue;
                }

                AnklagerFavorService.HealerCandidates candidates =
                    new AnklagerFavorService.HealerCandidates(actor, player.transform.position);
                // Returns an index into AnklagerAI.Live, or a negative number when there is no
                // usable healer. It is used straight away, in the same tick.
                int healer = AnklagerFavorLedger.NearestHealer(ref candidates);
                if (healer < 0)
                {
                    continue;
                }

                int request = _ledger.StartHeal(actor, now);
                AnklagerAI.Live[healer].FavorHostHeal(player, _ledger.Settings.HealAmount, request);
            }
        }

        /// <summary>
        /// The ledger fills _liked. Actors whose names cannot be resolved are left out of the chat
        /// line.
        /// </summary>
        void Remind()
        {
            _ledger.Liked(_liked);
            _names.Clear();
            for (int i = 0; i < _liked.Count; i++)
            {
                string name = AnklagerActors.Name(_liked[i]);
                if (name != null)
                {
                    _names.Add(name);
                }
            }

            AnklagerChat.Send(AnklagerChatLines.WatchesOver(_names));
        }

        /// <summary>
        /// Only an actual tier change is announced. Any change sends a chat line, and only a rise
        /// also plays the bless sound from the spawned Anklager nearest the player. There is no
        /// sound when the player or any Anklager cannot be found.
        /// </summary>
        void Announce(in AnklagerFavorChange change)
        {
            if (change.New == change.Old)
            {
                return;
            }

            AnklagerChat.Send(change.Line(AnklagerActors.Name(change.Actor)));
            if (!change.Rose)
            {
                return;
            }

            PlayerControllerB player = AnklagerActors.Player(change.Actor);
            AnklagerAI source = player != null ? Nearest(player.transform.position) : null;
            if (source != null)
            {
                source.HostPlaySound(AnklagerSound.Bless, AnklagerFavorBless.TierSoundVolume, AnklagerFavorBless.TierSoundPitch);
            }
        }

        // The Anklager denies his favour to whoever is far along in judgement or
        // is the target of one of his own.
        static bool Angered(AnklagerActor victim)
        {
            // The enum is compared as a byte, so any stage value of 2 or more counts. Either the
            // global stage or the known stage is enough.
            if ((byte)AnklagerSeams.Ledger.GlobalStage(victim) >= 2 ||
                (byte)AnklagerSeams.Ledger.KnownStage(victim) >= 2)
            {
                return true;
            }

            IReadOnlyList<AnklagerAI> live = AnklagerAI.Live;
            for (int i = 0; i < live.Count; i++)
            {
                if (live[i] != null && AnklagerSeams.Watcher.Target(live[i]) == victim)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A player counts as injured when below full health, when critically injured, or when
        /// their health is marked unknown.
        /// </summary>
        bool Injured(PlayerControllerB player) =>
            player.health < AnklagerFavorLedger.FullHealth || player.criticallyInjured ||
            _healthUnknown.Contains(AnklagerActors.From(player));

        /// <summary>
        /// Compares squared distances to avoid square roots. On a tie, the first Anklager in Live
        /// wins. Null and unspawned entries are skipped.
        /// </summary>
        static AnklagerAI Nearest(Vector3 position)
        {
            AnklagerAI nearest = null;
            float nearestSqrDistance = float.MaxValue;
            IReadOnlyList<AnklagerAI> live = AnklagerAI.Live;
            for (int i = 0; i < live.Count; i++)
            {
                AnklagerAI candidate = live[i];
                if (candidate == null || !candidate.IsSpawned)
                {
                    continue;
                }

                float sqrDistance = (candidate.transform.position - position).sqrMagnitude;
                if (sqrDistance < nearestSqrDistance)
                {
                    nearestSqrDistance = sqrDistance;
                    nearest = candidate;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Uses server time when a network manager exists and local time otherwise. Every favor
        /// timer and deed timestamp comes from this clock.
        /// </summary>
        static double Now()
        {
            return NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : Time.timeAsDouble;
        }

        /// <summary>
        /// Builds a fresh settings value on each call, so the ledger always works with the current
        /// config.
        /// </summary>
        void ReadSettings()
        {
            AnklagerConfig config = Plugin.ModConfig;
            _ledger.Settings = new AnklagerFavorSettings
            {
                Enabled = config.FavorEnabled.Value,
                Threshold = config.FavorThreshold.Value,
                Deed = config.FavorDeed.Value,
                PassivePerMinute = config.FavorPassivePerMinute.Value,
                HealEnabled = config.HealEnabled.Value,
                HealAmount = config.HealAmount.Value,
                HealCooldownSeconds = config.HealCooldownSeconds.Value,
                ProtectMultiplier = config.FavorProtectMultiplier.Value,
            };
        }

        /// <summary>
        /// Carries the scene position of a deed, so the ledger can ask whether a given actor was
        /// witnessed there.
        /// </summary>
        readonly struct SightAt : IAnklagerFavorSight
        {
            readonly Vector3 _scene;

            internal SightAt(Vector3 scene)
            {
                _scene = scene;
            }

            public bool Perceives(AnklagerActor actor)
            {
                return AnklagerSeams.Witness.IsWitnessed(actor, _scene);
            }
        }

        /// <summary>
        /// An enemy counts as spawned while it can still be resolved to a live enemy object.
        /// </summary>
        sealed class SpawnedEnemies : IAnklagerFavorRoster
        {
            public bool IsSpawned(AnklagerActor enemy)
            {
                return AnklagerActors.Enemy(enemy) != null;
            }
        }

        /// <summary>
        /// Exposes AnklagerAI.Live by index to the healer search. Null or unspawned entries report
        /// float.MaxValue, so they lose any nearest-first comparison.
        /// </summary>
        readonly struct HealerCandidates : IAnklagerHealerCandidates
        {
            readonly AnklagerActor _player;
            readonly Vector3 _feet;

            internal HealerCandidates(AnklagerActor player, Vector3 feet)
            {
                _player = player;
                _feet = feet;
            }

            public int Count => AnklagerAI.Live.Count;

            public float Distance(int index)
            {
                AnklagerAI anklager = AnklagerAI.Live[index];
                if (anklager == null || !anklager.IsSpawned)
                {
                    return float.MaxValue;
                }

                return Vector3.Distance(anklager.transform.position, _feet);
            }

            public bool Sees(int index)
            {
                return AnklagerSeams.Watcher.CanSeeAround(AnklagerAI.Live[index], _player);
            }
        }
    }

    /// <summary>
    /// Witness behaviour: turn toward the offender, stare, then walk to within the stop range. Tick
    /// steps the sequence by the degrees actually turned and reacts to the events it returns. Only
    /// the approach can be interrupted.
    /// </summary>
    sealed class AnklagerJudgementWitnessing : IAnklagerBehaviour
    {
        /// <summary>
        /// Turn rate in degrees per second used during the stare. The turn phase uses the
        /// sequence's own rate.
        /// </summary>
        const float HurtTurnRate = 160f;
        /// <summary>
        /// The approach stops this many units short of the offender's feet.
        /// </summary>
        const float JudgementStopRange = 3.81f;

        readonly AnklagerAI _anklager;
        AnklagerActor _offender;
        AnklagerStage _stage;
        readonly AnklagerWitnessSequence _sequence = new AnklagerWitnessSequence();

        internal AnklagerJudgementWitnessing(AnklagerAI anklager)
        {
            _anklager = anklager;
        }

        public void Enter(in AnklagerDecision decision, AnklagerState previous)
        {
            _offender = decision.Subject;
            // The stage starts at Peaceful and is read from the ledger only when the stare begins.
            _stage = AnklagerStage.Peaceful;
            _sequence.Begin(decision.Grave);
            _anklager.HostStop();
            _anklager.HostPlayClip(AnklagerClip.Locomotion, 1f);
        }

        public AnklagerStep Tick(float dt)
        {
            // When the offender's position cannot be found, the sequence does not advance, which
            // pauses the whole behaviour.
            if (!AnklagerActors.TryGetPoints(
                    _offender, out _, out _, out Vector3 offenderFeet))
            {
                return AnklagerStep.Running;
            }

            // Only the turning phases face someone.
            float facedDegrees = _sequence.Phase == AnklagerWitnessPhase.Turn || _sequence.Phase == AnklagerWitnessPhase.Stare
                ? _anklager.JudgementTurnTowards(
                    offenderFeet,
                    _sequence.Phase == AnklagerWitnessPhase.Turn ? _sequence.TurnDegreesPerSecond : HurtTurnRate,
                    dt)
                : 0f;

            // The turned angle is 0 outside the turn and stare phases, so facing only drives those
            // two phases.
            AnklagerWitnessEvents events = _sequence.Advance(dt, facedDegrees);

            if ((events & AnklagerWitnessEvents.StareBegins) != 0)
            {
                _anklager.HostPlayClip(AnklagerClip.Stare, 1f);
                _anklager.HostSetEyeMode(AnklagerEyeMode.Stare);
                _anklager.HostPlaySound(_sequence.Grave ? AnklagerSound.Witness : AnklagerSound.Notice, 1f, 1f);
                // The stage captured here sets the guilt spike and the stare glow for the rest of
                // this behaviour.
                _stage = AnklagerSeams.Ledger.Stage(_anklager, _offender);

                // A player about to be blamed feels it land before the walk has
                // started.
                if (_offender.IsPlayer)
                {
                    AnklagerSeams.LocalEffects.HostSpikeGuilt(
                        _offender, _sequence.GuiltSpike(_stage), AnklagerWitnessSequence.GuiltSpikeSeconds);
                }
            }

            if ((events & AnklagerWitnessEvents.ApproachBegins) != 0)
            {
                _anklager.HostPlayClip(AnklagerClip.Locomotion, 1f);
            }

            switch (_sequence.Phase)
            {
                case AnklagerWitnessPhase.Stare:
                    // Glow builds up over the stare. For example, a stare glow of 0.8 at progress
                    // 0.5 gives 0.4.
                    _anklager.HostSetGlow(_sequence.StareGlow(_stage) * _sequence.StareProgress);
                    break;
                case AnklagerWitnessPhase.Approach:
                    _anklager.JudgementMoveTowards(offenderFeet, _anklager.JudgementSpeed(false), JudgementStopRange);
                    break;
            }

            return (events & AnklagerWitnessEvents.Finished) != 0 ? AnklagerStep.Done : AnklagerStep.Running;
        }

        /// <summary>
        /// Whatever the reason for leaving, the Anklager stops and goes back to the locomotion
        /// clip.
        /// </summary>
        public void Exit(AnklagerExit reason)
        {
            _anklager.HostStop();
            _anklager.HostPlayClip(AnklagerClip.Locomotion, 1f);
        }

        /// <summary>
        /// The behaviour can be interrupted during the approach but not during the turn or the
        /// stare.
        /// </summary>
        public bool CanBeInterrupted(in AnklagerDecision by) => _sequence.Phase == AnklagerWitnessPhase.Approach;
    }
}
