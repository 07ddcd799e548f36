using System;
using System.Collections.Generic;

namespace ObnoTec.Shared
{
    // Picks a display label for an input action's binding on one kind of
    // device.
    internal static class ActionBindingLabel
    {
        internal const string Unbound = "unbound";

        // Returns the first binding, in list order, that belongs to the wanted
        // device. Composites and blank display strings are skipped.
        internal static string Pick(IReadOnlyList<Binding> bindings, bool controller)
        {
            // An empty list returns Unbound. For the same device, an earlier binding wins over a
            // later one.
            for (int i = 0; i < bindings.Count; i++)
            {
                Binding binding = bindings[i];
                if (!binding.IsComposite
                    && !string.IsNullOrEmpty(binding.DisplayString)
                    && UsesDevice(binding.EffectivePath, controller))
                {
                    return binding.DisplayString;
                }
            }

            return Unbound;
        }

        private static bool UsesDevice(string effectivePath, bool controller)
        {
            if (string.IsNullOrEmpty(effectivePath) || effectivePath[0] != '<')
            {
                return false;
            }

            int close = effectivePath.IndexOf('>');
            // close < 2 rejects "<>" and paths with no '>', so the device name has at least one
            // character. Example: "<Gamepad>/buttonSouth" yields "Gamepad".
            if (close < 2)
            {
                return false;
            }

            string device = effectivePath.Substring(1, close - 1);
            // Controllers match by substring in the device name. Keyboard and mouse need the exact
            // name, ignoring case.
            return controller
                ? device.IndexOf("Gamepad", StringComparison.OrdinalIgnoreCase) >= 0
                    || device.IndexOf("Controller", StringComparison.OrdinalIgnoreCase) >= 0
                : string.Equals(device, "Keyboard", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(device, "Mouse", StringComparison.OrdinalIgnoreCase);
        }

        // Unity-free stand-in for an input binding so the path and
        // display-string rules can be tested without a Unity reference.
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
