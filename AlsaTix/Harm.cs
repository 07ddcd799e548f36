/*
 * Defines two immutable payloads, one for a harm event and one for a crime, which the witness
 * events below carry. Also defines a witness whose events never fire and whose checks always
 * answer false.
 */
using UnityEngine;

namespace AlsaTix
{
    internal readonly struct AnklagerHarm
    {
        internal readonly AnklagerActor Attacker;
        internal readonly AnklagerActor Victim;
        internal readonly int Damage;
        internal readonly bool Killed;
        internal readonly Vector3 Position;
        /// <summary>
        /// Time is a double stored as given; the struct does not read a clock itself.
        /// </summary>
        internal readonly double Time;
        /// <summary>
        /// Innocent is false when the caller leaves it out.
        /// </summary>
        internal readonly bool Innocent;

        internal AnklagerHarm(AnklagerActor attacker, AnklagerActor victim, int damage, bool killed, Vector3 position, double time, bool innocent = false)
        {
            Attacker = attacker;
            Victim = victim;
            Damage = damage;
            Killed = killed;
            Position = position;
            Time = time;
            Innocent = innocent;
        }
    }

    /// A crime as the ledger counts it, whether or not it did any damage.
    internal readonly struct AnklagerCrime
    {
        internal readonly AnklagerActor Offender;
        internal readonly AnklagerActor Victim;
        internal readonly AnklagerCrimeKind Kind;
        /// <summary>
        /// Points and Weight are kept as separate values; nothing here combines them.
        /// </summary>
        internal readonly float Points;
        internal readonly bool Repeat;
        internal readonly bool VictimFavored;
        internal readonly Vector3 Position;
        internal readonly double Time;
        /// How much the report counts.
        internal readonly float Weight;
        /// The entry's id; 0 when there is none.
        internal readonly int Id;
        /// How the crime was perceived.
        internal readonly AnklagerPerception Perception;

        /// <summary>
        /// Id and Perception may be left out, which gives 0 and None.
        /// </summary>
        internal AnklagerCrime(AnklagerActor offender, AnklagerActor victim, AnklagerCrimeKind kind, float points, bool repeat, bool victimFavored, Vector3 position, double time, float weight, int id = 0,
            AnklagerPerception perception = AnklagerPerception.None)
        {
            Offender = offender;
            Victim = victim;
            Kind = kind;
            Points = points;
            Repeat = repeat;
            VictimFavored = victimFavored;
            Position = position;
            Time = time;
            Weight = weight;
            Id = id;
            Perception = perception;
        }
    }

    internal sealed class AnklagerNoWitness : IAnklagerWitness
    {
        /// <summary>
        /// The accessors are empty, so subscribed handlers are not stored and never run.
        /// </summary>
        public event System.Action<AnklagerHarm> Harmed { add { } remove { } }

        public event System.Action<AnklagerCrime> CrimeCommitted { add { } remove { } }

        public event System.Action<AnklagerAI, AnklagerCrime> CrimePerceived { add { } remove { } }

        public event System.Action<AnklagerActor> Forgiven { add { } remove { } }

        /// <summary>
        /// Nobody counts as witnessed and no creature counts as harmless.
        /// </summary>
        public bool IsWitnessed(AnklagerActor actor, Vector3 scene) => false;

        public bool IsHarmlessCreature(AnklagerActor actor) => false;
    }
}
