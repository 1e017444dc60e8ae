// Stand-in for the game's match settings (Assembly-CSharp): seed, mode, friendly fire, difficulty, length.
public partial class GameSettings
{
    public enum GameMode
    {
        Survival = 0,
        VERSUS = 1,
    }

    public enum FriendlyFire
    {
        Off = 0,
        On = 1,
    }

    public enum Difficulty
    {
        Easy = 0,
        Normal = 1,
        Gamer = 2,
    }

    public enum GameLength
    {
        Short = 0,
        Normal = 1,
        Long = 2,
    }

    public enum Multiplayer
    {
        SinglePlayer = 0,
        MultiPlayer = 1,
    }

    public int Seed;
    public GameMode gameMode;
    public FriendlyFire friendlyFire;
    public Difficulty difficulty;
    public GameLength gameLength;
    public Multiplayer multiplayer;

    public GameSettings(int seed, GameMode gameMode = GameMode.Survival, FriendlyFire friendlyFire = FriendlyFire.Off,
        Difficulty difficulty = Difficulty.Normal, GameLength gameLength = GameLength.Normal,
        Multiplayer multiplayer = Multiplayer.MultiPlayer)
    {
        Seed = seed;
        this.gameMode = gameMode;
        this.friendlyFire = friendlyFire;
        this.difficulty = difficulty;
        this.gameLength = gameLength;
        this.multiplayer = multiplayer;
    }

    /// <summary>Real seconds one day lasts for this game length.</summary>
    public float DayLength()
    {
        switch (gameLength)
        {
            case GameLength.Short:
                return 180f;
            case GameLength.Long:
                return 480f;
            default:
                return 300f;
        }
    }

    public void Write(Packet packet)
    {
        packet.Write(Seed);
        packet.Write((int)gameMode);
        packet.Write((int)friendlyFire);
        packet.Write((int)difficulty);
        packet.Write((int)gameLength);
        packet.Write((int)multiplayer);
    }

    public static GameSettings Read(Packet packet)
    {
        return new GameSettings(packet.ReadInt(), (GameMode)packet.ReadInt(), (FriendlyFire)packet.ReadInt(),
            (Difficulty)packet.ReadInt(), (GameLength)packet.ReadInt(), (Multiplayer)packet.ReadInt());
    }

    public override string ToString()
    {
        return "seed " + Seed + ", " + gameMode + ", friendly fire " + friendlyFire + ", " + difficulty + ", " + gameLength;
    }
}
