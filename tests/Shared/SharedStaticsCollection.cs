using Xunit;

namespace ObnoTec.Tests.Shared
{
    // Tests that touch process-wide state (the stand-in's scene, round resets, the input lock)
    // run alone, after the parallel ones, so a host run cannot interleave with them.
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class SharedStaticsCollection
    {
        public const string Name = "Shared statics";
    }
}
