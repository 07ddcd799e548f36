// Stand-in for UnityEngine.InputSystem InputActionAsset, InputActionMap, InputAction and InputBinding (Input System package): names and binding paths only.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value = 0,
        Button = 1,
        PassThrough = 2
    }

    public struct InputBinding
    {
        /// <summary>
        /// Keeps only path and name; the action, groups, processors and interactions arguments are
        /// dropped, whereas Unity's InputBinding stores them.
        /// </summary>
        public InputBinding(string path, string action = null, string groups = null, string processors = null, string interactions = null, string name = null)
        {
            this.path = path;
            this.name = name;
            overridePath = null;
            isComposite = false;
            isPartOfComposite = false;
        }

        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }

        /// <summary>The override path when one is set, else the path.</summary>
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputAction
    {
        internal readonly List<InputBinding> StandInBindings = new List<InputBinding>();

        /// <summary>
        /// Only the name and the one binding are kept; type and expectedControlType are ignored,
        /// though Unity keeps them on the action.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(binding)) StandInBindings.Add(new InputBinding(binding, name));
        }

        public string name { get; }

        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(StandInBindings.ToArray());

        /// <summary>What an action callback receives (the game's input handlers take one).</summary>
        public struct CallbackContext
        {
        }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> StandInActions = new List<InputAction>();

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public string name { get; }

        /// <summary>
        /// Matches by name only; Unity's FindAction also accepts an action's ID.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            foreach (InputAction action in StandInActions)
            {
                if (string.Equals(action.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return action;
            }
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return null;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> StandInMaps = new List<InputActionMap>();

        /// <summary>Finds "Map/Action" or a bare action name in any map, ignoring letter case as Unity does.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId != null)
            {
                int slash = actionNameOrId.IndexOf('/');
                foreach (InputActionMap map in StandInMaps)
                {
                    if (slash >= 0)
                    {
                        if (!string.Equals(map.name, actionNameOrId.Substring(0, slash), StringComparison.OrdinalIgnoreCase)) continue;
                        InputAction inMap = map.FindAction(actionNameOrId.Substring(slash + 1));
                        if (inMap != null) return inMap;
                    }
                    else
                    {
                        InputAction found = map.FindAction(actionNameOrId);
                        if (found != null) return found;
                    }
                }
            }
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return null;
        }
    }
}
