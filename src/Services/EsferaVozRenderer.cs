/*
 * Draws a glowing sphere of points into a square BGRA byte buffer on the CPU, one frame per Render
 * call. The constructor lays the points out once over a unit sphere. Each Render clears a float
 * RGB accumulator and reloads colors when the static Cor setting changes. It then eases a level
 * toward a target set by Falando, Voz or energy, rotates and tilts every point, and adds it
 * through Ponto. A last pass clamps the accumulator into Pixels. The palette name is kept in a
 * text file under the local application data folder and read lazily.
 */
using System;
using System.IO;

namespace EvteTo.Desktop.Services;

/// <summary>Esfera de voz conversacional em software (CPU).
/// A esfera respira e fica intensa quando a IA fala (<see cref="Falando"/> + <see cref="Voz"/> definem o nivel).</summary>
public sealed class EsferaVozRenderer : IDotVisual
{
    private readonly int _size;
    /// <summary>
    /// Per-point arrays share one index: unit-sphere position, a random phase in 0..2π and a radius
    /// factor in 0.92..1.08, all fixed at construction.
    /// </summary>
    private readonly float[] _px, _py, _pz, _seed, _alt;
    /// <summary>
    /// Overlapping discs can push sums above 1; they are clamped only when copied into Pixels.
    /// </summary>
    private readonly float[] _accum;   // RGB em float por pixel
    /// <summary>
    /// Start and end colors of the height gradient, channels in 0..1; Render replaces them when Cor
    /// changes.
    /// </summary>
    private float[] C1 = Rgb(0xE0F2FE), C2 = Rgb(0x7DD3FC);
    private float _nivel;              // nivel de voz suavizado (0..1)
    /// <summary>
    /// Cor never returns an empty string, so this empty start makes the first Render load the
    /// palette.
    /// </summary>
    private string _corUsada = "";     // paleta aplicada atualmente (detecta troca pelo menu)

    /// <summary>Paleta escolhida pelo usuario (persistida na pasta local).</summary>
    public static readonly Dictionary<string, (uint C1, uint C2)> Cores = new()
    {
        ["Gelo"]      = (0xE0F2FE, 0x7DD3FC),
        ["Aurora"]    = (0x22D3EE, 0xA78BFA),
        ["Oceano"]    = (0x38BDF8, 0x34D399),
        ["Pôr do sol"] = (0xFBBF24, 0xF472B6),
    };
    private static readonly string ArqCor = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvteTo", "esfera_cor.txt");
    private static string? _cor;
    public static string Cor
    {
        get
        {
            if (_cor == null)
            {
                // A missing or unreadable file gives Gelo, and the next line turns an unknown
                // stored name into Gelo too.
                try { _cor = File.Exists(ArqCor) ? File.ReadAllText(ArqCor).Trim() : "Gelo"; } catch { _cor = "Gelo"; }
                if (!Cores.ContainsKey(_cor)) _cor = "Gelo";
            }
            return _cor;
        }
        set
        {
            // Unknown names become Gelo; a failed write is ignored, so the choice still applies
            // for this run.
            _cor = Cores.ContainsKey(value) ? value : "Gelo";
            try { Directory.CreateDirectory(Path.GetDirectoryName(ArqCor)!); File.WriteAllText(ArqCor, _cor); } catch { }
        }
    }

    public EsferaVozRenderer(int size, int points = 1600, int seed = 0x1CE)
    {
        _size = size;
        _accum = new float[size * size * 3];
        Pixels = new byte[size * size * 4];

        var rnd = new Random(seed);
        _px = new float[points]; _py = new float[points]; _pz = new float[points];
        _seed = new float[points]; _alt = new float[points];
        // Golden angle in radians; stepping by it while y falls evenly spreads points almost
        // uniformly over the sphere.
        double g = Math.PI * (3 - Math.Sqrt(5));
        for (int i = 0; i < points; i++)
        {
            // y falls in equal steps from just under 1 to just above -1 and rr is the circle
            // radius at that height; with 1600 points, i = 0 gives y = 1 - 0.000625 = 0.999375.
            double y = 1 - ((i + 0.5) / points) * 2, rr = Math.Sqrt(1 - y * y), th = g * i;
            _px[i] = (float)(Math.Cos(th) * rr); _py[i] = (float)y; _pz[i] = (float)(Math.Sin(th) * rr);
            _seed[i] = (float)(rnd.NextDouble() * Math.PI * 2);
            _alt[i] = 0.92f + 0.16f * (float)rnd.NextDouble();
        }
    }

    /// <summary>
    /// Splits 0xRRGGBB into three floats in 0..1; 0xFF8000 gives 1, about 0.502, and 0.
    /// </summary>
    private static float[] Rgb(uint c) => new[] { ((c >> 16) & 0xFF) / 255f, ((c >> 8) & 0xFF) / 255f, (c & 0xFF) / 255f };

