/*
 * Keeps a guilt record for each player slot on the host and hands received presentation messages
 * to the effects runner. A slot is the player's index in allPlayerScripts. HostSpikeGuilt and
 * HostSetJudgement write into the record for a slot. HostTick runs at most once per SendInterval
 * and combines each record with ledger stages and the distance to the nearest live Anklager into a
 * quantized state. It sends that state through the given AnklagerAI when ShouldSend allows, and
 * keeps the last sent state and its time for the next comparison. HostReset wipes every record and
 * lets the next HostTick run at once.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTix
{
    /// Per-player guilt presentation: the host derives each player's state and sends what changed; clients
    /// hand what they receive to the effects runner.
    internal sealed class AnklagerLocalEffects : IAnklagerLocalEffects
    {
        internal static readonly AnklagerLocalEffects Instance = new AnklagerLocalEffects();

        /// <summary>
        /// Indexed by player slot; starts with four entries and only grows, through EnsureSlots, to
        /// the round's player count.
        /// </summary>
        private PlayerGuilt[] _players = new PlayerGuilt[4];
        private float _nextTick;

        void IAnklagerLocalEffects.ReceiveGuilt(in AnklagerGuiltState state) => ReceiveGuilt(in state);

        private struct PlayerGuilt
        {
            internal float Spike;
            internal float SpikeUntil;
            internal float Judgement;
            internal bool Paralysed;
            internal AnklagerGuiltState Sent;
            internal float SentAt;
        }

        public void HostSpikeGuilt(AnklagerActor player, float intensity, float seconds)
        {
            if (!TryHostSlot(player, out int slot))
            {
                return;
            }
            float now = Time.time;
            ref PlayerGuilt record = ref _players[slot];
            // SpikeAfter is told whether the previous spike is still running at this moment, along
            // with the new intensity clamped to 0..1.
            record.Spike = AnklagerPresentationGuilt.SpikeAfter(record.Spike, now < record.SpikeUntil, AnklagerPresentationGuilt.Clamp01(intensity));
            // Negative seconds count as zero, so such a spike ends at once.
            record.SpikeUntil = now + Mathf.Max(0f, seconds);
        }

        public void HostSetJudgement(AnklagerActor player, float judgement, bool paralysed)
        {
            if (!TryHostSlot(player, out int slot))
            {
                return;
            }
            ref PlayerGuilt record = ref _players[slot];
            record.Judgement = AnklagerPresentationGuilt.Clamp01(judgement);
            record.Paralysed = paralysed;
        }

        public void ReceiveGuilt(in AnklagerGuiltState state) => AnklagerEffectsRunner.Get().ReceiveGuilt(in state);

        public void ReceiveFlash(float strength, bool ring) => AnklagerEffectsRunner.Get().ReceiveFlash(strength, ring);

        /// <summary>
        /// Bursts that Shows rejects for their kind and scale never reach the runner.
        /// </summary>
        public void ReceiveBurst(AnklagerBurst kind, Vector3 position, float scale)
        {
            if (AnklagerPresentationBursts.Shows(kind, scale))
            {
                AnklagerEffectsRunner.Get().ReceiveBurst(kind, position, scale);
            }
        }

        public void ReceiveSound(AnklagerAI anklager, AnklagerSound sound, float volume, float pitch)
        {
            if (anklager != null)
            {
                anklager.PresentationPlaySound(sound, volume, pitch);
            }
        }

        public float LocalGuiltIntensity() => AnklagerEffectsRunner.LocalIntensity;

        /// Every quarter second on the host: derive every player's target state, send what changed.
        internal void HostTick(AnklagerAI sender, float now)
        {
            if (now < _nextTick)
            {
                return;
            }
            // Scheduled from now, not from the previous due time, so a late frame pushes the
            // following pass later too.
            _nextTick = now + AnklagerPresentationGuilt.SendInterval;
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
            if (players == null)
            {
                return;
            }
            // Grows the records if the round has more players than the array holds, so _players[i]
            // below stays in range.
            EnsureSlots(players.Length);
            IReadOnlyList<AnklagerAI> live = AnklagerAI.Live;
            float scale = Plugin.ModConfig.GuiltIntensity.Value;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                ref PlayerGuilt record = ref _players[i];
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                {
                    // Clearing the whole record also clears Sent and SentAt, so a player who comes
                    // back is compared against a default state.
                    record = default;
                    continue;
                }
                AnklagerActor actor = AnklagerActor.Player(i);
                if (record.Judgement > 0f && !BeingJudged(actor, live))
                {
                    // No live Anklager is judging this player any more, so the mark goes.
                    record.Judgement = 0f;
                }
                AnklagerGuiltState state = HostState(i, player, in record, live, scale, now, out bool spiking);
                if (AnklagerPresentationGuilt.ShouldSend(in state, in record.Sent, now - record.SentAt, spiking))
                {
                    // Sent and SentAt move only when a message goes out, so the age passed to
                    // ShouldSend is the time since the last real send.
                    sender.HostSendGuilt(player, in state);
                    record.Sent = state;
                    record.SentAt = now;
                }
            }
        }

        private static AnklagerGuiltState HostState(int slot, PlayerControllerB player, in PlayerGuilt record, IReadOnlyList<AnklagerAI> live, float scale, float now, out bool spiking)
        {
            // Worked out before the scale check, so ShouldSend still learns of a running spike
            // when the configured intensity is zero.
            spiking = now < record.SpikeUntil;
            if (scale <= 0f)
            {
                // A scale of zero or less sends the default state for every player.
                return default;
            }
            AnklagerActor actor = AnklagerActor.Player(slot);
            AnklagerStage stage = AnklagerSeams.Ledger.GlobalStage(actor);
            AnklagerStage knownStage = AnklagerSeams.Ledger.KnownStage(actor);
            bool judged = record.Judgement > 0f;
            // The spike contributes only while it is running, and judged is simply Judgement above
            // zero.
            return AnklagerPresentationGuilt.Quantized(new AnklagerGuiltState(
                AnklagerPresentationGuilt.HostIntensity(stage, knownStage, NearestMetres(player.transform.position, live), spiking ? record.Spike : 0f, judged, record.Judgement, scale),
                stage, knownStage, record.Judgement, record.Paralysed));
        }

        private static float NearestMetres(Vector3 position, IReadOnlyList<AnklagerAI> live)
        {
            // With no live Anklager, or only null entries, the distance returned is
            // float.MaxValue.
            float nearest = float.MaxValue;
            for (int i = 0; i < live.Count; i++)
            {
                if (live[i] != null)
                {
                    nearest = Mathf.Min(nearest, Vector3.Distance(position, live[i].transform.position));
                }
            }
            return nearest;
        }

        private static bool BeingJudged(AnklagerActor actor, IReadOnlyList<AnklagerAI> live)
        {
            for (int i = 0; i < live.Count; i++)
            {
                if (live[i] != null && live[i].Accused == actor && AnklagerPresentationGuilt.CarriesJudgement(live[i].State))
                {
                    return true;
                }
            }
            return false;
        }

        /// Host only, and only for a player whose slot the round has.
        private bool TryHostSlot(AnklagerActor player, out int slot)
        {
            slot = -1;
            NetworkManager manager = NetworkManager.Singleton;
            // Only the server keeps records. The Id bound keeps the cast to int below from going
            // negative.
            if (manager == null || !manager.IsServer || !player.IsPlayer || player.Id >= (uint)int.MaxValue)
            {
                return false;
            }
            slot = (int)player.Id;
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null || slot >= round.allPlayerScripts.Length)
            {
                return false;
            }
            // The slot was checked against the round's length, not the array's, so the array is
            // grown before the caller indexes it.
            EnsureSlots(round.allPlayerScripts.Length);
            return true;
        }

        private void EnsureSlots(int count)
        {
            if (_players.Length < count)
            {
                Array.Resize(ref _players, count);
            }
        }

        internal void HostReset()
        {
            Array.Clear(_players, 0, _players.Length);
            // Zero lets the next HostTick run immediately instead of waiting out the old interval.
            _nextTick = 0f;
        }
    }
}
