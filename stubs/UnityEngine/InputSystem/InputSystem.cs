// Stand-in for UnityEngine.InputSystem.InputSystem (Input System package): the project-wide actions and the action-change event.
using System;

namespace UnityEngine.InputSystem
{
    public enum InputActionChange
    {
        ActionEnabled = 0,
        ActionDisabled = 1,
        ActionMapEnabled = 2,
        ActionMapDisabled = 3,
        ActionStarted = 4,
        ActionPerformed = 5,
        ActionCanceled = 6,
        BoundControlsAboutToChange = 7,
        BoundControlsChanged = 8
    }

    public static class InputSystem
    {
        /// <summary>The project-wide actions (the host sets them; null when none).</summary>
        public static InputActionAsset actions { get; set; }

        public static event Action<object, InputActionChange> onActionChange;

        internal static void NotifyActionChange(object actionOrMapOrAsset, InputActionChange change)
        {
            onActionChange?.Invoke(actionOrMapOrAsset, change);
        }
    }
}
