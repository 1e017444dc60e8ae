using System.Collections.Generic;
using UnityEngine;

namespace MuckAscendant.Items
{
    /// <summary>
    /// Assembles a faceted, low-poly model out of triangles.
    ///
    /// Every triangle keeps the index of its palette colour. The colours
    /// are baked into a small point-filtered texture, one texel per
    /// colour, and the mesh's UVs point at those texels.
    /// </summary>
    public sealed class MeshBuilder
    {
        /// <summary>
        /// Invariant: vertices, normals and colorIndex have the same length, a multiple of 3, and
        /// entries 3k..3k+2 form triangle k. The palette and glows lists grow together.
        /// </summary>
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Vector3> normals = new List<Vector3>();
        readonly List<int> colorIndex = new List<int>();
        readonly List<Color> palette = new List<Color>();
        readonly List<float> glows = new List<float>();

        /// <summary>
        /// Non-null only inside Box, Prism and Blade. It is reset afterwards so that loose
        /// triangles keep their given winding.
        /// </summary>
        Vector3? outwardFrom;

        public int TriangleCount
        {
            get { return vertices.Count / 3; }
        }

        /// <summary>
        /// Vertices of the model so far, for callers that need to scan
        /// extents or build a view/silhouette of it.
        /// </summary>
        public IList<Vector3> Vertices
        {
            get { return vertices; }
        }

        /// <summary>
        /// Per-vertex palette indices, one per vertex, so a caller can
        /// build its own colour tinting/silhouette without having to
        /// rebuild the mesh.
        /// </summary>
        public IList<int> ColorIndices
        {
            get { return colorIndex; }
        }

        /// <summary>
        /// The model's colour palette, for a caller that needs the exact
        /// colours alongside the indices above.
        /// </summary>
        public IList<Color> Palette
        {
            get { return palette; }
        }

        /// <summary>
        /// Registers a colour; every triangle coloured with the same
        /// index shares one palette entry and so one texel.
        /// </summary>
        public int AddColor(Color color, float glow = 0f)
        {
            // There is no deduplication, so each call returns a new index even for a repeated
            // colour.
            palette.Add(color);
            glows.Add(glow);
            return palette.Count - 1;
        }

        /// <summary>
        /// Brightness multiplier for glowing parts.
        /// </summary>
        public float GlowOf(int color)
        {
            return glows[color];
        }

        /// <summary>
        /// Flat-shaded triangle (normal from winding). While a shape is
        /// being built that has a centre, faces are flipped to point away
        /// from that centre. Degenerate triangles are skipped.
        /// </summary>
        public MeshBuilder Triangle(Vector3 a, Vector3 b, Vector3 c, int color)
        {
            Vector3 normal = Vector3.Cross(b - a, c - a);

            // The cross product's length is twice the triangle's area, so triangles with an area
            // below about 5e-7 are dropped.
            if (normal.sqrMagnitude < 1e-12f)
            {
                return this;
            }

            normal.Normalize();

            // Compares the face centre against the shape's centre. This orients faces correctly
            // only for shapes that are convex around that centre.
            if (outwardFrom != null && Vector3.Dot(normal, (a + b + c) / 3f - outwardFrom.Value) < 0f)
            {
                Vector3 swap = b;
                b = c;
                c = swap;
                normal = -normal;
            }

            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);

            for (int i = 0; i < 3; i++)
            {
                normals.Add(normal);
                colorIndex.Add(color);
            }

            return this;
        }

