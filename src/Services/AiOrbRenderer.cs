/*
 * Draws an animated sphere of glowing dots with two tilted dot rings into a BGRA byte buffer,
 * entirely on the CPU. The constructor fixes the unit-sphere points, the ring angles and a set of
 * precomputed blurred sprites. Each Render call clears a float RGB accumulator, then deforms,
 * rotates and perspective-projects every dot. Splat adds one sprite per dot, so overlapping dots
 * sum into brighter areas. A final pass converts the accumulator into Pixels, which callers read
 * after Render returns; the same buffer is overwritten every frame.
 */
namespace EvteTo.Desktop.Services;

/// <summary>
/// Logo 3D "orb de IA" em pontos: pontilhismo com brilho acumulado,
/// renderizado em CPU, com anéis equatoriais orbitais de pontos.
/// </summary>
public sealed class AiOrbRenderer : IDotVisual
{
    private const int SpriteRadius = 4;
    private const int SpriteLevels = 6;
    private const float Bpm = 112f;

    /// <summary>
    /// Side of the square frame in pixels; both _accum and Pixels are sized size*size.
    /// </summary>
    private readonly int _size;
    private readonly float[] _px;
    private readonly float[] _py;
    private readonly float[] _pz;
    private readonly float[] _seed;
    /// <summary>
    /// Start angles for both rings: entries 0..ringDots-1 belong to ring 0 and
    /// ringDots..2*ringDots-1 to ring 1. _ringJitter uses the same layout.
    /// </summary>
    private readonly float[] _ringAngle;
    private readonly float[] _ringJitter;
    private readonly int _ringCount;
    /// <summary>
    /// Three floats (R, G, B) per pixel holding unbounded sums; values above 1.0 only saturate when
    /// converted to bytes.
    /// </summary>
    private readonly float[] _accum;
    /// <summary>
    /// One (2*SpriteRadius+1)² kernel per brightness level, so 9×9 floats each with radius 4.
    /// </summary>
    private readonly float[][] _sprites = new float[SpriteLevels][];

    public int DotCount => _px.Length;
    public byte[] Pixels { get; }
    public int Size => _size;

    public AiOrbRenderer(int size, int points = 2600, int ringDots = 240, int seed = 181)
    {
        _size = size;
        _accum = new float[size * size * 3];
        Pixels = new byte[size * size * 4];

        var rnd = new Random(seed);
        _px = new float[points]; _py = new float[points]; _pz = new float[points];
        _seed = new float[points];
        // Golden angle (about 2.39996 rad). Stepping longitude by it while y steps evenly spreads
        // the points almost uniformly over the sphere.
        double golden = Math.PI * (3 - Math.Sqrt(5));
        for (int i = 0; i < points; i++)
        {
            // y runs from near 1 down to near -1, and r is the radius of that latitude circle, so
            // every point lies on the unit sphere; with 2600 points, i=0 gives y≈0.99962.
            double y = 1 - (i + 0.5) / points * 2;
            double r = Math.Sqrt(1 - y * y);
            double th = golden * i;
            _px[i] = (float)(Math.Cos(th) * r);
            _py[i] = (float)y;
            _pz[i] = (float)(Math.Sin(th) * r);
            // The fixed seed makes the sparkle seeds and the ring layout repeat identically on
            // every run.
            _seed[i] = (float)rnd.NextDouble();
        }
        _ringCount = ringDots;
        _ringAngle = new float[ringDots * 2];
        _ringJitter = new float[ringDots * 2];
        for (int i = 0; i < ringDots * 2; i++)
        {
            _ringAngle[i] = (float)(rnd.NextDouble() * Math.PI * 2);
            _ringJitter[i] = (float)(rnd.NextDouble() - 0.5);
        }

        // Sprites gaussianos discretos (nivel 0..5): intensidade brilho se acumula.
        int d = SpriteRadius * 2 + 1;
        for (int lv = 0; lv < SpriteLevels; lv++)
        {
            // Each level is a narrow core plus a 0.15-weighted wide halo, and both widen with
            // level: level 0 uses σ 0.42/1.0 and level 5 uses 0.82/2.4. The centre weight is
            // always 1.15.
            float sigSmall = 0.42f + lv * 0.08f, sigBig = 1.0f + lv * 0.28f;
            float[] sp = new float[d * d];
            for (int dy = -SpriteRadius; dy <= SpriteRadius; dy++)
                for (int dx = -SpriteRadius; dx <= SpriteRadius; dx++)
                {
                    float rr = dx * dx + dy * dy;
                    sp[(dy + SpriteRadius) * d + (dx + SpriteRadius)] =
                        MathF.Exp(-rr / (2f * sigSmall * sigSmall)) +
                        0.15f * MathF.Exp(-rr / (2f * sigBig * sigBig));
                }
            _sprites[lv] = sp;
        }
    }

