namespace SydeRio;

// Crouch decision from the overhead spans above this Locust's floor.
internal static class HuntHeadroom
{
    // Index of a span whose underside is lower than the standing clearance while its
    // top is still above this floor plus the crouch height, -1 when standing is clear:
    // a cavity that holds the crouch body but not the standing one. bottoms and tops
    // are world heights; floor is this Locust's own floor.
    internal static int FirstLowSpan(in HuntBody body, float floor, float[] bottoms, float[] tops, int count)
    {
        float crouchFloor = floor + body.CrouchHeight;
        float standClearance = floor + body.StandClearance;
        for (int i = 0; i < count; i++)
        {
            // At scale 1 and floor 0, crouch height is 1.595 and stand clearance is 2.872. A span
            // from 2.5 to 3.0 counts as low. A span from 1.0 to 1.4 does not, since it lies wholly
            // below the crouch top. count must not exceed either array.
            if (bottoms[i] < standClearance && tops[i] > crouchFloor)
            {
                return i;
            }
        }

        return -1;
    }
}
