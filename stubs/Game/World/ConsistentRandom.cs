// Stand-in for the game's seeded random generator (Assembly-CSharp): the same seed gives the same numbers on every machine.
using System;

/// <summary>
/// A xorshift generator behind System.Random's interface, so a seed draws the same sequence
/// whatever runtime the machine has.
/// </summary>
public partial class ConsistentRandom : Random
{
    private ulong state;

    public ConsistentRandom() : this(Environment.TickCount)
    {
    }

    public ConsistentRandom(int seed)
    {
        // SplitMix64 spreads small seeds over the whole state; zero would stall xorshift.
        ulong z = (ulong)(uint)seed + 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        state = z ^ (z >> 31);
        if (state == 0)
        {
            state = 0x2545F4914F6CDD1DUL;
        }
    }

    private ulong NextBits()
    {
        state ^= state << 13;
        state ^= state >> 7;
        state ^= state << 17;
        return state;
    }

    /// <summary>A double in [0, 1).</summary>
    protected override double Sample()
    {
        return (NextBits() >> 11) * (1.0 / 9007199254740992.0);
    }

    public override double NextDouble()
    {
        return Sample();
    }

    public override int Next()
    {
        return (int)(NextBits() >> 33);
    }

    public override int Next(int maxValue)
    {
        if (maxValue < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxValue));
        }
        return (int)(Sample() * maxValue);
    }

    /// <summary>An int in [minValue, maxValue); minValue when the range is empty.</summary>
    public override int Next(int minValue, int maxValue)
    {
        if (minValue > maxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(minValue));
        }
        return minValue + (int)(Sample() * ((long)maxValue - minValue));
    }
}
