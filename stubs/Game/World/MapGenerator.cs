// Stand-in for the game's noise map generator (Assembly-CSharp): seeded fractal Perlin noise with an island falloff.
using UnityEngine;

/// <summary>Settings of one noise map: how large its features are and how many octaves it layers.</summary>
public partial class NoiseData : ScriptableObject
{
    public float noiseScale = 25f;
    public int octaves = 4;
    public float persistance = 0.5f;
    public float lacunarity = 2f;
}

/// <summary>
/// Makes square maps of values in [0, 1]. The same seed and settings give the same map on every
/// machine: the noise is computed here from the seed, never from a shared random state.
/// </summary>
public partial class MapGenerator : MonoBehaviour
{
    /// <summary>Width and height of every map, in cells.</summary>
    public int mapChunkSize = 128;
    /// <summary>The terrain's own noise, used by the one-argument overload.</summary>
    public NoiseData terrainData;

    /// <summary>The island's height map: terrain noise shaped by the falloff.</summary>
    public float[,] GeneratePerlinNoiseMap(int seed)
    {
        return GeneratePerlinNoiseMap(terrainData, seed, true);
    }

    public float[,] GeneratePerlinNoiseMap(NoiseData noiseData, int seed, bool useFalloffMap)
    {
        if (noiseData == null)
        {
            noiseData = ScriptableObject.CreateInstance<NoiseData>();
        }
        int size = Mathf.Max(2, mapChunkSize);
        float[,] map = new float[size, size];
        int[] permutation = Permutation(seed);
        ConsistentRandom random = new ConsistentRandom(seed);
        int octaves = Mathf.Max(1, noiseData.octaves);
        float[] offsetX = new float[octaves];
        float[] offsetY = new float[octaves];
        float maxAmplitude = 0f;
        float amplitude = 1f;
        for (int i = 0; i < octaves; i++)
        {
            offsetX[i] = random.Next(-10000, 10000) + 0.5f;
            offsetY[i] = random.Next(-10000, 10000) + 0.5f;
            maxAmplitude += amplitude;
            amplitude *= noiseData.persistance;
        }
        float scale = Mathf.Max(0.0001f, noiseData.noiseScale);
        float half = size / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float value = 0f;
                float frequency = 1f;
                amplitude = 1f;
                for (int i = 0; i < octaves; i++)
                {
                    float sampleX = (x - half) / scale * frequency + offsetX[i];
                    float sampleY = (y - half) / scale * frequency + offsetY[i];
                    value += Perlin(permutation, sampleX, sampleY) * amplitude;
                    amplitude *= noiseData.persistance;
                    frequency *= noiseData.lacunarity;
                }
                // Perlin lies in about [-1, 1]; the octave sum is brought back into [0, 1].
                float normalised = Mathf.Clamp01((value / maxAmplitude + 1f) / 2f);
                map[x, y] = useFalloffMap ? normalised * Falloff(x, y, size) : normalised;
            }
        }
        return map;
    }

    /// <summary>1 in the middle of the map, easing to 0 towards its rim, so the land is an island.</summary>
    public static float Falloff(int x, int y, int size)
    {
        float dx = (x + 0.5f) / size * 2f - 1f;
        float dy = (y + 0.5f) / size * 2f - 1f;
        float distance = Mathf.Sqrt(dx * dx + dy * dy);
        return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 0.95f, distance));
    }

    private static int[] Permutation(int seed)
    {
        ConsistentRandom random = new ConsistentRandom(seed ^ 0x5bd1e995);
        int[] p = new int[512];
        for (int i = 0; i < 256; i++)
        {
            p[i] = i;
        }
        for (int i = 255; i > 0; i--)
        {
            int j = random.Next(0, i + 1);
            int swap = p[i];
            p[i] = p[j];
            p[j] = swap;
        }
        for (int i = 0; i < 256; i++)
        {
            p[256 + i] = p[i];
        }
        return p;
    }

    private static float Perlin(int[] p, float x, float y)
    {
        int xi = Mathf.FloorToInt(x) & 255;
        int yi = Mathf.FloorToInt(y) & 255;
        float xf = x - Mathf.Floor(x);
        float yf = y - Mathf.Floor(y);
        float u = Fade(xf);
        float v = Fade(yf);
        int aa = p[p[xi] + yi];
        int ab = p[p[xi] + yi + 1];
        int ba = p[p[xi + 1] + yi];
        int bb = p[p[xi + 1] + yi + 1];
        float x1 = Mathf.Lerp(Gradient(aa, xf, yf), Gradient(ba, xf - 1f, yf), u);
        float x2 = Mathf.Lerp(Gradient(ab, xf, yf - 1f), Gradient(bb, xf - 1f, yf - 1f), u);
        return Mathf.Lerp(x1, x2, v);
    }

    private static float Fade(float t)
    {
        return t * t * t * (t * (t * 6f - 15f) + 10f);
    }

    private static float Gradient(int hash, float x, float y)
    {
        switch (hash & 7)
        {
            case 0: return x + y;
            case 1: return -x + y;
            case 2: return x - y;
            case 3: return -x - y;
            case 4: return x;
            case 5: return -x;
            case 6: return y;
            default: return -y;
        }
    }
}