    private void Splat(float x, float y, float bright, float hot, float depthTint)
    {
        // Nearly invisible dots are skipped entirely.
        if (bright <= 0.02f) return;
        // Level is bright*2.2 truncated, so bright 1.0 gives 2.2 and level 2, and bright from
        // about 2.28 up clamps to level 5; brighter dots get both a stronger colour and a wider
        // kernel.
        var sprite = _sprites[Math.Clamp((int)(bright * 2.2f), 0, SpriteLevels - 1)];
        float r = bright * 2.2f;
        // Red scales linearly with bright, while green and blue grow with hot, pushing the hottest
        // dots toward white. depthTint cuts green to 70% for the farthest dots.
        float g = (0.46f + 0.32f * hot) * (0.7f + 0.3f * depthTint) * bright * 2.2f;
        float b = (0.07f + 0.42f * hot) * bright * 2.2f;
        int cx = (int)MathF.Round(x), cy = (int)MathF.Round(y), d = SpriteRadius * 2 + 1;
        for (int dy = -SpriteRadius; dy <= SpriteRadius; dy++)
        {
            int yy = cy + dy;
            // The uint cast turns negative rows into large values, so one compare rejects both
            // edges; dots near the border are clipped, not wrapped.
            if ((uint)yy >= (uint)_size) continue;
            int rowBase = yy * _size;
            // Offset of the sprite's centre column in row dy, so spRow+dx covers columns -R..R.
            int spRow = (dy + SpriteRadius) * d + SpriteRadius;
            for (int dx = -SpriteRadius; dx <= SpriteRadius; dx++)
            {
                int xx = cx + dx;
                if ((uint)xx >= (uint)_size) continue;
                float a = sprite[spRow + dx];
                // Tiny kernel weights are skipped to save work.
                if (a < 0.003f) continue;
                int p = (rowBase + xx) * 3;
                _accum[p] += r * a;
                _accum[p + 1] += g * a;
                _accum[p + 2] += b * a;
            }
        }
    }

