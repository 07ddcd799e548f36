/*
 * Two immutable value records describe events between AnklagerActor participants. One holds a
 * harm, with its damage, kill flag, scene and time. The other holds a classified crime, with its
 * point value, flags, scene, time and an integer id. Neither type has behaviour, and each
 * constructor copies every argument into its matching field unchanged.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace AlsaTix
{
    /// <summary>
    /// As a readonly struct, a harm record is passed by value, and none of its fields can change
    /// after construction.
    /// </summary>
    internal readonly struct AnklagerWitnessHarm
    {
        internal readonly AnklagerActor Attacker;
        internal readonly AnklagerActor Victim;
        internal readonly int Damage;
        internal readonly bool Killed;
        internal readonly AnklagerWitnessPoint Scene;
        internal readonly double Time;
        internal readonly bool Innocent;

        internal AnklagerWitnessHarm(AnklagerActor attacker, AnklagerActor victim,
            int damage, bool killed, AnklagerWitnessPoint scene, double time, bool innocent)
        {
            Attacker = attacker;
            Victim = victim;
            Damage = damage;
            Killed = killed;
            Scene = scene;
            Time = time;
            Innocent = innocent;
        }
    }

    internal readonly struct AnklagerWitnessCrime
    {
        internal readonly AnklagerActor Offender;
        internal readonly AnklagerActor Victim;
        internal readonly AnklagerCrimeKind Kind;
        internal readonly float Points;
        internal readonly bool Repeat;
        internal readonly bool VictimFavored;
        internal readonly AnklagerWitnessPoint Scene;
        internal readonly double Time;
        internal readonly int Id;

        /// <summary>
        /// The constructor does no validation, so Points, Time and Id are stored exactly as given,
        /// and any range or uniqueness rule for them must be kept by the caller.
        /// </summary>
        internal AnklagerWitnessCrime(AnklagerActor offender, AnklagerActor victim, AnklagerCrimeKind kind,
            float points, bool repeat, bool victimFavored, AnklagerWitnessPoint scene, double time, int id)
        {
            Offender = offender;
            Victim = victim;
            Kind = kind;
            Points = points;
            Repeat = repeat;
            VictimFavored = victimFavored;
            Scene = scene;
            Time = time;
            Id = id;
        }
    }
}
