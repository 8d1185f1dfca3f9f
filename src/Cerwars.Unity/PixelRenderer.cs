/*
 * Draws each frame with Unity's Graphics.DrawMesh: a backdrop quad, a terrain quad, one large
 * dynamic mesh of flat coloured quads, and a second dynamic mesh of soft textured quads for fire
 * and smoke. The backdrop is generated from the map style or loaded as an image. The terrain
 * texture is re-uploaded from the map's pixels when its revision changes. The coloured quads cover
 * particles, projectiles, worms, weapons, sniper lasers and editor overlays. Draw resets both quad
 * counters and fills CPU-side vertex arrays through Quad and SoftQuad, with Line and Disc built on
 * Quad. It then uploads only the used range and queues the draws. World y grows downward, so every
 * vertex negates y.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Cerwars.Unity;

/// <summary>Batches thousands of flat primitives into shared dynamic meshes.</summary>
public sealed class PixelRenderer : System.IDisposable
{
    /// <summary>
    /// Field order must match the vertex layout declared in the constructor and InitFx: position as
    /// three floats, colour as four normalised bytes, UV as two floats. The arrays are uploaded as
    /// raw vertex data in that layout.
    /// </summary>
    private struct Vertex { public Vector3 P; public Color32 C; public Vector2 UV; }
    /// <summary>
    /// Quads per frame in the main batch. 60000 quads need 240000 vertices, beyond a 16-bit index
    /// range, which is why both meshes use UInt32 indices.
    /// </summary>
    private const int Capacity = 60000;
    private readonly Mesh mesh;
    private readonly Material material;
    private readonly Material terrainMaterial;
    private readonly Texture2D terrain;
    private readonly Texture2D background;
    private readonly Mesh terrainMesh;
    private readonly Mesh backgroundMesh;
    private readonly Material backgroundMaterial;
    /// <summary>
    /// Staging for the main batch, four vertices per quad. Only the first count*4 entries belong to
    /// the current frame.
    /// </summary>
    private readonly Vertex[] vertices = new Vertex[Capacity * 4];
    /// <summary>
    /// Quads written so far this frame. Draw resets it to zero and Quad stops adding once it
    /// reaches Capacity.
    /// </summary>
    private int count;
    /// <summary>
    /// Both start at -1, so the first Draw always uploads the terrain and builds the atmosphere.
    /// Invalidate sets the revision back to -1 to force another terrain upload.
    /// </summary>
    private int lastRevision = -1;
    private int lastStyle = -1;
    private Mesh fxMesh;
    private Material fxMaterial;
    private Texture2D softTexture;
    /// <summary>
    /// Staging for the soft fire and smoke mesh, FxCapacity quads of four vertices each.
    /// </summary>
    private readonly Vertex[] fxVertices = new Vertex[12000 * 4];
    private int fxCount;
    private const int FxCapacity = 12000;
    /// <summary>
    /// Editor drag preview, set by the caller. Draw shows a stroke for tool 1 and a rectangle for
    /// tool 2, from PreviewStart to the pointer, and nothing for any other tool value.
    /// </summary>
    public bool Preview;
    public V PreviewStart;
    public int PreviewTool;

    /// <summary>
    /// Main-batch quads written by the latest Draw, capped at Capacity.
    /// </summary>
    public int Quads => count;

    public PixelRenderer()
    {
        var shader = Resources.Load<Shader>("Pixel");
        material = new Material(shader);
        terrainMaterial = new Material(Resources.Load<Shader>("TerrainLit"));
        terrain = new Texture2D(Terrain.W, Terrain.H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        terrainMaterial.mainTexture = terrain;
        mesh = new Mesh { name = "Batched particles and worms", indexFormat = IndexFormat.UInt32 };
        mesh.MarkDynamic();
        mesh.SetVertexBufferParams(Capacity * 4, new[] { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4), new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2) });
        // The index buffer is built once for every quad slot. Quad i uses vertices 4i to 4i+3 as
        // triangles (0,1,2) and (0,2,3), matching the corner order Quad writes. Each frame only
        // the vertex data and the sub-mesh index count change.
        var indices = new int[Capacity * 6];
        for (var i = 0; i < Capacity; i++) { var v = i * 4; var j = i * 6; indices[j] = v; indices[j + 1] = v + 1; indices[j + 2] = v + 2; indices[j + 3] = v; indices[j + 4] = v + 2; indices[j + 5] = v + 3; }
        mesh.SetIndexBufferParams(indices.Length, IndexFormat.UInt32);
        mesh.SetIndexBufferData(indices, 0, 0, indices.Length, MeshUpdateFlags.Default);
        // Bounds are fixed here because every upload passes DontRecalculateBounds. The box centred
        // at (480,-270) spans 2500 units in x and y.
        mesh.bounds = new Bounds(new Vector3(480f, -270f, 0f), new Vector3(2500f, 2500f, 100f));
        // Both full-map quads share one rectangle but differ in depth. The backdrop is at z 2 and
        // the terrain at z 1, while batched quads use z 0 and fire and smoke use z -0.2.
        terrainMesh = QuadMesh(0f, 0f, Terrain.W, Terrain.H, 1f);
        backgroundMesh = QuadMesh(0f, 0f, Terrain.W, Terrain.H, 2f);
        background = new Texture2D(Terrain.W, Terrain.H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        // Builds the initial backdrop with the same gradient, ridge and hill rules as the default
        // style in Atmosphere, packed row by row.
        var bg = new uint[Terrain.W * Terrain.H];
        var rng = new System.Random(42);
        for (var y = 0; y < Terrain.H; y++)
            for (var x = 0; x < Terrain.W; x++)
            {
                // Integer division gives a stepped vertical gradient. At y 240 the colour is
                // (16+7, 22+10, 40+20) = (23, 32, 60).
                var r = 16 + y / 32; var g = 22 + y / 22; var b = 40 + y / 12;
                // The ridge height comes from two sine waves and ranges from 183 to 377. Pixels
                // with larger y lie below it and take the flat ridge colour.
                var ridge = 280f + Mathf.Sin(x * 0.009f) * 65f + Mathf.Sin(x * 0.027f) * 32f;
                if (y > ridge) { r = 30; g = 39; b = 59; }
                // A lower band at 375 plus or minus 44 overrides the ridge colour beneath it.
                if (y > 375f + Mathf.Sin(x * 0.016f) * 44f) { r = 38; g = 43; b = 65; }
                bg[y * Terrain.W + x] = Terrain.Pack(r, g, b);
            }
        // Scatters 130 single pixels in rows above 290 with a fixed seed, so the same pattern
        // appears on every run.
        for (var i = 0; i < 130; i++) { var x = rng.Next(Terrain.W); var y = rng.Next(290); bg[y * Terrain.W + x] = Terrain.Pack(80, 112, 133); }
        background.SetPixelData(bg, 0); background.Apply(false);
        backgroundMaterial = new Material(shader) { mainTexture = background };
        InitFx(shader);
    }

    /// <summary>
    /// Builds a static textured quad with its top-left corner at (x,y), size w by h, and y negated.
    /// UV (0,0) sits at that corner, so pixel row 0 of the texture lands at world y 0.
    /// </summary>
    private static Mesh QuadMesh(float x, float y, float w, float h, float z)
    {
        var m = new Mesh();
        m.vertices = new[] { new Vector3(x, -y, z), new Vector3(x + w, -y, z), new Vector3(x + w, -y - h, z), new Vector3(x, -y - h, z) };
        m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        m.colors32 = new[] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) };
        m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        return m;
    }

    /// <summary>Unpacks a colour stored with red in the lowest byte and alpha in the highest.</summary>
    public static Color32 Color(uint v) => new((byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24));

    /// <summary>
    /// Appends one filled quad centred at (x,y), rotated by angle radians. Before rotation the
    /// corners are (-w/2,-h/2), (w/2,-h/2), (w/2,h/2) and (-w/2,h/2); y is negated afterwards for
    /// the mesh. Once Capacity quads exist the call adds nothing.
    /// </summary>
    private void Quad(float x, float y, float w, float h, uint color, float angle = 0f)
    {
        if (count >= Capacity) return;
        var i = count++ * 4;
        var ca = Mathf.Cos(angle); var sa = Mathf.Sin(angle); var c = Color(color);
        for (var v = 0; v < 4; v++)
        {
            var px = (v == 1 || v == 2 ? w : -w) * 0.5f;
            var py = (v >= 2 ? h : -h) * 0.5f;
            // Batched quads carry their colour per vertex and a zero UV on every corner, unlike
            // soft quads, whose UVs span 0 to 1.
            vertices[i + v] = new Vertex { P = new Vector3(x + px * ca - py * sa, -(y + px * sa + py * ca), 0f), C = c, UV = Vector2.zero };
        }
    }

    /// <summary>
    /// Draws a rotated quad centred on the midpoint, as long as the segment and as thick as width.
    /// From (0,0) to (10,0) with width 2, it makes a 10 by 2 quad at (5,0) with angle 0.
    /// </summary>
    private void Line(V a, V b, float width, uint color)
    {
        var d = b - a; Quad((a.X + b.X) / 2, (a.Y + b.Y) / 2, d.Length, width, color, Mathf.Atan2(d.Y, d.X));
    }

    /// <summary>
    /// Fills a circle with horizontal strips 2 units tall, one every 2 units from -radius to
    /// radius, each 2*sqrt(r²-y²) wide. Radius 6 gives 7 strips, with widths 0, 8.9, 11.3, 12,
    /// 11.3, 8.9 and 0.
    /// </summary>
    private void Disc(V p, float radius, uint color)
    {
        for (var y = -radius; y <= radius; y += 2f) { var half = Mathf.Sqrt(Mathf.Max(0f, radius * radius - y * y)); Quad(p.X, p.Y + y, half * 2f, 2f, color); }
    }

    /// <summary>
    /// Regenerates the backdrop texture for a map style. Styles 1 to 4 each have their own
    /// gradient, ridge and hill colours, and any other value uses the default palette. Style 1
    /// shows the Resources image Art/MeadowBackdrop instead, whenever that image loads.
    /// </summary>
    private void Atmosphere(int style)
    {
        var bg = new uint[Terrain.W * Terrain.H]; var rng = new System.Random(42);
        for (var y = 0; y < Terrain.H; y++) for (var x = 0; x < Terrain.W; x++)
        {
            var r = 16 + y / 32; var g = 22 + y / 22; var b = 40 + y / 12;
            var ridge = 280f + Mathf.Sin(x * 0.009f) * 65f + Mathf.Sin(x * 0.027f) * 32f;
            var hill = y > 375f + Mathf.Sin(x * 0.016f) * 44f;
            if (style == 1)
            {
                r = 92 - y / 22; g = 143 - y / 17; b = 157 - y / 14;
                if (y > ridge) { r = 63; g = 100; b = 100; }
                if (hill) { r = 51; g = 78; b = 75; }
            }
            else if (style == 2)
            {
                r = 166 - y / 35; g = 126 - y / 20; b = 104 - y / 15;
                if (y > ridge) { r = 137; g = 103; b = 85; }
                if (hill) { r = 113; g = 83; b = 75; }
            }
            else if (style == 3)
            {
                r = 101 - y / 22; g = 141 - y / 22; b = 167 - y / 25;
                if (y > ridge) { r = 94; g = 123; b = 148; }
                if (hill) { r = 75; g = 103; b = 128; }
            }
            else if (style == 4)
            {
                r = 45 + y / 22; g = 24 + y / 45; b = 41 + y / 35;
                if (y > ridge) { r = 61; g = 32; b = 45; }
                if (hill) { r = 74; g = 36; b = 43; }
            }
            else
            {
                if (y > ridge) { r = 30; g = 39; b = 59; }
                if (hill) { r = 38; g = 43; b = 65; }
            }
            bg[y * Terrain.W + x] = Terrain.Pack(r, g, b);
        }
        // Reseeding puts the scattered pixels of styles 0 and 4 in the same places on every
        // rebuild. Other styles instead get a filled circle of radius 22 (22 squared is 484)
        // centred at (757,87), in a paler colour for style 3.
        rng = new System.Random(42);
        if (style == 0 || style == 4)
            for (var i = 0; i < 130; i++) bg[rng.Next(290) * Terrain.W + rng.Next(Terrain.W)] = Terrain.Pack(80, 112, 133);
        else
            for (var y = 65; y < 110; y++) for (var x = 735; x < 780; x++)
                    if ((x - 757) * (x - 757) + (y - 87) * (y - 87) < 484) bg[y * Terrain.W + x] = style == 3 ? Terrain.Pack(217, 229, 217) : Terrain.Pack(237, 212, 152);
        background.SetPixelData(bg, 0); background.Apply(false);
        lastStyle = style;
        // Style 1 samples the loaded image with v flipped (scale -1, offset 1). The generated
        // texture is sampled unflipped, matching the terrain quad's UVs.
        var img = style == 1 ? Resources.Load<Texture2D>("Art/MeadowBackdrop") : null;
        backgroundMaterial.mainTexture = img != null ? img : background;
        backgroundMaterial.mainTextureScale = img != null ? new Vector2(1f, -1f) : Vector2.one;
        backgroundMaterial.mainTextureOffset = img != null ? new Vector2(0f, 1f) : Vector2.zero;
    }

    /// <summary>Builds the soft round sprite and the mesh used for fire and smoke.</summary>
    private void InitFx(Shader shader)
    {
        // Builds the soft sprite. Alpha falls off as (1-d)^1.6, where d is the distance from the
        // centre scaled so the inscribed circle's edge is 1. At d 0.5 alpha is about 84; at the
        // edge and in the corners it is 0. Centring on 31.5 keeps the falloff symmetric across the
        // 64 pixels.
        softTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[64 * 64];
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
            {
                var dx = (x - 31.5f) / 31.5f; var dy = (y - 31.5f) / 31.5f;
                var d = Mathf.Sqrt(dx * dx + dy * dy); var a = (byte)(Mathf.Pow(Mathf.Max(0f, 1f - d), 1.6f) * 255);
                pixels[y * 64 + x] = new Color32(255, 255, 255, a);
            }
        softTexture.SetPixels32(pixels); softTexture.Apply(false);
        fxMaterial = new Material(shader) { mainTexture = softTexture };
        fxMesh = new Mesh { name = "Animated fire and smoke", indexFormat = IndexFormat.UInt32 };
        fxMesh.MarkDynamic();
        fxMesh.SetVertexBufferParams(FxCapacity * 4, new[] { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4), new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2) });
        // Uses the same shared quad index pattern as the main batch, sized for FxCapacity.
        var indices = new int[FxCapacity * 6];
        for (var i = 0; i < FxCapacity; i++) { var v = i * 4; var j = i * 6; indices[j] = v; indices[j + 1] = v + 1; indices[j + 2] = v + 2; indices[j + 3] = v; indices[j + 4] = v + 2; indices[j + 5] = v + 3; }
        fxMesh.SetIndexBufferParams(indices.Length, IndexFormat.UInt32);
        fxMesh.SetIndexBufferData(indices, 0, 0, indices.Length, MeshUpdateFlags.Default);
        // Fixed bounds at the soft-quad depth, needed because uploads skip bounds recalculation.
        fxMesh.bounds = new Bounds(new Vector3(480f, -270f, -0.2f), new Vector3(2500f, 2500f, 100f));
    }

    /// <summary>
    /// Appends an unrotated soft quad centred on p, with UVs covering the whole soft texture. sway
    /// moves only the two top corners (smaller world y) sideways, leaning the quad while its base
    /// stays put. Beyond FxCapacity the call adds nothing.
    /// </summary>
    private void SoftQuad(V p, float width, float height, uint color, float sway = 0f)
    {
        if (fxCount >= FxCapacity) return;
        var i = fxCount++ * 4; var c = Color(color);
        for (var v = 0; v < 4; v++)
        {
            var px = (v == 1 || v == 2 ? width : -width) * 0.5f;
            var py = (v >= 2 ? height : -height) * 0.5f;
            fxVertices[i + v] = new Vertex { P = new Vector3(p.X + px + (v < 2 ? sway : 0f), -p.Y - py, -0.2f), C = c,
                UV = new Vector2(v == 1 || v == 2 ? 1f : 0f, v < 2 ? 0f : 1f) };
        }
    }

    /// <summary>
    /// Replaces the alpha byte and keeps red, green and blue. For example, 0xff255cff with alpha
    /// 0.2 becomes 0x33255cff, since 0.2 × 255 truncates to 51.
    /// </summary>
    private static uint Opacity(uint color, float alpha) => (color & 0x00ffffff) | ((uint)(Mathf.Clamp01(alpha) * 255f) << 24);

    /// <summary>Layered soft fire: wide orange glow, orange body, pale yellow core and a flickering tongue.</summary>
    private void Flame(V p, float size, float life, float seed)
    {
        // Uses unscaled time, so flames keep animating when the time scale changes.
        var t = Time.unscaledTime;
        // Combines two sines at different speeds into sway, up to half the size in either
        // direction.
        var sway = Mathf.Sin(t * 13f + seed) * size * 0.35f + Mathf.Sin(t * 23f + seed * 2f) * size * 0.15f;
        // fade is full once life reaches 1/3. At life 0.1 it is 0.3, so the glow layer's alpha
        // becomes 0.06 of 255, which truncates to 15.
        var fade = Mathf.Clamp01(life * 3f);
        var pulse = 1f + Mathf.Sin(t * 19f + seed) * 0.16f;
        // Layers are appended widest and faintest first and the pale core last. Each layer takes a
        // different share of the sway.
        SoftQuad(p + new V(0f, -size * 0.4f), size * 5f, size * 4f, Opacity(0xff255cff, 0.2f * fade), sway);
        SoftQuad(p + new V(sway * 0.3f, -size * 0.6f), size * 2.2f, size * 3.8f * pulse, Opacity(0xff224aff, 0.92f * fade), sway);
        SoftQuad(p + new V(sway * 0.45f, -size * 0.3f), size * 1.55f, size * 2.8f, Opacity(0xff32a7ff, 0.96f * fade), sway * 0.8f);
        SoftQuad(p + new V(0f, size * 0.15f), size * 0.9f, size * 1.6f, Opacity(0xffa3ecff, 0.98f * fade), sway * 0.3f);
        // Adds a small tongue above the flame only while sin(seed + 6t) exceeds 0.3, so it appears
        // and vanishes over time.
        if (Mathf.Sin(seed + t * 6f) > 0.3f) SoftQuad(p + new V(sway, -size * 2f), size * 0.55f, size * 1.3f, Opacity(0xff66bfff, 0.7f * fade), sway * 0.4f);
    }

    /// <summary>A single soft smoke puff drifting sideways.</summary>
    private void Smoke(Particle p)
    {
        // A puff stays fully opaque while Life is 2 or more and fades linearly below that. Its
        // sideways drift of up to 3 units depends on time and the puff's height, so puffs at
        // different y sway out of step.
        var fade = Mathf.Clamp01(p.Life * 0.5f);
        var drift = p.P + new V(Mathf.Sin(Time.unscaledTime * 2f + p.P.Y * 0.12f) * 3f, 0f);
        SoftQuad(drift, p.Size * 2f, p.Size * 2.4f, Opacity(0xff5d5e60, fade));
    }

    /// <summary>
    /// Uploads only the fxCount quads written this frame and limits the sub-mesh to fxCount*6
    /// indices, so vertices left over from earlier frames are never drawn. Returns at once when no
    /// soft quad was added.
    /// </summary>
    private void FlushFx()
    {
        if (fxCount == 0) return;
        fxMesh.SetVertexBufferData(fxVertices, 0, 0, fxCount * 4, 0, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
        fxMesh.subMeshCount = 1; fxMesh.SetSubMesh(0, new SubMeshDescriptor(0, fxCount * 6), MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
        Graphics.DrawMesh(fxMesh, Matrix4x4.identity, fxMaterial, 0);
    }

    /// <summary>
    /// Scales red, green and blue by multiplier and repacks them with Terrain.Pack; the input alpha
    /// is not carried over. Worm bodies use 0.63 for the dark underside, 0.78 for the belly lines
    /// and 1.2 for the highlight.
    /// </summary>
    private static uint Shade(uint color, float multiplier)
    => Terrain.Pack((int)((color & 255) * multiplier), (int)(((color >> 8) & 255) * multiplier), (int)(((color >> 16) & 255) * multiplier));

    /// <summary>Places one part along the aim axis, mirrored when aiming left.</summary>
    private void GunPart(V origin, V axis, float x, float y, float width, float height, uint color)
    {
        // The normal is flipped when aiming left, which mirrors the parts. Aiming right along
        // (1,0) gives normal (0,1). Aiming left along (-1,0) gives (0,-1), flipped to (0,1). A
        // positive y offset therefore stays below the aim line on both sides instead of crossing
        // above it.
        var normal = new V(-axis.Y, axis.X) * (axis.X < 0f ? -1 : 1);
        var p = origin + axis * x + normal * y;
        Quad(p.X, p.Y, width, height, color, Mathf.Atan2(axis.Y, axis.X));
    }

    private void DrawWeapon(Worm worm, Weapon weapon)
    {
        // Assembles each weapon from GunPart rectangles placed along the aim from a shoulder point
        // 1 unit below the worm centre. muzzle is the distance along the aim where the flash sits.
        // It stays at 15 for any kind the switch does not handle.
        var aim = V.Angle(worm.Aim); var shoulder = worm.P + new V(0f, 1f); var muzzle = 15f;
        var wood = 0xffa9b3b8u; var deep = 0xff35363bu; var steel = 0xff42698eu; var dark = 0xff171c23u;
        // flash holds while the worm's cooldown is still above the weapon cooldown minus 0.065,
        // and never below 0.008. For a 0.5 cooldown, flash shows while worm.Cooldown exceeds
        // 0.435; for 0.05 the threshold is 0.008.
        var t = Time.unscaledTime; var flash = worm.Cooldown > 0f && worm.Cooldown > Mathf.Max(0.008f, weapon.Cooldown - 0.065f);
        // Stock parts shared by every weapon, drawn before the kind-specific parts.
        GunPart(shoulder, aim, 4, 1, 8, 5, dark); GunPart(shoulder, aim, 3, 0, 7, 3, wood);
        switch (weapon.Kind)
        {
            case Shot.Minigun:
                GunPart(shoulder, aim, 0, 1, 8, 4, steel); GunPart(shoulder, aim, 12, -1, 19, 3, deep); GunPart(shoulder, aim, 12, -2, 19, .7f, wood);
                GunPart(shoulder, aim, 9, 2, 7, 3, steel); for (var i = 0; i < 4; i++) GunPart(shoulder, aim, 6 + i * 2, 2, 1, 3, dark);
                muzzle = 22; break;
            case Shot.Rocket: case Shot.Airstrike:
                GunPart(shoulder, aim, 7, 0, 22, 7, dark); GunPart(shoulder, aim, 7, -.5f, 21, 5, weapon.Kind == Shot.Rocket ? 0xff53756bu : 0xff8b666fu);
                GunPart(shoulder, aim, 17, 0, 2, 7, wood); GunPart(shoulder, aim, -4, 0, 2, 8, deep); GunPart(shoulder, aim, 8, -4, 5, 2, wood);
                GunPart(shoulder, aim, 19, 0, 3, 3, 0xff3e67ceu); muzzle = 22; break;
            case Shot.Grenade: case Shot.Cluster: case Shot.Nuke:
                var body = shoulder + aim * 6; Disc(body, 4.5f, weapon.Kind == Shot.Nuke ? 0xff3fcae9u : 0xff507762u);
                GunPart(shoulder, aim, 6, -5, 3, 2, wood); GunPart(shoulder, aim, 8, -3, 1, 4, deep); GunPart(shoulder, aim, 5, 0, 1, 7, deep);
                GunPart(shoulder, aim, 6, 1, 7, 1, weapon.Kind == Shot.Cluster ? 0xff409bf1u : deep); muzzle = 10; break;
            case Shot.Mortar:
                GunPart(shoulder, aim, 4, 0, 9, 6, 0xff5c676bu); GunPart(shoulder, aim, 15, 0, 16, 5, dark);
                // Three thin strips move across the barrel by up to 2 units, with their phases
                // about a third of a turn apart.
                for (var i = 0; i < 3; i++) GunPart(shoulder, aim, 15, Mathf.Sin(t * 35f + i * 2.09f) * 2, 16, .65f, wood);
                GunPart(shoulder, aim, 19, 0, 2, 6, deep); GunPart(shoulder, aim, 3, 5, 8, 6, 0xff3e5261u); muzzle = 24; break;
            case Shot.Rail:
                GunPart(shoulder, aim, 1, 2, 10, 4, steel); GunPart(shoulder, aim, 16, 0, 24, 2, deep);
                GunPart(shoulder, aim, 15, -1, 23, .5f, wood); GunPart(shoulder, aim, 6, -4, 9, 3, dark);
                GunPart(shoulder, aim, 7, -5, 8, 1, wood); GunPart(shoulder, aim, 11, -4, 1, 2, 0xff4b50d7u); muzzle = 29; break;
            case Shot.Homing:
                GunPart(shoulder, aim, 6, 0, 13, 5, 0xffa8aba8u); GunPart(shoulder, aim, 13, -1, 7, 3, deep); GunPart(shoulder, aim, 16, 0, 2, 5, 0xffecdb59u);
                for (var i = 0; i < 3; i++) GunPart(shoulder, aim, 3 + i * 3, 0, 1, 3, 0xffeddb54u); muzzle = 18; break;
            case Shot.Fire:
                GunPart(shoulder, aim, 4, 4, 7, 8, 0xff3b49adu); GunPart(shoulder, aim, 5, 3, 4, 7, 0xff617ee1u);
                GunPart(shoulder, aim, 12, -1, 16, 3, deep); GunPart(shoulder, aim, 20, -1, 3, 4, wood); GunPart(shoulder, aim, 9, 1, 2, 5, 0xff467fb4u); muzzle = 22; break;
            case Shot.Laser:
                GunPart(shoulder, aim, 6, 0, 10, 7, 0xff4297cbu);
                for (var i = 0; i < 6; i++) GunPart(shoulder, aim, 12 + i * 1.6f, 0, 2, 7 - i, i % 2 == 0 ? wood : deep);
                muzzle = 23; break;
            case Shot.Poison:
                GunPart(shoulder, aim, 7, 2, 11, 3, 0xff3b6d68u); GunPart(shoulder, aim, 7, 0, 6, 2, 0xff588c89u); GunPart(shoulder, aim, 8, -2, 2, 1, 0xff4860dbu);
                muzzle = 12; break;
            case Shot.Builder:
                GunPart(shoulder, aim, 5, 0, 13, 5, 0xff7a9181u); GunPart(shoulder, aim, 6, 5, 7, 7, 0xffb6d48bu); GunPart(shoulder, aim, 6, 5, 4, 5, 0xffd3e9bdu);
                GunPart(shoulder, aim, 15, 0, 8, 3, deep); muzzle = 20; break;
            case Shot.Bouncer:
                GunPart(shoulder, aim, 9, 0, 12, 6, 0xff8e6683u); Disc(shoulder + aim * 13, 4, 0xffff9dddu); Disc(shoulder + aim * 13, 2, 0xffc14a99u); muzzle = 19; break;
            case Shot.Drill:
                GunPart(shoulder, aim, 10, 0, 15, 3, deep); GunPart(shoulder, aim, 5, 5, 6, 8, 0xff3c7d4du); GunPart(shoulder, aim, 5, 4, 4, 5, 0xff72cf77u);
                GunPart(shoulder, aim, 17, 0, 2, 5, 0xff72cf77u); muzzle = 19; break;
            case Shot.Ice:
                GunPart(shoulder, aim, 8, 0, 14, 5, 0xffb8b89au);
                for (var i = 0; i < 4; i++) GunPart(shoulder, aim, 8 + i * 3, 0, 1, 7 - i, 0xffffd48cu); muzzle = 19; break;
            case Shot.Shotgun:
                GunPart(shoulder, aim, 9, 0, 17, 8, 0xff667772u); GunPart(shoulder, aim, 18, 0, 3, 9, wood);
                GunPart(shoulder, aim, 6, 5, 2, 7, deep); GunPart(shoulder, aim, 4, 8, 8, 2, deep); muzzle = 21; break;
            case Shot.Flak: case Shot.Shrapnel:
                GunPart(shoulder, aim, 5, 0, 10, 7, 0xff546a83u);
                for (var i = 0; i < 3; i++) GunPart(shoulder, aim, 15, (i - 1) * 2, 14, 1.5f, i == 1 ? wood : deep);
                GunPart(shoulder, aim, 5, 6, 8, 5, 0xff3f82bau); muzzle = 23; break;
            case Shot.Heal:
                GunPart(shoulder, aim, 6, 0, 11, 9, 0xffd3e6dfu); GunPart(shoulder, aim, 6, 0, 3, 7, 0xff4f4ed8u);
                GunPart(shoulder, aim, 6, 0, 7, 3, 0xff4f4ed8u); muzzle = 11; break;
            case Shot.Vampire:
                GunPart(shoulder, aim, 6, 0, 11, 6, deep);
                for (var i = 0; i < 4; i++) GunPart(shoulder, aim, 5 + i * 3, 0, 1.5f, 8, 0xffd6a6edu);
                GunPart(shoulder, aim, 17, 0, 3, 4, 0xffffd6ecu); muzzle = 20; break;
            case Shot.Teleport:
                GunPart(shoulder, aim, 10, 0, 19, 2, wood); GunPart(shoulder, aim, 7, 0, 7, 4, 0xff4640a9u);
                GunPart(shoulder, aim, 1, 0, 1, 6, wood); GunPart(shoulder, aim, 21, 0, 5, 1, 0xffb4b7b5u); muzzle = 24; break;
            case Shot.Bullet:
                GunPart(shoulder, aim, 8, -1, 11, 4, 0xff444b52u); GunPart(shoulder, aim, 8, -3, 11, .7f, wood);
                GunPart(shoulder, aim, 4, 4, 4, 7, dark); GunPart(shoulder, aim, 13, -1, 2, 3, dark); muzzle = 15; break;
            case Shot.Mine:
                GunPart(shoulder, aim, 5, 0, 9, 8, deep); GunPart(shoulder, aim, 6, -1, 5, 3, 0xff8db68cu); GunPart(shoulder, aim, 1, -7, 1, 9, wood);
                muzzle = 12; break;
        }
        // A part drawn last, over every weapon.
        GunPart(shoulder, aim, 2, 3, 4, 3, 0xffa3cbb1u);
        // The listed kinds get no muzzle flash even while flash is true.
        if (flash && weapon.Kind != Shot.Heal && weapon.Kind != Shot.Vampire && weapon.Kind != Shot.Poison && weapon.Kind != Shot.Grenade && weapon.Kind != Shot.Cluster && weapon.Kind != Shot.Nuke)
        {
            var flashMuzzle = shoulder + aim * muzzle;
            // Flash length is 7 for the minigun, 9 for the rail and 4 otherwise. It sets both the
            // flash offset past the muzzle and its size.
            var length = weapon.Kind == Shot.Minigun ? 7 : weapon.Kind == Shot.Rail ? 9 : 4;
            GunPart(shoulder, aim, muzzle + length * .4f, 0, length * 1.5f, 3, 0x9993dfffu); GunPart(shoulder, aim, muzzle + length * .2f, 0, length, 1.5f, 0xffd6f3ffu);
            Quad(flashMuzzle.X, flashMuzzle.Y, 3, 3, weapon.Color);
        }
    }

    private void SniperLaser(World world, Worm worm)
    {
        // The beam starts 13 units ahead of the worm, and the map ray is cast up to 1200 units
        // along the aim.
        var aim = V.Angle(worm.Aim); var start = worm.P + aim * 13f;
        var blocked = world.Map.Ray(start, start + aim * 1200f, out var hit);
        var length = (hit - start).Length;
        // Living, connected worms other than the shooter cut the beam when they lie ahead of it,
        // before its current end, and within 6 units of the line. The beam then stops 5 units
        // short of them. Because the test uses the current length, each match can only shorten the
        // beam.
        foreach (var other in world.Worms)
            if (other.Id != worm.Id && other.Hp > 0 && other.Connected)
            {
                var offset = other.P - start; var along = V.Dot(offset, aim);
                if (along > 0f && along < length && (offset - aim * along).Length < 6f)
                { length = Mathf.Max(0f, along - 5f); hit = start + aim * length; blocked = true; }
            }
        var t = Time.unscaledTime; var normal = new V(-aim.Y, aim.X);
        // Splits the beam into roughly 8-unit segments, at least one; a 100-unit beam gives 13.
        // Each segment gets its own noise-driven alpha.
        var segments = Mathf.Max(1, Mathf.CeilToInt(length / 8f));
        for (var i = 0; i < segments; i++)
        {
            var from = (float)i / segments; var to = (i + 1f) / segments;
            var a = start + aim * (length * from); var b = start + aim * (length * to); var mid = (a + b) * 0.5f;
            var haze = world.Map.Style == 1 || world.Map.Style == 3 ? 0.55f : 0.28f;
            var noise = Mathf.PerlinNoise(mid.X * 0.018f + t * 0.055f, mid.Y * 0.013f - t * 0.035f);
            var shimmer = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(mid.X * 0.039f - t * 0.7f + Mathf.Sin(mid.Y * 0.019f - t * 0.4f))), 5f) * 0.55f;
            // Segment alpha is strength times a falloff that drops to 0.52 at the far end, scaled
            // to at most 170. With strength 0.5 at from 0.5 the falloff is 0.76, so alpha is 0.38
            // × 170, which truncates to 64.
            var strength = 0.08f + noise * haze + shimmer;
            var falloff = 1f - from * 0.48f;
            var alpha = (byte)(Mathf.Clamp01(strength * falloff) * 170f);
            var red = 0x003438ffu;
            // Three stacked lines: a wide haze at alpha/7, a middle line at alpha/2 and a thin
            // core at alpha+35, which is at most 205. For alpha 64 they are 9, 32 and 99.
            Line(a, b, 3.3f + shimmer * 4f, red | (uint)(alpha / 7 << 24));
            Line(a, b, 1.2f, red | (uint)(alpha / 2 << 24));
            Line(a, b, 0.42f, red | (alpha + 35u) << 24);
            // On every third segment where the noise exceeds 0.39, a mote is placed off the beam
            // along its normal, wobbling over time.
            if (i % 3 == 0 && noise > 0.39f)
            {
                var wobble = Mathf.Sin(t * 1.2f + i * 2.4f) * (1f + shimmer * 5f);
                var mote = mid + normal * wobble;
                Quad(mote.X, mote.Y, 0.7f + shimmer, 0.7f + shimmer, red | (uint)(alpha / 2 << 24));
            }
        }
        // A pulsing marker is drawn at the end point only when the map ray or a worm stopped the
        // beam.
        if (blocked)
        {
            var pulse = 1f + Mathf.Sin(t * 13f) * 0.1f;
            Disc(hit, 3.5f * pulse, 0x193b35ffu); Disc(hit, 1.3f, 0xb95050ffu); Quad(hit.X, hit.Y, 0.8f, 0.8f, 0xffb7c0ffu);
        }
    }

    /// <summary>
    /// Call once per rendered frame. Graphics.DrawMesh queues meshes for the current frame only.
    /// The backdrop and terrain are re-queued every call, and the batches are rebuilt from scratch
    /// each time.
    /// </summary>
    public void Draw(World world, int player, bool editor, V pointer, float brush, byte paint)
    {
        // The backdrop is regenerated only when the map style differs from the last one built.
        if (lastStyle != world.Map.Style) Atmosphere(world.Map.Style);
        if (lastRevision != world.Map.Revision)
        {
            terrain.SetPixelData(world.Map.Pixels, 0); terrain.Apply(false); lastRevision = world.Map.Revision;
        }
        Graphics.DrawMesh(backgroundMesh, Matrix4x4.identity, backgroundMaterial, 0);
        Graphics.DrawMesh(terrainMesh, Matrix4x4.identity, terrainMaterial, 0);
        // Resetting the counters here discards last frame's quads. Everything appended below
        // belongs to this frame.
        count = 0; fxCount = 0;
        for (var i = 0; i < world.ParticleCount; i++)
        {
            // Kind 3 particles become flames, with the seed taken from x so neighbouring flames
            // flicker out of step. Kind 4 becomes smoke, and any other kind a plain square of its
            // size and colour.
            var p = world.Particles[i]; switch (p.Kind) { case 3: Flame(p.P, p.Size, p.Life, p.P.X * .17f); break;
            case 4: Smoke(p); break; default: Quad(p.P.X, p.P.Y, p.Size, p.Size, p.Color); break; }
        }
        for (var s = 0; s < world.ShotCount; s++)
        {
            // Projectiles are 5 units when the blast exceeds 9 and 2 otherwise. Builder and poison
            // shots override this with 9 and 6.
            var prj = world.Projectiles[s]; var weapon = Weapon.All[prj.Weapon]; var size = weapon.Blast > 9 ? 5 : 2;
            if (weapon.Kind == Shot.Builder) size = 9; if (weapon.Kind == Shot.Poison) size = 6;
            // A moving shot gets a short trail behind it, against its velocity. ANDing the colour
            // with 0x88ffffff lowers an opaque alpha of 0xff to 0x88.
            if (!prj.Landed) { var tail = prj.P - prj.Velocity.Unit * (weapon.Kind == Shot.Minigun ? 4 : 9); Line(tail, prj.P, weapon.Kind == Shot.Homing ? 2 : 1, weapon.Color & 0x88ffffff); }
            // Fire shots render as a flame that grows with Age. Its life term falls from 0.7 and
            // never goes below 0.05.
            if (weapon.Kind == Shot.Fire) Flame(prj.P, 6f + prj.Age * 4f, Mathf.Max(.05f, .7f - prj.Age), prj.Age * 11f);
            else Quad(prj.P.X, prj.P.Y, size, size, weapon.Color);
            // A landed builder shot shows a bar above it that shrinks from 10 units to 0 as Still
            // goes from 0 to 6.
            if (weapon.Kind == Shot.Builder && prj.Landed) Quad(prj.P.X, prj.P.Y - 7, 10 * (1 - prj.Still / 6f), 1, 0xffdec96au);
        }
        foreach (var w in world.Worms) if (w.Hp > 0 && w.Connected)
        {
            // Body colour depends on team parity and is overridden while the worm is frozen.
            var color = w.Team % 2 == 0 ? 0xffacdf6cu : 0xff8e92f1u; if (w.Freeze > 0) color = 0xffffd689u;
            // While invulnerable, the worm blinks: for 8 of every 18 ticks its alpha is masked
            // down to at most 0x99.
            if (w.Invulnerable > 0f && world.Tick % 18 < 8) color &= 0x99ffffff;
            if (w.Roped) { Line(w.P, w.Anchor, 1f, 0xffdcd2b9u); Quad(w.Anchor.X, w.Anchor.Y, 4, 4, 0xffeaffbcu); }
            // The sniper laser is appended before the body, so the body quads follow it in the
            // batch.
            if (Weapon.All[w.WeaponId(world.Rules.Training)].Kind == Shot.Rail) SniperLaser(world, w);
            Quad(w.P.X, w.P.Y + 6, 16, 3, 0x8827201du);
            Disc(w.P + new V(0, 2), 6, Shade(color, .63f)); Disc(w.P + new V(-1, -2), 5.2f, color); Disc(w.P + new V(-1.8f, -4), 3.5f, Shade(color, 1.2f));
            for (var d = 0; d < 3; d++) Quad(w.P.X - 1, w.P.Y + d * 2, 7 - d, 1, Shade(color, .78f));
            // The eye sits on the side the aim faces, judged by the sign of cos(aim).
            var facing = System.Math.Cos(w.Aim) >= 0 ? 1 : -1; Quad(w.P.X + facing * 3, w.P.Y - 3, 4, 4, 0xfff7f7edu); Quad(w.P.X + facing * 4, w.P.Y - 3, 1.5f, 2.5f, 0xff32202eu);
            DrawWeapon(w, Weapon.All[w.WeaponId(world.Rules.Training)]);
            if (w.Poison > 0) Quad(w.P.X - 7, w.P.Y - 5, 2, 2, 0xff72ff93u);
            // The health fill is shifted left by half its missing width so its left edge lines up
            // with the 21-unit background. At 50 hp the fill is 10.5 wide, shifted 5.25 left, and
            // both start at x-10.5.
            Quad(w.P.X, w.P.Y - 15, 21, 3, 0xff382c3eu); Quad(w.P.X - (21 - 21 * w.Hp / 100f) / 2, w.P.Y - 15, 21 * w.Hp / 100f, 2, color);
            if (w.Id == player)
            {
                // The bobbing arrow and the crosshair 33 units along the aim appear only for the
                // local player. In turn mode they also require that player to be active.
                if (!world.Rules.Turns || world.Active == player)
                {
                    var arrow = w.P.Y - 26 + Mathf.Sin(Time.unscaledTime * 5f) * 2f;
                    Quad(w.P.X, arrow, 5, 2, 0xffacdf6cu); Quad(w.P.X, arrow + 2, 3, 2, 0xffacdf6cu);
                    var target = w.P + V.Angle(w.Aim) * 33; Line(target + new V(-4, 0), target + new V(4, 0), 1f, 0xfff1e9cfu); Line(target + new V(0, -4), target + new V(0, 4), 1f, 0xfff1e9cfu);
                }
            }
        }
        // Border outline drawn as four 2-unit lines through (1,1), (959,1), (959,539) and (1,539).
        if (world.Map.Border)
        { Line(new V(1, 1), new V(959, 1), 2, 0xff807c62u); Line(new V(959, 1), new V(959, 539), 2, 0xff807c62u); Line(new V(959, 539), new V(1, 539), 2, 0xff807c62u); Line(new V(1, 539), new V(1, 1), 2, 0xff807c62u); }
        if (editor)
        {
            if (Preview)
            {
                // Paint 0 previews in a fixed translucent colour. Other paints use Terrain.Color
                // at the pointer with its alpha replaced by 0x99.
                var now = paint == 0 ? 0x774b5befu : Terrain.Color(paint, (int)pointer.X, (int)pointer.Y, world.Map.Style) & 0x00ffffffu | 0x99000000u;
                // Tool 1 previews a thick stroke whose discs at both ends round it off, plus a
                // thin guide line.
                if (PreviewTool == 1) { Line(PreviewStart, pointer, brush * 2, now); Disc(PreviewStart, brush, now); Disc(pointer, brush, now); Line(PreviewStart, pointer, 1f, 0xffd2f1c5u); }
                else if (PreviewTool == 2)
                {
                    // Tool 2 normalises the two drag corners into min and max. The filled quad is
                    // 1 larger on each axis so both end pixels are covered.
                    var a = new V(Mathf.Min(PreviewStart.X, pointer.X), Mathf.Min(PreviewStart.Y, pointer.Y)); var b = new V(Mathf.Max(PreviewStart.X, pointer.X), Mathf.Max(PreviewStart.Y, pointer.Y));
                    Quad((a.X + b.X) / 2, (a.Y + b.Y) / 2, b.X - a.X + 1, b.Y - a.Y + 1, now);
                    Line(a, new V(b.X, a.Y), 1f, 0xffd2f1c5u); Line(new V(b.X, a.Y), b, 1f, 0xffd2f1c5u); Line(b, new V(a.X, b.Y), 1f, 0xffd2f1c5u); Line(new V(a.X, b.Y), a, 1f, 0xffd2f1c5u);
                }
            }
            // Each spawn point is marked with a cross.
            foreach (var s in world.Map.Spawns) { Line(s + new V(-6, 0), s + new V(6, 0), 2f, 0xffa2ffc2u); Line(s + new V(0, -6), s + new V(0, 6), 2f, 0xffa2ffc2u); }
            // The brush outline is 50 single-unit dots on a circle of radius brush, in a different
            // colour when paint is 2.
            for (var i = 0; i < 50; i++) { var a = i * Mathf.PI * 2 / 50f; Quad(pointer.X + Mathf.Cos(a) * brush, pointer.Y + Mathf.Sin(a) * brush, 1, 1, paint == 2 ? 0xffb6c3d7u : 0xffa2ffc2u); }
        }
        // Uploads only the quads written this frame and limits the sub-mesh to count*6 indices. No
        // draw is queued when nothing was added.
        if (count > 0)
        {
            mesh.SetVertexBufferData(vertices, 0, 0, count * 4, 0, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
            mesh.subMeshCount = 1; mesh.SetSubMesh(0, new SubMeshDescriptor(0, count * 6), MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
            Graphics.DrawMesh(mesh, Matrix4x4.identity, material, 0);
        }
        // The soft fire and smoke batch is queued after the main batch.
        FlushFx();
    }

    /// <summary>
    /// Forces the next Draw to re-upload the terrain pixels even if the revision is unchanged.
    /// </summary>
    public void Invalidate() => lastRevision = -1;

    /// <summary>
    /// Destroys the meshes, materials and textures created by the constructor and InitFx.
    /// </summary>
    public void Dispose()
    { foreach (var o in new Object[] { mesh, material, terrainMaterial, backgroundMaterial, terrain, background, terrainMesh, backgroundMesh, fxMesh, fxMaterial, softTexture }) Object.Destroy(o); }
}