    /// <summary>
    /// Additive splat of one antialiased disc; mix blends C1 to C2 by point height.
    /// </summary>
    private void Ponto(float x, float y, float alpha, float raio, float mix)
    {
        float r1 = C1[0] + (C2[0] - C1[0]) * mix;
        float g1 = C1[1] + (C2[1] - C1[1]) * mix;
        float b1 = C1[2] + (C2[2] - C1[2]) * mix;
        // Scans a square of ext pixels around the centre pixel, where +1 covers the antialias
        // fringe; raio 1.4 gives ext 3, a 7x7 block.
        int ext = (int)MathF.Ceiling(raio + 1);
        int cx = (int)x, cy = (int)y;
        for (int yy = cy - ext; yy <= cy + ext; yy++)
        {
            // The unsigned cast rejects negative and too-large rows in one compare, clipping
            // splats at the edges.
            if ((uint)yy >= _size) continue;
            for (int xx = cx - ext; xx <= cx + ext; xx++)
            {
                if ((uint)xx >= _size) continue;
                float d = MathF.Sqrt((xx + 0.5f - x) * (xx + 0.5f - x) + (yy + 0.5f - y) * (yy + 0.5f - y));
                // Coverage falls from 1 to 0 between raio-0.5 and raio+0.5 from the pixel centre;
                // raio 1.4 and d 1.6 give 0.3 times alpha.
                float a = alpha * Math.Clamp(raio + 0.5f - d, 0f, 1f);
                if (a <= 0) continue;
                int o = (yy * _size + xx) * 3;
                _accum[o] += r1 * a;
                _accum[o + 1] += g1 * a;
                _accum[o + 2] += b1 * a;
            }
        }
    }

    public int Size => _size;
    public byte[] Pixels { get; }
    /// <summary>Nivel de voz 0..1 usado enquanto a IA fala.</summary>
    public float Voz { get; set; }
    /// <summary>Quando true, a esfera reage intensamente ao <see cref="Voz"/> (efeito da IA falando).</summary>
    public bool Falando { get; set; }

    public void Render(float t, float energy, float signal = -1f)
    {
        // Ponto only adds, so the accumulator must start each frame at zero.
        Array.Clear(_accum);
        if (_corUsada != Cor)
        {
            _corUsada = Cor;
            var p = Cores[_corUsada]; C1 = Rgb(p.C1); C2 = Rgb(p.C2);
        }

        // Quando a IA esta falando o brilho acompanha a voz; caso contrario respira calmo.
        float respira = 0.55f + 0.25f * MathF.Sin(t * 1.7f) * MathF.Sin(t * 0.9f + 1.3f);
        // While speaking the target is Voz but at least 0.35; otherwise it is breathing scaled by
        // energy, so energy 0 gives 60% of respira.
        float alvo = Falando ? MathF.Max(Voz, 0.35f) : respira * (0.6f + 0.4f * energy);
        // Closes 12% of the remaining gap per call, so a jump from 0 to 1 reaches about 0.72 after
        // 10 calls.
        _nivel += (alvo - _nivel) * 0.12f;            // suaviza

        float cx = _size / 2f, cy = _size / 2f;
        // Radius is 30% of size, with a ±1.2% wobble and up to +5% at level 1; size 200 at level 1
        // gives about 70 px.
        float r = _size * (0.300f + 0.012f * MathF.Sin(t * 1.3f) + 0.050f * _nivel);

        // Rotacao lenta; quando fala, um pouco mais ativa
        float ang = t * (Falando ? 0.45f : 0.32f), tilt = 0.40f;
        float ca = MathF.Cos(ang), sa = MathF.Sin(ang), ct = MathF.Cos(tilt), st = MathF.Sin(tilt);
        float freq = Falando ? 8f : 4f;
        for (int i = 0; i < _px.Length; i++)
        {
            // Each point's radius ripples by up to 14% times the level, phased by its seed and
            // height so neighbours differ; the ripple is faster while speaking.
            float alt = _alt[i] * (1f + 0.14f * _nivel * MathF.Sin(_seed[i] + t * freq + _py[i] * 7f));
            float x = _px[i] * ca - _pz[i] * sa, z = _px[i] * sa + _pz[i] * ca;
            // Turns about the vertical axis by ang, then tilts by 0.40 rad; points with larger z
            // are drawn brighter and larger, which gives depth.
            float y = _py[i] * ct - z * st; z = _py[i] * st + z * ct;
            // meioRaw uses the unrotated height, so the color gradient stays fixed to the sphere
            // while it turns.
            float ze = (z + 1f) / 2f, meioRaw = (_py[i] + 1f) / 2f;
            float alpha = (0.16f + 0.90f * ze * ze) * (0.95f + 0.35f * _nivel);
            Ponto(cx + x * r * alt, cy + y * r * alt, alpha, 0.45f + 0.95f * ze, meioRaw);
        }

        // i steps through RGB triples and j through BGRA quads; alpha is the brightest channel, so
        // black pixels are fully transparent.
        for (int i = 0, j = 0; i < _accum.Length; i += 3, j += 4)
        {
            byte rb = (byte)Math.Min(255f, _accum[i] * 255f);
            byte gb = (byte)Math.Min(255f, _accum[i + 1] * 255f);
            byte bb = (byte)Math.Min(255f, _accum[i + 2] * 255f);
            Pixels[j] = bb; Pixels[j + 1] = gb; Pixels[j + 2] = rb;   // BGRA
            Pixels[j + 3] = Math.Max(rb, Math.Max(gb, bb));
        }
    }
}
