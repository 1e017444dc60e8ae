namespace MuckAscendant.Bosses
{
    /// <summary>
    /// The Void Sovereign's fight, as every machine sees it. Sent as an int; keep the values
    /// below 100 (the boss bar offsets Ender Bob's states by 100) and keep Intro to Enraged in
    /// this order, since RaidBoss.Current counts that range as a live fight.
    /// </summary>
    public enum RaidState
    {
        None = 0,
        Intro = 1,
        PhaseOne = 2,
        Transition = 3,
        Enraged = 4,
        Fallen = 5,
    }
}
