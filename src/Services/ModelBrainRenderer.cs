/*
 * Loads a point cloud from a binary asset and draws it as glowing horizontal slice rings into a
 * square BGRA pixel buffer. TryLoad parses the file and hands the coordinates to the private
 * constructor, which allocates every per-frame buffer once. Each Render call clears the splat
 * buffers, marks points lying in fixed y-bands or near a moving y-level, blurs them with Desfocar
 * at several radii, and tonemaps the mix into Pixels. The buffers are reused on every call, so two
 * overlapping calls would write into the same arrays.
 */
using System;
using System.IO;

namespace EvteTo.Desktop.Services;

public sealed class ModelBrainRenderer : IDotVisual
{
    private const float Bpm = 118f;
    // plasma/partículas/pulsar desligados; o canal Cortes substitui tudo.
    private const bool Particulas = false;
    private const bool Pulsar = false;
    private const bool Cortes = true;
    private readonly int _size;
    /// <summary>
    /// Per-point position and normal, one entry per record in the asset, in record order.
    /// </summary>
    private readonly float[] _x, _y, _z, _nx, _ny, _nz, _seed;
    private readonly float[] _sx, _sy, _sz, _sSeed; // disparos (ponto sai do cérebro)
    // buffers de núcleo/halo
    private readonly float[] _core, _glow, _tmp, _coreO, _glowO;
    public byte[] Pixels { get; }
    public int Size => _size;

