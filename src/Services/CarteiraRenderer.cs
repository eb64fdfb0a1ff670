/*
 * Draws a rotating point-cloud wallet with three orbiting coins into a square BGRA byte buffer on
 * the CPU. The constructor builds, once and from a seeded Random, the wallet points with their
 * weights and twinkle phases, the coin disc layout and six precomputed blur kernels. Each Render
 * call clears a float RGB accumulator, rotates and projects every point, and adds a
 * brightness-scaled kernel through Splat. It then converts the accumulator into Pixels, which the
 * caller reads after Render returns.
 */
namespace EvteTo.Desktop.Services;

/// <summary>
/// Carteira 3D girando com moedas em órbita. Renderiza em CPU (splat de gaussianas) um frame
/// BGRA de size×size, com alfa igual ao maior canal.
/// </summary>
public sealed class CarteiraRenderer : IDotVisual
{
    public byte[] Pixels { get; }
    public int Size => _size;

    private const int SpriteRadius = 3, SpriteLevels = 6;
    private readonly int _size;
    /// <summary>
    /// Wallet points in model space: x spans roughly -1..1, y spans -0.63..0.63, and z is ±0.035
    /// for the two faces. _peso is each point's base brightness and _seed its 0..1 twinkle phase.
    /// </summary>
    private readonly float[] _px, _py, _pz, _peso, _seed;
    private readonly float[] _moedaA, _moedaR;
    private readonly int _porMoeda;
    /// <summary>
    /// Linear RGB sums with 3 floats per pixel; values above 1 are clipped only when they are
    /// written to Pixels.
    /// </summary>
    private readonly float[] _accum;
    private readonly float[][] _sprites = new float[SpriteLevels][];

    public CarteiraRenderer(int size, int seed = 0x5A1D0)
    {
        _size = size;
        _accum = new float[size * size * 3];
        Pixels = new byte[size * size * 4];

        var rng = new Random(seed);
        // Forma: retângulo de cantos arredondados; pontos da borda são puxados para dentro dele.
        bool Dentro(float x, float y)
        {
            // Tests a rounded rectangle with half-extents 0.91 by 0.54 and corner radius 0.09,
            // since 0.09² = 0.0081. A point is inside when its overshoot past the inner rectangle
            // lies within that radius.
            var ex = MathF.Max(MathF.Abs(x) - 0.91f, 0f);
            var ey = MathF.Max(MathF.Abs(y) - 0.54f, 0f);
            return ex * ex + ey * ey <= 0.0081f;
        }
        var pontos = new List<(float X, float Y, float Z, float Peso)>();
        const int rimSeg = 520;
        for (var i = 0; i < rimSeg; i++)
        {
            var a = i / (float)rimSeg * MathF.PI * 2f;
            var dx = MathF.Cos(a); var dy = MathF.Sin(a);
            // Scales each direction onto a 1.0 by 0.63 rectangle. At angle 0 this gives (1, 0),
            // which is already inside because its overshoot is exactly 0.09. A corner direction is
            // shrunk by 0.5% per step, at most 40 times, until it falls inside the rounded corner.
            var escala = 1f / MathF.Max(MathF.Abs(dx) / 1.0f, MathF.Abs(dy) / 0.63f);
            var x = dx * escala; var y = dy * escala;
            for (var s = 0; s < 40 && !Dentro(x, y); s++) { x *= 0.995f; y *= 0.995f; }
            pontos.Add((x, y, 0.035f, 1.0f));        // borda da frente
            pontos.Add((x, y, -0.035f, 0.6f));
            if (i % 3 == 0) pontos.Add((x, y, 0f, 0.5f));
        }
        for (var i = 0; i < 1100; i++)               // preenchimento da face
        {
            var x = (float)(rng.NextDouble() * 2 - 1) * 1.0f;
            var y = (float)(rng.NextDouble() * 2 - 1) * 0.63f;
            // Random samples outside the shape are discarded, so the face gets fewer than 1100
            // fill points.
            if (Dentro(x, y)) pontos.Add((x, y, 0.035f, 0.22f));
        }
        for (var i = 0; i < 160; i++)                // bloco em cima, à esquerda
            pontos.Add((-0.62f + (float)rng.NextDouble() * 0.26f,
                        0.02f + (float)rng.NextDouble() * 0.20f, 0.039f, 0.95f));
        for (var i = 0; i < 260; i++)                // faixa fina no alto
            pontos.Add((-0.92f + (float)rng.NextDouble() * 1.84f, 0.3906f + (float)rng.NextDouble() * 0.05f,
                        0.035f, 0.55f));
        for (var l = 0; l < 4; l++)                  // 4 grupos de marcas
            for (var col = 0; col < 4; col++)
                for (var j = 0; j < 6; j++)
                    pontos.Add((-0.70f + l * 0.40f + col * 0.075f, -0.25f + (j % 3) * 0.012f, 0.037f, 0.85f));
        for (var i = 0; i < 380; i++)                // faixa na face de trás
            pontos.Add((-1f + (float)rng.NextDouble() * 2f * 1f,
                        0.28f + (float)rng.NextDouble() * 0.16f, -0.035f, 0.6f));

        _px = [.. pontos.Select(p => p.X)];
        _py = [.. pontos.Select(p => p.Y)];
        _pz = [.. pontos.Select(p => p.Z)];
        _peso = [.. pontos.Select(p => p.Peso)];
        // The twinkle phases are drawn after all positions, so changing how many points are added
        // shifts every later random value, including the coin layout.
        _seed = [.. pontos.Select(_ => (float)rng.NextDouble())];

        // Moedas: pontos de um disco (borda + miolo)
        _porMoeda = 140;
        _moedaA = new float[_porMoeda];                // ângulo no disco
        _moedaR = new float[_porMoeda];                // fração do raio (1 = borda)
        for (var i = 0; i < _porMoeda; i++)
        {
            _moedaA[i] = (float)(rng.NextDouble() * Math.PI * 2);
            // The first 77 of the 140 points sit on the rim at radius 1. The rest take the square
            // root of a uniform value, which spreads them evenly over the disc area out to 0.85.
            _moedaR[i] = i < _porMoeda * 0.55f ? 1f : (float)Math.Sqrt(rng.NextDouble()) * 0.85f;
        }

        // Sprites gaussianos (núcleo + halo) por nível de brilho; c=7 cobre 3 px de cada lado.
        const int c = SpriteRadius * 2 + 1;
        for (var lv = 0; lv < SpriteLevels; lv++)
        {
            // Higher levels widen both Gaussians: level 0 uses sigmas 0.40 and 0.90, and level 5
            // uses 0.80 and 2.15. Because the halo is weighted 0.15, the centre tap is 1.15.
            var sigNucleo = 0.40f + 0.08f * lv;
            var sigHalo = 0.90f + 0.25f * lv;
            var s = new float[c * c];
            for (var dx = -SpriteRadius; dx <= SpriteRadius; dx++)
                for (var dy = -SpriteRadius; dy <= SpriteRadius; dy++)
                {
                    float d2 = dy * dy + dx * dx;
                    s[(dx + SpriteRadius) * c + (dy + SpriteRadius)] =
                        MathF.Exp(-d2 / (2 * sigNucleo * sigNucleo)) + 0.15f * MathF.Exp(-d2 / (2 * sigHalo * sigHalo));
                }

            _sprites[lv] = s;
        }
    }