    public void Render(float t, float energy, float signal = -1f)
    {
        // Splat only adds, so the previous frame must be wiped first.
        Array.Clear(_accum);
        float cx0 = _size * 0.5f, cy0 = _size * 0.5f;
        // Sphere radius is 30% of the frame and the eye distance 1.9×; for size 200 that gives
        // radius 60 and persp 380.
        float radius = _size * 0.30f;
        float persp = _size * 1.9f;
        // energy raises deformation and animation speed: deform is 0.04 at energy 0 and 0.10 at
        // energy 1.
        float deform = 0.040f + 0.060f * energy;
        float bpm = 0.38f + 0.38f * energy;

        // Yaw spins the sphere about the vertical axis faster with energy, while pitch wobbles
        // slowly around 0.32 rad.
        float yaw = t * (0.100f + 0.100f * energy);
        float pitch = 0.32f + 0.10f * MathF.Sin(t * 0.21f);
        float cy = MathF.Cos(yaw), sy = MathF.Sin(yaw);
        float cp = MathF.Cos(pitch), sp = MathF.Sin(pitch);

        // ---- esfera de pontos de luz ----
        int n = _px.Length;
        // Noise phase advances with tt, so higher energy also makes the surface ripple faster.
        float tt = t * bpm; // batidas
        for (int i = 0; i < n; i++)
        {
            // The noise below is a sum of sinusoids bounded by |noise| ≤ 1.95.
            float x = _px[i], y = _py[i], z = _pz[i];
            // noise/batida como USO interno: empurra raio e sustenta brilho
            float noise = MathF.Sin(3.1f * x + 1.7f * tt) * MathF.Sin(2.3f * y - 1.1f * tt)
                        + 0.6f * MathF.Sin(4.2f * z + 2.3f * tt + 1.3f * y)
                        + 0.35f * MathF.Sin(7f * (x + y) - 3.1f * tt);
            float lon = MathF.Atan2(z, x);
            float band = 0.5f + 0.5f * MathF.Sin(lon * 6f + t * 2.2f);
            // Radial scale from the noise: at energy 1 the radius varies between about 0.805 and
            // 1.195.
            float s = 1f + deform * noise + 0.0f * band * energy;
            x *= s; y *= s; z *= s;

            // Yaw rotates in the x/z plane, then pitch rotates about x; ry becomes the screen y
            // and ry2 the depth, positive toward the viewer.
            float rx = x * cy + z * sy, rz = -x * sy + z * cy, ry = y * cp - rz * sp;
            float ry2 = y * sp + rz * cp;

            float dz = ry2 * radius;
            // Perspective factor: with radius 60 and persp 380, a point at depth ry2=1 gives
            // 380/(380-60)≈1.19 and appears larger; ry2=-1 gives ≈0.86.
            float sc = persp / (persp - dz);
            float projX = cx0 + rx * radius * sc;
            float projY = cy0 + ry * radius * sc;
            // Depth mapped to 0..1 with 1 nearest the viewer; it dims the back of the sphere
            // below.
            float yNorm = Math.Clamp((ry2 + 1f) * 0.5f, 0f, 1f);
            // pole is near 1 where depth is near 0, i.e. at the silhouette, and falls toward 0 at
            // the front and back centres, which brightens the rim. The 0.3 floor bounds the
            // divisor.
            float pole = 1f - MathF.Abs(ry2) / MathF.Max(0.3f, s);

            // Brightness sums a base, the squared rim term, a front-facing term and positive noise
            // scaled by energy.
            float bright = 0.2f + 0.8f * pole * pole + 0.4f * yNorm
                         + 0.22f * MathF.Max(0f, noise) * energy;
            if (MathF.Abs(_py[i] - -9f) < 0.12f)
                bright += (1f - MathF.Abs(_py[i] - -9f) / 0.12f) * 1.2f;
            // centelha ocasional (pulso)
            float pulse = 0.5f + 0.5f * MathF.Sin(t * 1.3f + _seed[i] * 40f);
            // Only about 6% of points (seed > 0.94) spark, adding up to 0.2 when pulse peaks at 1.
            if (_seed[i] > 0.94f && pulse > 0.82f) bright += (pulse - 0.82f) / 0.18f * 0.2f;
            // Energy and depth scale the whole value; a back point at energy 0 keeps 0.75×0.5 =
            // 0.375 of it.
            bright *= (0.75f + 0.25f * energy) * (0.5f + 0.5f * yNorm);
            // hot is nonzero only above 0.85; bright 1.2 gives hot 0.35.
            float hot = Math.Clamp(bright - 0.85f, 0f, 1f);
            Splat(projX, projY, bright, hot, yNorm);
        }

        // ---- anéis equatoriais orbitais de pontos (0_Esferas) ----
        for (int ring = 0; ring < 2; ring++)
        {
            // Ring radii are in sphere units (1.38 and 1.62), and the rings tilt and orbit in
            // opposite directions, both speeding up with energy.
            float R = ring == 0 ? 1.38f : 1.62f;
            float roll = ring == 0 ? 1.18f : -0.95f;
            float ringSpeed = (ring == 0 ? 0.45f : -0.30f) * (0.5f + energy);
            float cr = MathF.Cos(roll), sr = MathF.Sin(roll);
            for (int d = 0; d < _ringCount; d++)
            {
                // Flattened index into the shared ring arrays.
                int i = ring * _ringCount + d;
                float a = _ringAngle[i] + t * ringSpeed;
                // Jitter in -0.5..0.5 moves each dot radially by up to ±0.02.
                float rad = R + 0.04f * _ringJitter[i];
                float x = MathF.Cos(a) * rad, z0 = MathF.Sin(a) * rad, y = 0f;
                // Roll about the x axis tilts the ring plane; since y is 0 this reduces to
                // z=z0·cos and y2=-z0·sin.
                float z = z0 * cr - y * sr, y2 = -z0 * sr + y * cr;
                float rx = x * cy + z * sy, rz = -x * sy + z * cy, ry = y2 * cp - rz * sp;
                float ry2 = y2 * sp + rz * cp;
                float sc = persp / (persp - ry2 * radius);
                // Depth is normalised by the ring radius so the ring also spans the full 0..1
                // range.
                float yNorm = Math.Clamp((ry2 / R + 1f) * 0.5f, 0f, 1f);
                float twinkle = 0.5f + 0.25f * MathF.Sin(t * 1.0f + _ringJitter[i] * 30f);
                float bright = (0.30f + 0.35f * twinkle) * (0.5f + 0.5f * yNorm) * (0.7f + 0.3f * energy);
                // hot is 0 here, so ring dots never whiten.
                Splat(cx0 + rx * radius * sc, cy0 + ry * radius * sc, bright, 0f, yNorm);
            }
        }

        // ---- resolve para BGRA ----
        for (int i = 0, o = 0; i < _accum.Length; i += 3, o += 4)
        {
            float rch = _accum[i];
            // Pixels whose red sum is nearly zero become fully transparent black, whatever their
            // green and blue hold.
            if (rch <= 0.004f)
            {
                Pixels[o] = Pixels[o + 1] = Pixels[o + 2] = 0;
                Pixels[o + 3] = 0;
                continue;
            }
            // The cast truncates, so 0.5 becomes 127; sums above 1.0 saturate at 255.
            byte rb = (byte)Math.Min(255f, rch * 255f);
            byte gb = (byte)Math.Min(255f, _accum[i + 1] * 255f);
            byte bb = (byte)Math.Min(255f, _accum[i + 2] * 255f);
            // Output byte order is B, G, R, A.
            Pixels[o] = bb;
            Pixels[o + 1] = gb;
            Pixels[o + 2] = rb;
            // Alpha equals the strongest channel, so dim halos fade into transparency instead of
            // painting black.
            Pixels[o + 3] = Math.Max(rb, Math.Max(gb, bb));
        }
    }
}