    /// <summary>
    /// Expects a 4-byte point count followed by that many records of six 4-byte floats (x, y, z,
    /// nx, ny, nz). Returns null when the file is missing, the count is not positive, the file is
    /// too short, or reading throws, as for a file under 4 bytes.
    /// </summary>
    public static ModelBrainRenderer? TryLoad(int size)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "brain_points.bin");
            if (!File.Exists(path)) return null;
            var b = File.ReadAllBytes(path);
            int n = BitConverter.ToInt32(b, 0);
            if (n <= 0 || b.Length < 4 + n * 24) return null;
            var dados = new float[n * 6];
            Buffer.BlockCopy(b, 4, dados, 0, n * 24);
            return new ModelBrainRenderer(size, dados, n);
        }
        catch { return null; }
    }

    private ModelBrainRenderer(int size, float[] dados, int n)
    {
        _size = size;
        Pixels = new byte[size * size * 4];
        _core = new float[size * size]; _glow = new float[size * size];
        _tmp = new float[size * size]; _coreO = new float[size * size]; _glowO = new float[size * size];
        _x = new float[n]; _y = new float[n]; _z = new float[n];
        _nx = new float[n]; _ny = new float[n]; _nz = new float[n]; _seed = new float[n];
        // Fixed seed, so point seeds and spawn directions are identical on every run.
        var rng = new Random(45729);
        for (int i = 0; i < n; i++)
        {
            _x[i] = dados[i * 6]; _y[i] = dados[i * 6 + 1]; _z[i] = dados[i * 6 + 2];
            _nx[i] = dados[i * 6 + 3]; _ny[i] = dados[i * 6 + 4]; _nz[i] = dados[i * 6 + 5];
            _seed[i] = (float)rng.NextDouble();
        }
        // disparos: direções fixas (uniforme na esfera) + fase
        _sx = new float[700]; _sy = new float[700]; _sz = new float[700]; _sSeed = new float[700];
        for (int i = 0; i < 700; i++)
        {
            // Uniform azimuth plus uniformly drawn height el gives directions uniform on the
            // sphere; rh is the matching horizontal radius.
            double az = rng.NextDouble() * Math.PI * 2, el = rng.NextDouble() * 2 - 1;
            double r = 1.1 + rng.NextDouble() * 0.35; // região de spawn (acima/ao lado do córtex)
            double rh = Math.Sqrt(1 - el * el);
            _sx[i] = (float)(r * rh * Math.Cos(az));
            _sy[i] = (float)(r * el * 0.8);
            _sz[i] = (float)(r * rh * Math.Sin(az));
            _sSeed[i] = (float)rng.NextDouble();
        }
    }

    public void Render(float t, float energy, float signal = -1f)
    {
        RenderCortes(t, energy);
    }

    // Canal "Cortes": anéis horizontais fixos + 1 anel em movimento.
    // Sem plasma, sem partículas.
    private void RenderCortes(float t, float energy)
    {
        Array.Clear(_core); Array.Clear(_coreO);
        int S = _size; float cx = S * 0.5f, rad = S * 0.40f;
        // Yaw swings between 0.10 and 1.00 radians; the second rotation is a fixed 0.36-radian
        // tilt.
        float el = 0.55f + 0.45f * MathF.Sin(t * 0.22f);
        float ce = MathF.Cos(el), se = MathF.Sin(el);
        float cu = MathF.Cos(0.36f), su = MathF.Sin(0.36f);
        float sy = 0.62f * MathF.Sin(t * 0.35f); // anel móvel: cruza os fixos

        for (int k = 0; k < _x.Length; k++)
        {
            float yb = _y[k];
            // Bands repeat every 0.085 in y, and a point counts when its fractional position in
            // the period is within 0.11 of the middle; yb = -0.9575 gives exactly 0.5. Below -1
            // the remainder is negative, so those points never match.
            bool fixo = MathF.Abs(((yb + 1f) / 0.085f) % 1f - 0.5f) < 0.11f;
            // The moving ring is a 0.018-thick slab around sy, which sweeps between -0.62 and
            // 0.62.
            bool mov = MathF.Abs(yb - sy) < 0.009f;
            if (!fixo && !mov) continue;
            float x1 = _x[k] * ce + _z[k] * se;
            float z1 = -_x[k] * se + _z[k] * ce;
            float y2 = yb * cu - z1 * su;
            float hz = Math.Clamp((yb * su + z1 * cu + 1f) * 0.5f, 0f, 1f);
            int px = (int)(cx + x1 * rad), py = (int)(cx - y2 * rad);
            // The unsigned cast also rejects negatives, and excluding the last row and column
            // keeps idx + 1 inside the same row for the moving ring's second splat.
            if ((uint)px >= S - 1 || (uint)py >= S - 1) continue;
            int idx = py * S + px;
            if (fixo) _core[idx] += 0.050f + 0.320f * hz;
            if (mov)
            {
                float v = 1.10f * (0.4f + 0.6f * hz);
                _coreO[idx] += v; _coreO[idx + 1] += v * 0.5f;
            }
        }

        // Afterwards _tmp holds the radius-1 blur and _glow the radius-7 blur of it, giving sharp,
        // soft and wide layers.
        Desfocar(_core, _glow, 1); Array.Copy(_glow, _tmp, _tmp.Length); Desfocar(_tmp, _glow, 7);
        Desfocar(_coreO, _glowO, 4);
        int p = 0;
        for (int i = 0; i < _core.Length; i++, p += 4)
        {
            float vc = _core[i] * 1.1f + _tmp[i] * 0.8f + _glow[i] * 0.9f;
            float oc = _coreO[i] * 1.2f + _glowO[i] * 1.8f;
            {
                // The moving ring adds to red and partly to green but not blue, so it reads warm
                // against the pale fixed rings.
                float r = vc * 0.816f + oc, gr = vc * 0.839f + oc * 0.478f, b = vc * 0.878f;
                float pico = MathF.Max(r, MathF.Max(gr, b));
                if (pico > 0.002f)
                {
                    // One factor for all channels keeps the hue while the peak becomes 1 -
                    // e^(-1.4*pico): pico 1 gives about 0.75, byte 192.
                    float ganho = (1f - MathF.Exp(-pico * 1.4f)) / pico; // tonemap suave
                    r *= ganho; gr *= ganho; b *= ganho;
                    float a = MathF.Max(r, MathF.Max(gr, b));
                    // Bytes go blue, green, red, alpha; alpha equals the brightest channel, so dim
                    // pixels are also more transparent.
                    Pixels[p] = (byte)Math.Min(255f, b * 255f);
                    Pixels[p + 1] = (byte)Math.Min(255f, gr * 255f);
                    Pixels[p + 2] = (byte)Math.Min(255f, r * 255f);
                    Pixels[p + 3] = (byte)Math.Min(255f, a * 255f);
                }
                else { Pixels[p] = Pixels[p + 1] = Pixels[p + 2] = Pixels[p + 3] = 0; }
            }
        }
    }

    /// <summary>
    /// Separable box blur of radius r from src into dst: a running window sum per row, then per
    /// column in place on dst, repeating edge pixels past the border. Each pass divides by 2r+1, 15
    /// for r = 7.
    /// </summary>
    private void Desfocar(float[] src, float[] dst, int r)
    {
        // box blur separável 2 passes (aproxima gaussiana)
        int s = _size;
        float[] tmp = new float[s];
        float inv = 1f / (2 * r + 1);
        for (int y = 0; y < s; y++)
        {
            int row = y * s; float acc = 0;
            for (int i = -r; i <= r; i++) acc += src[row + Math.Clamp(i, 0, s - 1)];
            for (int x = 0; x < s; x++)
            {
                tmp[x] = acc * inv;
                // Slides the window: adds the pixel entering at x+r+1 and drops the one leaving at
                // x-r.
                acc += src[row + Math.Min(x + r + 1, s - 1)] - src[row + Math.Max(x - r, 0)];
            }
            Array.Copy(tmp, 0, dst, row, s);
        }
        for (int x = 0; x < s; x++)
        {
            float acc = 0;
            for (int i = -r; i <= r; i++) acc += dst[Math.Clamp(i, 0, s - 1) * s + x];
            for (int y = 0; y < s; y++)
            {
                tmp[y] = acc * inv;
                acc += dst[Math.Min(y + r + 1, s - 1) * s + x] - dst[Math.Max(y - r, 0) * s + x];
            }
            // The column is staged in tmp because the sums read dst while it is overwritten.
            for (int y = 0; y < s; y++) dst[y * s + x] = tmp[y];
        }
    }
}
