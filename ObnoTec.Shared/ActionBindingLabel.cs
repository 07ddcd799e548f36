using System;
using System.Collections.Generic;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Choosing what a shared action is <i>shown</i> as, from the effective binding paths
    /// and display strings Unity resolves for it. Consumes only plain strings, so it is
    /// testable without Unity itself.
    /// </summary>
    internal static class ActionBindingLabel
    {
        /// <summary>
        /// Shown when no binding for the requested device has a usable display string.
        /// </summary>
        internal const string Unbound = "unbound";

        /// <summary>
        /// Returns the first non-composite, non-empty display string whose effective
        /// binding path names the requested device (<c>controller</c> false =
        /// keyboard-and-mouse; true = a gamepad or controller). Returns
        /// <see cref="Unbound"/> when none matches, including for an empty list.
        /// </summary>
        internal static string Pick(IReadOnlyList<Binding> bindings, bool controller)
        {
            // List order is the priority, and the first matching binding wins. An empty list
            // returns Unbound; a null list throws.
            for (var index = 0; index < bindings.Count; index++)
            {
                var candidate = bindings[index];
                if (!candidate.IsComposite
                    && !string.IsNullOrEmpty(candidate.DisplayString)
                    && UsesDevice(candidate.EffectivePath, controller))
                {
                    return candidate.DisplayString;
                }
            }

            return Unbound;
        }

        /// <summary>
        /// Classifies the device named by the FIRST <c>&lt;...&gt;</c> segment and nothing
        /// after its closing bracket. For a controller, any device whose name contains
        /// <c>Gamepad</c> or <c>Controller</c> counts; otherwise only <c>Keyboard</c> and
        /// <c>Mouse</c> do. A path that names no device at all — empty, or not starting with
        /// a well-formed <c>&lt;Device&gt;</c> segment — is never treated as a device.
        /// </summary>
        private static bool UsesDevice(string effectivePath, bool controller)
        {
            if (string.IsNullOrEmpty(effectivePath) || effectivePath[0] != '<')
            {
                return false;
            }

            var closing = effectivePath.IndexOf('>');
            // closing is -1 when there is no '>' and 1 for "<>"; both name no device.
            if (closing < 2)
            {
                return false;
            }

            // This is the text between the brackets: "<Keyboard>/space" gives closing 9 and device
            // "Keyboard".
            var device = effectivePath.Substring(1, closing - 1);
            if (controller)
            {
                // This is a substring match, so names such as "XInputController" or
                // "DualShockGamepad" count.
                return device.IndexOf("Gamepad", StringComparison.OrdinalIgnoreCase) >= 0
                    || device.IndexOf("Controller", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // Only exact names match, so "<Pointer>" or "<Touchscreen>" never count as
            // keyboard-and-mouse.
            return device.Equals("Keyboard", StringComparison.OrdinalIgnoreCase)
                || device.Equals("Mouse", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One binding of an action: its effective path, its display string, and whether it
        /// is a composite.
        /// </summary>
        internal readonly struct Binding
        {
            internal Binding(string effectivePath, string displayString, bool isComposite)
            {
                EffectivePath = effectivePath;
                DisplayString = displayString;
                IsComposite = isComposite;
            }

            internal string EffectivePath { get; }

            internal string DisplayString { get; }

            internal bool IsComposite { get; }
        }
    }
}
