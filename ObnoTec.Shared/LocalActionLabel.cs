/*
 * Caches a display label for each named input action, built from that action's bindings in the
 * Unity Input System and chosen by ActionBindingLabel.Pick. The cache is flushed whenever the
 * local player's controller use changes or any action reports that its bound controls changed. A
 * rebind or a device switch therefore shows up on the next lookup.
 */
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace ObnoTec.Shared;

internal static class LocalActionLabel
{
    private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>();
    private static readonly List<ActionBindingLabel.Binding> Scratch = new List<ActionBindingLabel.Binding>();

    private static bool s_subscribed;
    private static bool s_controller;

    /// <summary>
    /// The change handler is hooked lazily on the first lookup. A missing StartOfRound instance
    /// counts as not using a controller. Flipping between controller and keyboard clears every
    /// label, because each one depends on that flag. For example, "Jump" is cached for keyboard,
    /// then the player switches to a controller, and the next call rebuilds it.
    /// </summary>
    internal static string Of(string actionName)
    {
        if (!s_subscribed)
        {
            InputSystem.onActionChange += OnActionChange;
            s_subscribed = true;
        }

        bool controller = StartOfRound.Instance != null && StartOfRound.Instance.localPlayerUsingController;
        if (controller != s_controller)
        {
            s_controller = controller;
            Labels.Clear();
        }

        if (!Labels.TryGetValue(actionName, out string label))
        {
            label = Build(actionName, controller);
            Labels[actionName] = label;
        }
        return label;
    }

    private static void OnActionChange(object changed, InputActionChange change)
    {
        if (change == InputActionChange.BoundControlsChanged)
        {
            Labels.Clear();
        }
    }

    /// <summary>
    /// Scratch is shared between builds, so it is cleared first. If there is no action asset or no
    /// matching action, Pick receives an empty list. The index i is passed to
    /// GetBindingDisplayString so each display string lines up with its binding. The flag marks
    /// both composite roots and their parts.
    /// </summary>
    private static string Build(string actionName, bool controller)
    {
        Scratch.Clear();
        InputActionAsset actions = InputSystem.actions;
        InputAction action = actions != null ? actions.FindAction(actionName, throwIfNotFound: false) : null;
        if (action != null)
        {
            ReadOnlyArray<InputBinding> bindings = action.bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                InputBinding binding = bindings[i];
                Scratch.Add(new ActionBindingLabel.Binding(
                    binding.effectivePath,
                    action.GetBindingDisplayString(i),
                    binding.isComposite || binding.isPartOfComposite));
            }
        }
        return ActionBindingLabel.Pick(Scratch, controller);
    }
}
