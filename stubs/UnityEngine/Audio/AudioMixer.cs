// Stand-in for UnityEngine.Audio.AudioMixer and AudioMixerGroup (Unity engine): named groups, no mixing.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        // Stand-in only: the groups this mixer holds (the host adds them by name).
        private readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();

        // Every Unity mixer has a Master group.
        private void EnsureMaster()
        {
            if (_groups.Count == 0)
            {
                _groups.Add(new AudioMixerGroup { name = "Master", audioMixer = this });
            }
        }

        /// <summary>Stand-in only: adds (or returns) a group with this name.</summary>
        public AudioMixerGroup AddGroup(string name)
        {
            EnsureMaster();
            foreach (AudioMixerGroup group in _groups)
            {
                if (group.name == name) return group;
            }
            var created = new AudioMixerGroup { name = name, audioMixer = this };
            _groups.Add(created);
            return created;
        }

        /// <summary>Groups whose path contains subPath (Unity matches by path; groups here sit at the top level).</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            EnsureMaster();
            var found = new List<AudioMixerGroup>();
            foreach (AudioMixerGroup group in _groups)
            {
                if (string.IsNullOrEmpty(subPath) || (group.name ?? string.Empty).IndexOf(subPath, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    found.Add(group);
                }
            }
            return found.ToArray();
        }
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
}
