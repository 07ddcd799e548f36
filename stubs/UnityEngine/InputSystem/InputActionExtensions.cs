// Stand-in for the Input System's action extension methods (Input System package): setup, binding display strings and overrides.
using System;

namespace UnityEngine.InputSystem
{
    /// <summary>Stand-in for InputActionSetupExtensions: how a host builds an asset, its maps, actions and bindings.</summary>
    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            var map = new InputActionMap(name);
            asset.StandInMaps.Add(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            var action = new InputAction(name, type, binding, interactions, processors);
            map.StandInActions.Add(action);
            return action;
        }
    }

    /// <summary>Stand-in for InputActionRebindingExtensions: display strings and binding overrides.</summary>
    public static class InputActionRebindingExtensions
    {
        /// <summary>The display text of one binding from its effective path ("&lt;Keyboard&gt;/e" gives "E", "&lt;Mouse&gt;/leftButton" gives "LMB").</summary>
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
        {
            if (action == null || bindingIndex < 0 || bindingIndex >= action.StandInBindings.Count) return string.Empty;
            InputBinding binding = action.StandInBindings[bindingIndex];
            if (binding.isComposite) return string.Empty;
            string path = binding.effectivePath;
            if (string.IsNullOrEmpty(path)) return string.Empty;
            int slash = path.LastIndexOf('/');
            string control = slash >= 0 ? path.Substring(slash + 1) : path;
            // Unity's short names for the mouse buttons.
            if (path.StartsWith("<Mouse>", StringComparison.OrdinalIgnoreCase))
            {
                if (control == "leftButton") return "LMB";
                if (control == "rightButton") return "RMB";
                if (control == "middleButton") return "MMB";
            }
            // Otherwise the control name in words: "e" gives "E", "leftShift" gives "Left Shift".
            var words = new System.Text.StringBuilder();
            for (int i = 0; i < control.Length; i++)
            {
                char c = control[i];
                if (i == 0) words.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) && !char.IsUpper(control[i - 1])) words.Append(' ').Append(c);
                else words.Append(c);
            }
            return words.ToString();
        }

        /// <summary>Sets a binding's override path and raises BoundControlsChanged, as a rebind does.</summary>
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            InputBinding binding = action.StandInBindings[bindingIndex];
            binding.overridePath = path;
            action.StandInBindings[bindingIndex] = binding;
            InputSystem.NotifyActionChange(action, InputActionChange.BoundControlsChanged);
        }
    }
}
