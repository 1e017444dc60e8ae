namespace MuckAscendant.Bosses
{
    /// <summary>
    /// Sent over the network. EnderBob.Current relies on Intro..Enraged being one run that holds
    /// Combat, Abyss and Shift.
    /// </summary>
    public enum EnderBobState
    {
        None = 0,
        Summoning = 1,
        Intro = 2,
        Combat = 3,
        Abyss = 4,
        Shift = 5,
        Enraged = 6,
        Fallen = 7,
    }
}