    private void Splat(float x, float y, float bright, float hot)
    {
        if (bright <= 0.02f) return;
        // Brightness picks the kernel: 0.5 gives (int)1.2, which is level 1, and anything from
        // about 2.09 up is clamped to level 5.
        var spr = _sprites[Math.Clamp((int)(bright * 2.4f), 0, SpriteLevels - 1)];
        var gradr = bright * 2.0f;
        // Red scales with brightness alone. hot raises green from 0.48 to 0.82 of red and blue
        // from 0.08 to 0.53 of red, so red stays the largest channel.
        var gradg = (0.48f + 0.34f * hot) * bright * 2.0f;
        var gradb = (0.08f + 0.45f * hot) * bright * 2.0f;
        var cx = (int)MathF.Round(x); var cy = (int)MathF.Round(y);
        const int c = SpriteRadius * 2 + 1;
        for (var dx = -SpriteRadius; dx <= SpriteRadius; dx++)
        {
            // Rows come from the y coordinate and columns from x; each is
            // bounds-checked with one unsigned compare that also rejects negatives.
            var row = cy + dx;
            if ((uint)row >= (uint)_size) continue;
            var baseSpr = (dx + SpriteRadius) * c + SpriteRadius;
            for (var dy = -SpriteRadius; dy <= SpriteRadius; dy++)
            {
                var col = cx + dy;
                if ((uint)col >= (uint)_size) continue;
                var g = spr[baseSpr + dy];
                if (g < 0.003f) continue;
                var idx = (row * _size + col) * 3;
                _accum[idx] += gradr * g;
                _accum[idx + 1] += gradg * g;
                _accum[idx + 2] += gradb * g;
            }
        }
    }