        public MeshBuilder Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int color)
        {
            // The corners must run around the quad in order. It is split along the a-c diagonal.
            return Triangle(a, b, c, color).Triangle(a, c, d, color);
        }

        public MeshBuilder Box(Vector3 center, Vector3 size, int color)
        {
            return Box(center, size, Quaternion.identity, color);
        }

        public MeshBuilder Box(Vector3 center, Vector3 size, Quaternion rotation, int color)
        {
            Vector3 h = size * 0.5f;
            var c = new Vector3[8];

            for (int i = 0; i < 8; i++)
            {
                // Bit 0 of i picks the x side, bit 1 the y side and bit 2 the z side. For example,
                // i = 5 (binary 101) gives (+x, -y, +z).
                c[i] = center + rotation * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            }

            outwardFrom = center;

            Quad(c[0], c[2], c[3], c[1], color).Quad(c[4], c[5], c[7], c[6], color);
            Quad(c[0], c[1], c[5], c[4], color).Quad(c[2], c[6], c[7], c[3], color);
            Quad(c[0], c[4], c[6], c[2], color).Quad(c[1], c[3], c[7], c[5], color);

            outwardFrom = null;

            return this;
        }

        /// <summary>
        /// Faceted prism (a cone when radiusTo is zero) along the from-to
        /// axis, alternating the two colours around the circumference so
        /// the flat sub-panels still read as a stylised shape at small sizes.
        /// </summary>
        public MeshBuilder Prism(Vector3 from, Vector3 to, float radiusFrom, float radiusTo, int sides, int color, int altColor = -1, float twist = 0f)
        {
            Vector3 axis = to - from;
            // LookRotation degenerates when the up vector is parallel to the axis. Within about
            // 18° of vertical, forward is used as up instead.
            Quaternion rotation = Quaternion.LookRotation(axis, Mathf.Abs(axis.normalized.y) > 0.95f ? Vector3.forward : Vector3.up);
            outwardFrom = (from + to) * 0.5f;

            for (int i = 0; i < sides; i++)
            {
                Vector3 d0 = rotation * Direction(i, sides, twist);
                Vector3 d1 = rotation * Direction(i + 1, sides, twist);
                // Odd panels take altColor. With an odd number of sides, the last and first panels
                // are both the base colour.
                int c = altColor >= 0 && (i & 1) == 1 ? altColor : color;
                Vector3 a0 = from + d0 * radiusFrom;
                Vector3 a1 = from + d1 * radiusFrom;
                Vector3 b0 = to + d0 * radiusTo;
                Vector3 b1 = to + d1 * radiusTo;

                Triangle(a0, a1, b1, c).Triangle(a0, b1, b0, c);
                // End caps always use the base colour. With a zero radius the cap triangle is
                // degenerate and skipped, which yields a cone.
                Triangle(from, a1, a0, color).Triangle(to, b0, b1, color);
            }

            outwardFrom = null;

            return this;
        }

        /// <summary>
        /// Turns an outline in the zy plane into an extruded blade along
        /// x. Each side rises from the outline, at
        /// <paramref name="edgeThickness"/>, to a ridge at
        /// <paramref name="ridgeInset"/> of the way to the centroid, at
        /// <paramref name="thickness"/>; the ridge closes over the centroid
        /// in the face colour. A thick enough edge gets a band of its own.
        /// </summary>
        public MeshBuilder Blade(Vector2[] outline, float thickness, float edgeThickness, int faceColor, int edgeColor, float ridgeInset = 0.35f)
        {
            Vector2 centroid = Vector2.zero;

            foreach (var vertex in outline)
            {
                centroid += vertex;
            }

            // This is the average of the points, not the area centroid. The outline needs at least
            // three points.
            centroid /= outline.Length;
            outwardFrom = At(centroid, 0f);

            for (int i = 0; i < outline.Length; i++)
            {
                Vector2 a = outline[i];
                Vector2 b = outline[(i + 1) % outline.Length];
                // Example: a point at (1, 0) with the centroid at (0, 0) and an inset of 0.35 puts
                // the ridge at (0.65, 0).
                Vector2 ia = Vector2.Lerp(a, centroid, ridgeInset);
                Vector2 ib = Vector2.Lerp(b, centroid, ridgeInset);

                // Sides -1 and +1 mirror the same faces across x = 0.
                for (int side = -1; side <= 1; side += 2)
                {
                    float edge = side * edgeThickness * 0.5f;
                    float ridge = side * thickness * 0.5f;
                    Vector3 a0 = At(a, edge), b0 = At(b, edge);
                    Vector3 b1 = At(ib, ridge), a1 = At(ia, ridge);
                    Vector3 c = At(centroid, ridge);

                    Quad(a0, b0, b1, a1, edgeColor).Triangle(a1, b1, c, faceColor);
                }

                // This band joins the two edge rims. For edges of 0.001 or less the rims touch and
                // no band is added.
                if (edgeThickness > 0.001f)
                {
                    Quad(At(a, -edgeThickness * 0.5f), At(a, edgeThickness * 0.5f), At(b, edgeThickness * 0.5f), At(b, -edgeThickness * 0.5f), edgeColor);
                }
            }

            outwardFrom = null;

            return this;
        }

        /// <summary>
        /// Copies a mesh triangle by triangle into this model - used to
        /// keep a prefab's own sub-meshes in their original colours.
        /// Reversed winding when the matrix mirrors, so the faces stay
        /// outside the shape.
        /// </summary>
        public MeshBuilder Append(Mesh mesh, int subMesh, Matrix4x4 matrix, int color)
        {
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.GetTriangles(subMesh);
            // A negative determinant means the transform mirrors. Swapping two corners restores
            // the outward winding.
            bool mirrored = matrix.determinant < 0f;

            // Trailing indices that do not form a whole triangle are ignored.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = matrix.MultiplyPoint3x4(vertices[triangles[i]]);
                Vector3 b = matrix.MultiplyPoint3x4(vertices[triangles[i + 1]]);
                Vector3 c = matrix.MultiplyPoint3x4(vertices[triangles[i + 2]]);

                if (mirrored)
                {
                    Triangle(a, c, b, color);
                }
                else
                {
                    Triangle(a, b, c, color);
                }
            }

            return this;
        }

        public Bounds Bounds
        {
            get
            {
                if (vertices.Count == 0)
                {
                    return new Bounds();
                }

                // Starting from the first vertex keeps the origin out of the bounds unless the
                // model reaches it.
                var bounds = new Bounds(vertices[0], Vector3.zero);
                foreach (var vertex in vertices)
                {
                    bounds.Encapsulate(vertex);
                }
                return bounds;
            }
        }

        /// <summary>
        /// Rotates, scales and moves the whole model in place - for
        /// example standing a prefab upright and setting its size.
        /// </summary>
        public MeshBuilder Transform(Quaternion rotation, Vector3 scale, Vector3 offset)
        {
            for (int i = 0; i < vertices.Count; i++)
            {
                // Rotation comes first, so the scale acts on the rotated axes, and the offset is
                // added last.
                vertices[i] = Vector3.Scale(rotation * vertices[i], scale) + offset;
            }

            for (int t = 0; t + 2 < vertices.Count; t += 3)
            {
                Vector3 normal = Vector3.Cross(vertices[t + 1] - vertices[t], vertices[t + 2] - vertices[t]);
                // Normals are recomputed from the winding because a non-uniform scale bends the
                // old ones.
                normals[t] = normals[t + 1] = normals[t + 2] = normal.normalized;
            }

            return this;
        }

        public Mesh ToMesh(string name)
        {
            var uv = new Vector2[vertices.Count];
            var triangles = new int[vertices.Count];
            // Max(1) avoids dividing by zero for an empty palette.
            float paletteSize = Mathf.Max(1, palette.Count);

            for (int i = 0; i < uv.Length; i++)
            {
                // U points at the centre of the colour's texel. With 3 colours, index 1 maps to
                // 1.5 / 3 = 0.5.
                uv[i] = new Vector2((colorIndex[i] + 0.5f) / paletteSize, 0.5f);
                // Vertices are never shared between triangles, which keeps every face flat-shaded.
                triangles[i] = i;
            }

            var mesh = new Mesh();
            mesh.name = name;
            // With the default 16-bit index format, the model is limited to 65535 vertices.
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.uv = uv;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return ItemRegistry.Keep(mesh);
        }

        /// <summary>
        /// Material for this model. When any palette colour glows, an
        /// emission map is attached so those parts light up in the dark.
        /// </summary>
        public Material ToMaterial(string name, Shader shader, float glossiness)
        {
            var material = new Material(shader);
            material.name = name;
            material.mainTexture = PaletteTexture(name, false);

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0f);
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", glossiness);
            }

            // The emission map is added only if some part glows and the shader exposes
            // _EmissionMap.
            if (glows.Exists(delegate (float g) { return g > 0f; }) && material.HasProperty("_EmissionMap"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetTexture("_EmissionMap", PaletteTexture(name + "_glow", true));
                material.SetColor("_EmissionColor", Color.white);
            }

            return ItemRegistry.Keep(material);
        }

        /// <summary>
        /// One texel per palette colour holding the colour itself, or for
        /// the emission map the colour times its glow.
        /// </summary>
        Texture2D PaletteTexture(string name, bool glow)
        {
            // Width Max(1) keeps the texture valid even with no colours.
            var texture = new Texture2D(Mathf.Max(1, palette.Count), 1, TextureFormat.RGBA32, false);
            texture.name = name + "_palette";
            // Point filtering and clamping keep neighbouring palette colours from blending into
            // each other.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;

            for (int i = 0; i < palette.Count; i++)
            {
                // In the emission map, a glow of 0 makes a black texel, so that part gives no
                // light. Alpha is reset to 1 after the multiply.
                Color color = glow ? palette[i] * glows[i] : palette[i];
                color.a = 1f;
                texture.SetPixel(i, 0, color);
            }

            // The texture is applied without mipmaps, which would mix neighbouring texels, and
            // stays readable.
            texture.Apply(false, false);
            return ItemRegistry.Keep(texture);
        }

        static Vector3 Direction(int index, int sides, float twist)
        {
            // Example: 6 sides, index 1 gives 60° plus twist. Index == sides lands back on index
            // 0, which closes the ring.
            float angle = index / (float)sides * Mathf.PI * 2f + twist;
            return new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
        }

        static Vector3 At(Vector2 zy, float x)
        {
            // The outline's x becomes z and its y stays y, while the extrusion runs along x.
            return new Vector3(x, zy.y, zy.x);
        }
    }
}
