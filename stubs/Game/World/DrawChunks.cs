// Stand-in for the game's resource draw chunks (Assembly-CSharp): the generated resources filed by map square.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The map split into a square grid of chunks; each holds the resources a generator spawned in
/// it. Nothing is drawn: the chunks are kept as lists.
/// </summary>
public partial class DrawChunks : MonoBehaviour
{
    /// <summary>Number of chunks, a square (16 is a 4 x 4 grid).</summary>
    public int nChunks = 16;
    /// <summary>Width of the noise map the cells come from.</summary>
    public int mapSize = 128;
    public int totalTrees;
    public List<GameObject>[] chunks;

    public void InitChunks(List<GameObject>[] resources)
    {
        chunks = resources;
    }

    /// <summary>The chunk of map cell (x, y); cells past the last row or column can give nChunks or more.</summary>
    public int FindChunk(int x, int y)
    {
        int side = Mathf.Max(1, Mathf.RoundToInt(Mathf.Sqrt(nChunks)));
        int cells = Mathf.Max(1, Mathf.CeilToInt(mapSize / (float)side));
        return y / cells * side + x / cells;
    }
}