    public void Render(float t, float energy = 1f, float signal = -1f)
    {
        Array.Clear(_accum);
        // Oscilação suave: ry (giro), rx (inclinação) e rz (leve rolagem).
        var ry = 0.85f * MathF.Sin(t * 0.55f);
        var rx = 0.30f + 0.10f * MathF.Sin(t * 0.37f);
        var rz = 0.10f * MathF.Sin(t * 0.29f);
        const float escalaBase = 0.29f;        // escala do renderizador (coords -1..1)
        var escala = _size * escalaBase;
        // With size 200, escala is 58 px per model unit and focal is 440. A point at z3 = 1 is
        // then scaled by 440 / 382 ≈ 1.15, and one at z3 = -1 by about 0.88.
        var focal = _size * 2.2f;
        var cx = _size * 0.5f;
        var flut = 0.04f * MathF.Sin(t * 1.1f);
        // Here cy holds the cosine of the swing angle, not a screen centre; cx serves as the
        // centre for both screen axes.
        float cy = MathF.Cos(ry), sy = MathF.Sin(ry);
        float cp = MathF.Cos(rx), sp = MathF.Sin(rx);
        float cr = MathF.Cos(rz), sr = MathF.Sin(rz);

        void Proj(float x, float y, float z, out float sx, out float syy, out float zf)
        {
            // Rotação em Z, depois Y, depois X; em seguida projeção em perspectiva.
            var x1 = x * cr - y * sr; var y1 = x * sr + y * cr;
            var x2 = x1 * cy + z * sy;
            var z2 = -x1 * sy + z * cy;
            var y3 = y1 * cp - z2 * sp;
            var z3 = y1 * sp + z2 * cp;
            var persp = focal / (focal - z3 * escala);
            sx = cx + x2 * escala * persp;
            syy = cx - (y3 + flut) * escala * persp;   // eixo y da carteira apontando pra cima
            zf = z3;                                  // > 0 = na frente do plano da carteira
        }

        // Brilho: peso do ponto, profundidade, cintilação por ponto e uma onda varrendo em x.
        var wave = 0.5f + 0.5f * MathF.Sin(t * 0.9f);
        for (var i = 0; i < _px.Length; i++)
        {
            Proj(_px[i], _py[i], _pz[i], out var sx, out var syy, out var zf);
            // Maps depth -1.2..1.2 onto 0..1, so a point ranges from 55% of its weight at the back
            // to 100% at the front.
            var frente = Math.Clamp((zf + 1.2f) / 2.4f, 0f, 1f);
            // A Gaussian band about 0.38 units wide whose centre sweeps x between -1.2 and 1.2. It
            // adds up to 35% of the weight and also sets the hot tint.
            var onda = MathF.Exp(-MathF.Pow((_px[i] - (wave * 2.4f - 1.2f)) * 2.6f, 2));
            var brilha = 0.5f + 0.5f * MathF.Sin(t * 1.4f + _seed[i] * 30f);
            var bright = _peso[i] * (0.55f + 0.45f * frente) * (0.85f + 0.15f * brilha) * energy
                         + 0.35f * onda * _peso[i];
            Splat(sx, syy, bright, Math.Clamp(onda * 0.8f, 0f, 1f));
        }
        // três moedas em órbita achatada ao redor da carteira, girando
        const float raioMoedaBase = 0.17f;
        for (var grupo = 0; grupo < 3; grupo++)
        {
            var orbita = t * 0.6f + grupo * MathF.PI * 2f / 3f;
            var ox = 1.30f * MathF.Cos(orbita);
            var oy = 0.95f * MathF.Sin(orbita);
            var oz = 0.62f + 0.10f * MathF.Sin(orbita * 2f + grupo);
            var spin = t * 2.2f + grupo;
            var sx1 = MathF.Cos(spin); var sy1 = MathF.Sin(spin);
            for (var c = 0; c < _porMoeda; c++)
            {
                var ang = _moedaA[c];
                var lx = MathF.Cos(ang) * raioMoedaBase * _moedaR[c];
                var ly = MathF.Sin(ang) * raioMoedaBase * _moedaR[c];
                // The orbit's cosine goes to x, its sine to z, and oz serves as height. The coins
                // therefore circle in the horizontal plane at 0.52 to 0.72 above centre, and each
                // disc turns about its vertical axis by spin.
                Proj(ox + lx * sx1, oz + ly, oy + lx * sy1, out var sx, out var syy, out var zf);
                var frente = Math.Clamp((zf + 1.2f) / 2.4f, 0f, 1f);
                // Rim points get 0.95 against 0.45 for inner points, and a hot value of 0.35
                // against 0.10.
                var bright = ((_moedaR[c] >= 1f ? 0.95f : 0.45f) * (0.45f + 0.55f * frente)) * energy;
                Splat(sx, syy, bright, _moedaR[c] >= 1f ? 0.35f : 0.10f);
            }
        }

        for (var i = 0; i < _accum.Length; i += 3)
        {
            var r = _accum[i];
            var o = i / 3 * 4;
            // Pixels whose red sum is at most 0.004 become fully transparent black; since red is
            // the largest channel of every splat, this one test covers all three channels.
            if (r <= 0.004f) { Pixels[o] = Pixels[o + 1] = Pixels[o + 2] = 0; Pixels[o + 3] = 0; continue; }
            var rd = (byte)Math.Min(255f, r * 255f);
            var g = (byte)Math.Min(255f, _accum[i + 1] * 255f);
            var bl = (byte)Math.Min(255f, _accum[i + 2] * 255f);
            // Converts RGB to BGRA and uses the largest channel as alpha; for example, a sum of
            // (0.5, 0.3, 0.05) becomes bytes B 12, G 76, R 127, A 127.
            Pixels[o] = bl; Pixels[o + 1] = g; Pixels[o + 2] = rd; Pixels[o + 3] = Math.Max(rd, Math.Max(g, bl));
        }
    }
}
