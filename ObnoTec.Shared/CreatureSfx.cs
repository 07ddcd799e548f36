using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Helpers for the vanilla EnemyType voice slots, which the stock hit and death paths
    /// read, so each creature can fill them with its own clips or with silence.
    /// </summary>
    internal static class CreatureSfx
    {
        private static AudioClip _silent;

        /// <summary>
        /// A one-sample silent clip shared by every ZENRIRIX creature.
        /// DontUnloadUnusedAsset keeps it alive across asset unloads.
        /// </summary>
        internal static AudioClip Silent
        {
            get
            {
                // Unity's == null also holds after the clip is destroyed, and then a new one is
                // made.
                if (_silent == null)
                {
                    // One sample, one channel, 44100 Hz, not streamed. SetData writes a single
                    // zero sample.
                    _silent = AudioClip.Create("ZENRIRIXSilentSfx", 1, 1, 44100, false);
                    _silent.SetData(new float[1], 0);
                    _silent.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }

                return _silent;
            }
        }

        /// <summary>
        /// Fills the EnemyType sound slots: stunSFX, hitEnemyVoiceSFX and deathSFX take the
        /// given clips or silence; hitBodySFX is silenced when a hit voice is given and left
        /// empty otherwise. The AI's dieSFX is set to the resulting death clip.
        /// </summary>
        internal static void Apply(EnemyType enemyType, EnemyAI ai, AudioClip stun = null, AudioClip hitVoice = null, AudioClip death = null)
        {
            var silent = Silent;
            enemyType.stunSFX = stun != null ? stun : silent;
            // hitBodySFX is silenced only alongside a custom hit voice; with no hit voice it stays
            // null.
            enemyType.hitBodySFX = hitVoice != null ? silent : null;
            enemyType.hitEnemyVoiceSFX = hitVoice != null ? hitVoice : silent;
            enemyType.deathSFX = death != null ? death : silent;
            if (ai != null)
            {
                // dieSFX gets the resolved clip, which is the silent one when no death clip is
                // given.
                ai.dieSFX = enemyType.deathSFX;
            }
        }
    }
}
