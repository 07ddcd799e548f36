using ObnoTec.Shared;
using Xunit;
using Binding = ObnoTec.Shared.ActionBindingLabel.Binding;

namespace ObnoTec.Tests.Shared
{
    // The label shown for a shared action: the first usable binding of the requested device.
    public class ActionBindingLabelTests
    {
        [Fact]
        public void FirstUsableBindingOfTheDeviceWinsInListOrder()
        {
            var bindings = new[]
            {
                new Binding("<Gamepad>/buttonSouth", "A", false),
                new Binding("<Keyboard>/e", "E", false),
                new Binding("<Mouse>/leftButton", "LMB", false),
            };

            Assert.Equal("E", ActionBindingLabel.Pick(bindings, controller: false));
            Assert.Equal("A", ActionBindingLabel.Pick(bindings, controller: true));
        }

        [Fact]
        public void CompositesAndEmptyDisplayStringsAreSkipped()
        {
            var bindings = new[]
            {
                new Binding("<Keyboard>/w", "W/A/S/D", true),
                new Binding("<Keyboard>/q", "", false),
                new Binding("<Keyboard>/f", "F", false),
            };

            Assert.Equal("F", ActionBindingLabel.Pick(bindings, controller: false));
        }

        [Theory]
        // Controller: any device name containing Gamepad or Controller, in any case.
        [InlineData("<XInputController>/buttonSouth", true, "X")]
        [InlineData("<DualShockGamepad>/buttonSouth", true, "X")]
        // Keyboard and mouse: only those exact device names.
        [InlineData("<Pointer>/press", false, ActionBindingLabel.Unbound)]
        // Only the first <...> segment names the device.
        [InlineData("<Keyboard>/<Gamepad>", true, ActionBindingLabel.Unbound)]
        // A path that does not start with a well-formed <Device> names none.
        [InlineData("Keyboard/e", false, ActionBindingLabel.Unbound)]
        [InlineData("<>/e", false, ActionBindingLabel.Unbound)]
        [InlineData("<Keyboard/e", false, ActionBindingLabel.Unbound)]
        public void DeviceIsReadFromTheFirstBracketedSegment(string path, bool controller, string expected)
        {
            var bindings = new[] { new Binding(path, "X", false) };

            Assert.Equal(expected, ActionBindingLabel.Pick(bindings, controller));
        }

        [Fact]
        public void NoBindingGivesUnbound()
        {
            Assert.Equal(ActionBindingLabel.Unbound, ActionBindingLabel.Pick(new Binding[0], controller: false));
        }
    }
}
