/*
 * Builds and animates the cockpit's brain visual. BuildNeuralBrain first tries a pixel renderer
 * chosen by the WS_UI_VISUAL environment variable and draws its frames into a WriteableBitmap
 * through RenderDotBrain. If that throws, it builds a canvas network instead: a gradient
 * silhouette, seeded nodes, edges to each node's nearest neighbours, and packets that slide along
 * the edges. The node lists are parallel and indexed by node number. SyncBrainLines and
 * SyncPackets place lines and packets from _brainBase plus each node's current TranslateTransform
 * offset. StartBrainTimer and StopBrainTimer drive and reset the animation clock _animT that these
 * methods read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Windows.UI;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class AiCockpitPage : Page
{
    // ---------------- Cérebro "Rede Neural" (Canvas) ----------------

    private void BuildNeuralBrain()
    {
        // The canvas and every parallel list are emptied so a rebuild starts from zero; a stale
        // entry in any one list would shift indices against _brainBase.
        BrainCanvas.Children.Clear();
        _nodes.Clear();
        _nodeTransforms.Clear();
        _nodeAlphas.Clear();
        _nodeBrushes.Clear();
        _nodeHalos.Clear();
        _haloBrushes.Clear();
        _nodeSpecs.Clear();
        _specBrushes.Clear();
        _nodeMotion.Clear();
        _brainBase.Clear();
        _brainEdges.Clear();
        _packets.Clear();

        EnsureBrainBrushes();
        // The fixed seed gives each build the same node wobble amplitudes, speeds and phases, and
        // the same edge offsets.
        var rng = new Random(168939093);

        // Scales the 0..1 BrainPoly to the 640-pixel canvas and returns a new geometry on each
        // call, one for the fill and one for the rim.
        PathGeometry Silhouette()
        {
            // The figure starts at the first polygon vertex; IsClosed joins the last vertex back
            // to it.
            var figure = new PathFigure
            {
                StartPoint = new Windows.Foundation.Point(BrainPoly[0].X * 640, BrainPoly[0].Y * 640),
                IsClosed = true,
            };
            foreach (var pt in BrainPoly.Skip(1))
                figure.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(pt.X * 640, pt.Y * 640) });
            var geo = new PathGeometry();
            geo.Figures.Add(figure);
            return geo;
        }

        // A throw anywhere in this block, from renderer construction through the first render,
        // lands in the catch and falls through to the classic network. With ??=, an existing
        // renderer is reused across rebuilds.
        try
        {
            // WS_UI_VISUAL=orb → orbe 3D (AiOrbRenderer, 2.600 estrelas);
            // WS_UI_VISUAL=cerebro → cérebro do modelo, ou DotBrainRenderer se não houver modelo;
            // padrão → esfera de voz (EsferaVozRenderer).
            _dotBrain ??= (Environment.GetEnvironmentVariable("WS_UI_VISUAL") ?? "") switch
            {
                var v when v.Equals("orb", StringComparison.OrdinalIgnoreCase)
                    => new AiOrbRenderer(640, 2600, 240, 181),
                var v when v.Equals("cerebro", StringComparison.OrdinalIgnoreCase)
                    => (IDotVisual?)ModelBrainRenderer.TryLoad(640)
                        ?? new DotBrainRenderer(640, SideBrainOutline, SideBrainSulci, 24301),
                _ => new EsferaVozRenderer(640, 1600, 462),
            };
            // Ensaio da voz (env WS_VOZ_TESTE=1, uma vez): fala uma simulação para se ouvir com a interface.
            if (_dotBrain is EsferaVozRenderer && Environment.GetEnvironmentVariable("WS_VOZ_TESTE") == "1" && !_vozTesteFeito)
            {
                // The flag is set before speaking, so a later rebuild on the same page instance
                // does not repeat the test speech.
                _vozTesteFeito = true;
                VozIa.Falar("Olá! Eu sou a IA do EvteTo. Entrei CALL, para cima, no euro contra o dólar neozelandês, por um minuto. O preço rompeu o topo, recuou sem perder força, e o meu filtro deu nota alta para essa entrada.");
            }
            // O crédito só aparece com o cérebro do modelo.
            if (CreditoCerebro != null)
                CreditoCerebro.Visibility = _dotBrain is ModelBrainRenderer ? Visibility.Visible : Visibility.Collapsed;
            // The bitmap matches the renderer's square Size, because RenderDotBrain copies the
            // renderer's pixels into it one to one.
            _dotBitmap = new WriteableBitmap(_dotBrain.Size, _dotBrain.Size);
            // Stretch None at exactly Size shows the pixels unscaled, and disabling hit testing
            // lets clicks pass through the image.
            BrainCanvas.Children.Add(new Image
            {
                Source = _dotBitmap,
                Width = _dotBrain.Size,
                Height = _dotBrain.Size,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.None,
                IsHitTestVisible = false,
            });
            // Draws the first frame at once, with no signal, and returns so the classic network is
            // not built.
            RenderDotBrain(false);
            return;
        }
        catch (Exception)
        {
            // se algo falhar, usa o cérebro clássico (rede neural com nós).
            _dotBrain = null;
            // Removes the image that may already have been added, so the fallback starts on an
            // empty canvas.
            _dotBitmap = null;
            BrainCanvas.Children.Clear();
        }

        // Gradiente grande e macio + silhueta
        var gradBig = new RadialGradientBrush
        {
            Center = new Windows.Foundation.Point(0.45, 0.42),
            RadiusX = 0.62,
            RadiusY = 0.62,
        };
        // Alpha fades from 112 at the centre to 72 at 0.55 and 34 at the edge, as the colour
        // darkens toward the rim.
        gradBig.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(112, 255, 160, 64), Offset = 0 });
        gradBig.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(72, 224, 98, 0), Offset = 0.55 });
        gradBig.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(34, 140, 51, 0), Offset = 1 });

        // The fill goes in first and the rim last, so the rim outline draws over the edges, nodes
        // and packets.
        _brainFill = new Path { Data = Silhouette(), Fill = gradBig, Opacity = 0.55, IsHitTestVisible = false };
        _brainRim = new Path
        {
            Data = Silhouette(),
            Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 194, 128)),
            StrokeThickness = 1,
            Opacity = 0.35,
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false,
        };

        BrainCanvas.Children.Add(_brainFill);

        // Nós (coordenadas normalizadas × 640)
        for (int i = 0; i < BrainSvgNodes.Length; i++)
        {
            // Node positions are stored in 0..1 and scaled to 640; _brainBase keeps the rest
            // position that the transforms offset.
            var (nx, ny) = BrainSvgNodes[i];
            var x = nx * 640.0;
            var y = ny * 640.0;
            _brainBase.Add((x, y));
            // amplitude, velocidade e fase aleatórias (semente fixa).
            var amp = (0.0008 + rng.NextDouble() * 0.0022) * 640;
            var speed = 0.45 + rng.NextDouble() * 1.3;
            var phase = rng.NextDouble() * Math.PI * 2;
            // Every eighth node (0, 8, 16, …) is an accent node; ApplyBrainTheme repeats the same
            // i % 8 rule.
            AddNode(x, y, accent: (i % 8) == 0, amp, speed, phase);
        }

        // Arestas de BrainSvgEdges (o sinal navega por estas)
        foreach (var (ai, bi) in BrainSvgEdges)
        {
            var ln = new Line
            {
                Stroke = _brushLine, StrokeThickness = 0.6, Opacity = 0.4,
                IsHitTestVisible = false,
            };
            ln.X1 = _brainBase[ai].X; ln.Y1 = _brainBase[ai].Y;
            ln.X2 = _brainBase[bi].X; ln.Y2 = _brainBase[bi].Y;
            // Inserting at index 1 keeps each line just above the fill and below every node added
            // earlier, so edges draw under the nodes.
            BrainCanvas.Children.Insert(1, ln);
            // Stores the endpoint indices, the line, a 0..1 start offset and a speed multiplier of
            // 0.08 to 0.26 for SyncPackets.
            _brainEdges.Add((ai, bi, ln, rng.NextDouble(), 0.08 + rng.NextDouble() * 0.18));
        }

        // Sinal: bolas que atravessam as arestas em ciclo, mais visíveis no clique de decisão.
        for (var k = 0; k < _brainEdges.Count; k += 7)
        {
            // Every third packet (k/7 = 0, 3, 6, …) gets the accent core.
            var orange = (k / 7) % 3 == 0;
            var glow = new Ellipse { Width = 14, Height = 14, Opacity = 0.35, IsHitTestVisible = false,
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(85, Soft.R, Soft.G, Soft.B)) };
            var core = new Ellipse { Width = 3.4, Height = 3.4, IsHitTestVisible = false,
                Fill = orange ? _brushAccent : _brushSoft };
            // Glow and core share one transform, but SyncPackets places them with
            // Canvas.SetLeft/SetTop and keeps the transform at zero.
            var t = new TranslateTransform();
            glow.RenderTransform = t; glow.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            core.RenderTransform = t; core.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            BrainCanvas.Children.Add(glow);
            BrainCanvas.Children.Add(core);
            _packets.Add((k, core, glow, t, orange));
        }

        BrainCanvas.Children.Add(_brainRim);
        // Applies the inactive theme and positions lines and packets once, so the first frame is
        // correct before any timer tick.
        ApplyBrainTheme(false);
        SyncBrainLines();
        SyncPackets();
    }

    // Desenha/atualiza o frame do DotBrain (alfa: inativo↔ativo; sinal: pulso do clique).
    private void RenderDotBrain(bool signal)
    {
        // Does nothing when the classic fallback is active.
        if (_dotBrain == null || _dotBitmap == null) return;
        var alpha = _aiOn ? 1f : 0.38f;
        var signalT = -1f;
        // A decision pulse wins: _decisionPulseT from 0 to 0.9 maps to 0..1 (0.45 gives 0.5) and
        // is clamped at 1 after that. Otherwise a signal loops every 1.6 time units (_animT 2.0
        // gives 0.25). A value of -1 means no signal.
        if (_decisionPulseT >= 0) signalT = (float)Math.Clamp(_decisionPulseT / 0.9, 0, 1);
        else if (signal) signalT = (float)((_animT % 1.6) / 1.6);
        // A esfera de voz reage ao som da voz.
        if (_dotBrain is EsferaVozRenderer esfera)
        {
            // The voice level and speaking state are handed over before Render, so this frame
            // reacts to them.
            esfera.Voz = VozIa.Nivel;
            esfera.Falando = VozIa.Falando;
        }
        _dotBrain.Render((float)_animT, alpha, signalT);
        // Copies the renderer's pixels into the bitmap; Invalidate makes the Image redraw with
        // them.
        _dotBrain.Pixels.CopyTo(_dotBitmap.PixelBuffer);
        _dotBitmap.Invalidate();
    }

    // Contorno: metade definida abaixo + a sua cópia espelhada (x → 1 - x) em ordem inversa.
    private static (double, double)[] CreateBrainOutline()
    {
        (double, double)[] half =
        {
            (0.485, 0.83), (0.48, 0.75), (0.485, 0.67), (0.475, 0.59), (0.48, 0.51),
            (0.468, 0.43), (0.48, 0.35), (0.47, 0.27), (0.48, 0.19), (0.47, 0.135),
            (0.45, 0.105), (0.42, 0.095), (0.39, 0.11), (0.37, 0.14), (0.335, 0.15),
            (0.31, 0.18), (0.275, 0.195), (0.25, 0.23), (0.24, 0.27), (0.21, 0.295),
            (0.19, 0.335), (0.195, 0.375), (0.17, 0.415), (0.155, 0.46), (0.165, 0.505),
            (0.145, 0.55), (0.155, 0.595), (0.18, 0.635), (0.175, 0.675), (0.19, 0.72),
            (0.215, 0.755), (0.25, 0.775), (0.27, 0.815), (0.305, 0.845), (0.345, 0.855),
            (0.37, 0.88), (0.41, 0.895), (0.45, 0.885), (0.48, 0.865),
        };
        // The 39 listed points run from the bottom centre, over the top and down the left side.
        // The reversed mirror, where (0.485, 0.83) becomes (0.515, 0.83), continues the loop on
        // the right, giving 78 vertices in one continuous winding.
        return half.Concat(half.Reverse().Select(p => (1 - p.Item1, p.Item2))).ToArray();
    }

    /// <summary>
    /// Both coordinates must be in BrainPoly's 0..1 space.
    /// </summary>
    private static bool InBrainPolygon(double x, double y) => DotBrainRenderer.Dentro(BrainPoly, x, y);

    // Converte nx/ny para as coordenadas 0..1 do contorno e testa se o ponto está dentro.
    private static bool InBrainShape(double nx, double ny)
    {
        // Maps nx from -1.12..1.12 and ny from -1.05..1.10 into 0..1; for example (0, 0) becomes
        // (0.5, about 0.488).
        var u = (nx + 1.12) / 2.24;
        var v = (ny + 1.05) / 2.15;
        return InBrainPolygon(u, v);
    }

    // Nó: halo macio + núcleo + brilho especular, todos com o mesmo transform.
    private void AddNode(double x, double y, bool accent, double amp, double speed, double phase)
    {
        EnsureBrainBrushes();
        var tt = new TranslateTransform();
        // With r = 2.5 the node is 5 px wide, the halo 15 px and the specular dot 1.7 px.
        var r = 2.5;
        var haloD = r * 6.0;

        var fill = accent ? Soft : Node;
        var haloBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(68, Soft.R, Soft.G, Soft.B));
        var halo = new Ellipse
        {
            Width = haloD, Height = haloD, Fill = haloBrush, Opacity = 0.55,
            RenderTransform = tt, RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
            IsHitTestVisible = false,
        };
        // Each ellipse is offset by half its size so it is centred on (x, y); the shared transform
        // then moves all three together.
        Canvas.SetLeft(halo, x - haloD / 2); Canvas.SetTop(halo, y - haloD / 2);

        var nodeBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, fill.R, fill.G, fill.B));
        var node = new Ellipse
        {
            Width = r * 2, Height = r * 2, Fill = nodeBrush,
            RenderTransform = tt, RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(node, x - r); Canvas.SetTop(node, y - r);

        var specBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(238, Soft.R, Soft.G, Soft.B));
        var spec = new Ellipse
        {
            Width = r * 0.68, Height = r * 0.68, Fill = specBrush,
            RenderTransform = tt, RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(spec, x - r * 0.34); Canvas.SetTop(spec, y - r * 0.34);

        // The add order, halo then node then specular dot, puts the highlight on top.
        BrainCanvas.Children.Add(halo);
        BrainCanvas.Children.Add(node);
        BrainCanvas.Children.Add(spec);

        // All lists are appended together, so index i names the same node in each; the alpha
        // starts fully opaque.
        _nodeHalos.Add(halo); _haloBrushes.Add(haloBrush);
        _nodes.Add(node); _nodeTransforms.Add(tt); _nodeAlphas.Add(255);
        _nodeBrushes.Add(nodeBrush);
        _nodeSpecs.Add(spec); _specBrushes.Add(specBrush);
        _nodeMotion.Add((phase, amp, speed));
    }

    private void ApplyBrainTheme(bool on)
    {
        EnsureBrainBrushes();
        // Sem pulso em andamento nem sinal retido, o brilho de pensamento é escondido.
        if (ThinkGlow != null && !_signalLightHold && _decisionPulseT < 0)
        {
            ThinkGlow.Visibility = Visibility.Collapsed;
            ThinkGlow.Opacity = 0;
        }
        for (var i = 0; i < _nodes.Count; i++)
        {
            var fill = (i % 8) == 0 ? Soft : Node;
            // The bounds checks skip any list shorter than _nodes.
            if (i < _nodeBrushes.Count) _nodeBrushes[i].Color = Windows.UI.Color.FromArgb(255, fill.R, fill.G, fill.B);
            if (i < _haloBrushes.Count)
            {
                // halo mais forte com a IA ativa
                byte al = on ? (byte)102 : (byte)64;
                _haloBrushes[i].Color = Windows.UI.Color.FromArgb(al, Soft.R, Soft.G, Soft.B);
            }
            if (i < _specBrushes.Count) _specBrushes[i].Color = Windows.UI.Color.FromArgb(238, Soft.R, Soft.G, Soft.B);
            if (i < _nodes.Count) _nodes[i].Opacity = on ? 1.0 : 0.82;
        }
        foreach (var ed in _brainEdges)
        {
            // This edge opacity holds only until SyncBrainLines next overwrites it with the
            // pulsing value.
            ed.Line.Stroke = _brushLine;
            // luz um pouco reforçada quando o IA está ligado
            ed.Line.Opacity = on ? 0.55 : 0.32;
        }
    }

    private void SyncBrainLines()
    {
        EnsureBrainBrushes();
        for (var k = 0; k < _brainEdges.Count; k++)
        {
            var (a, b, ln, _, _) = _brainEdges[k];
            // Skips edges whose node indices fall outside _brainBase.
            if (a >= _brainBase.Count || b >= _brainBase.Count) continue;
            // An endpoint is the rest position plus the node's current wobble offset, so lines
            // follow moving nodes; a missing transform counts as zero.
            var ax = _brainBase[a].X + (a < _nodeTransforms.Count ? _nodeTransforms[a].X : 0);
            var ay = _brainBase[a].Y + (a < _nodeTransforms.Count ? _nodeTransforms[a].Y : 0);
            var bx = _brainBase[b].X + (b < _nodeTransforms.Count ? _nodeTransforms[b].X : 0);
            var by = _brainBase[b].Y + (b < _nodeTransforms.Count ? _nodeTransforms[b].Y : 0);
            ln.X1 = ax; ln.Y1 = ay;
            ln.X2 = bx; ln.Y2 = by;
            // luz animada: brilho que pulsa por aresta, um pouco mais forte quando o IA
            // está ativo (o "pensamento" percorre a rede).
            var pulse = 0.5 + 0.5 * Math.Sin(_animT * 1.7 + (k * 0.31));
            var boost = _aiOn ? 1.0 : 0.55;
            ln.Stroke = _brushLine;
            ln.Opacity = (0.32 + 0.40 * pulse) * boost;
            // Every 17th edge gets an extra 0.65 of width: 1.2 × 1.15 = 1.38 when on, versus 0.55
            // × 0.95 ≈ 0.52 for a plain edge when off.
            ln.StrokeThickness = (0.55 + ((k % 17 == 0) ? 0.65 : 0)) * (_aiOn ? 1.15 : 0.95);
            ln.StrokeDashArray = null;
            ln.StrokeDashOffset = 0;
        }
    }

    private void SyncPackets()
    {
        EnsureBrainBrushes();
        // pulso de decisão (clique) ou sinal retido: os fluxos aceleram e acendem.
        var burst = _signalLightHold || _decisionPulseT >= 0;
        foreach (var (edgeIndex, core, glow, t, orange) in _packets)
        {
            if (edgeIndex < 0 || edgeIndex >= _brainEdges.Count) continue;
            var (a, b, _, rnd, mult) = _brainEdges[edgeIndex];
            if (a >= _brainBase.Count || b >= _brainBase.Count) continue;

            var ax = _brainBase[a].X + (a < _nodeTransforms.Count ? _nodeTransforms[a].X : 0);
            var ay = _brainBase[a].Y + (a < _nodeTransforms.Count ? _nodeTransforms[a].Y : 0);
            var bx = _brainBase[b].X + (b < _nodeTransforms.Count ? _nodeTransforms[b].X : 0);
            var by = _brainBase[b].Y + (b < _nodeTransforms.Count ? _nodeTransforms[b].Y : 0);

            // Phase is the fraction of the way along the edge: time × multiplier × a rate factor
            // (2.55 burst, 1.35 on, 0.7 off) plus the start offset, wrapped to 1. For example, 10
            // × 0.2 × 1.35 + 0.5 = 3.2 gives 0.2.
            var phase = (_animT * mult * (burst ? 2.55 : (_aiOn ? 1.35 : 0.7)) + rnd) % 1.0;
            // C# % keeps the sign of the dividend, so a negative result is lifted back into 0..1.
            if (phase < 0) phase += 1.0;
            var cx = ax + (bx - ax) * phase;
            var cy = ay + (by - ay) * phase;

            // Offsets of half the 14 px glow and half the 3.4 px core centre both on the
            // interpolated point.
            Canvas.SetLeft(glow, cx - 7); Canvas.SetTop(glow, cy - 7);
            Canvas.SetLeft(core, cx - 1.7); Canvas.SetTop(core, cy - 1.7);
            t.X = 0; t.Y = 0;
            // halo mais forte durante o pulso.
            glow.Opacity = burst ? 0.72 : (_aiOn ? 0.45 : 0.22);
            glow.Fill = _brushSoftGlow;
            core.Fill = orange ? _brushAccent : _brushSoft;
            core.Width = 3.4; core.Height = 3.4;
        }
    }

    /// <summary>Tick da animação do cérebro (~30 fps) — pulso, nós, arestas e bolinhas.</summary>
    private void StartBrainTimer()
    {
        // A second call does nothing while a timer exists, so ticks are never doubled.
        if (_brainTimer != null) return;
        _animT = 0;
        // 33 ms gives roughly 30 ticks per second.
        _brainTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _brainTimer.Tick += BrainTimer_Tick;
        _brainTimer.Start();
    }

    /// <summary>
    /// Para a animação do cérebro.
    /// reset=true devolve o tempo, os anéis, o brilho e os nós à posição de repouso.
    /// </summary>
    private void StopBrainTimer(bool reset)
    {
        // Stop errors are swallowed, and the field is cleared so StartBrainTimer can create a
        // fresh timer.
        try { _brainTimer?.Stop(); } catch { }
        _brainTimer = null;
        // Without a reset, the last animated pose stays frozen on screen.
        if (!reset) return;
        try
        {
            _animT = 0;
            if (ThinkRingRotate != null) ThinkRingRotate.Angle = 0;
            if (ThinkRingMidRotate != null) ThinkRingMidRotate.Angle = 0;
            if (ThinkGlowScale != null) { ThinkGlowScale.ScaleX = 0.35; ThinkGlowScale.ScaleY = 0.35; }
            if (ThinkGlow != null) { ThinkGlow.Opacity = 0; ThinkGlow.Visibility = Visibility.Collapsed; }
            // Zeroing the offsets returns every node to its _brainBase position.
            foreach (var tt in _nodeTransforms) { tt.X = 0; tt.Y = 0; }
        }
        catch { }
    }

    // ---------------- Paleta e geometria do cérebro ----------------

    // Laranja dos nós, o brilho claro deles, as arestas, o verde de "ligado"/REAL e o fundo do botão desligado.
    private static readonly Color Node = Color.FromArgb(255, 255, 122, 18);
    /// <summary>
    /// Node and Accent hold the same colour values.
    /// </summary>
    private static readonly Color Soft = Color.FromArgb(255, 255, 179, 92);
    private static readonly Color NetLine = Color.FromArgb(255, 255, 150, 60);
    private static readonly Color StatusOn = Color.FromArgb(255, 122, 201, 155);
    private static readonly Color Accent = Color.FromArgb(255, 255, 122, 18);

    /// <summary>
    /// Static initializers run in textual order: BrainPoly must exist before CreateBrainNodes tests
    /// points against it, and the nodes must exist before CreateBrainEdges reads them.
    /// </summary>
    private static readonly (double X, double Y)[] BrainPoly = CreateBrainOutline();
    // Rede clássica: nós sorteados (semente fixa) dentro do contorno, em 0..1; cada nó liga aos 3 mais próximos.
    private static readonly (double, double)[] BrainSvgNodes = CreateBrainNodes();
    private static readonly (int, int)[] BrainSvgEdges = CreateBrainEdges();

    private static (double, double)[] CreateBrainNodes()
    {
        // Rejection sampling with a fixed seed: random points are drawn until 110 fall inside the
        // outline, so every run gets the same nodes.
        var rng = new Random(640);
        var nodes = new List<(double, double)>();
        while (nodes.Count < 110)
        {
            var (u, v) = (rng.NextDouble(), rng.NextDouble());
            if (InBrainPolygon(u, v))
                nodes.Add((u, v));
        }
        return nodes.ToArray();
    }

    private static (int, int)[] CreateBrainEdges()
    {
        // Storing each pair as (min, max) merges mutual neighbours, so the edge count lies between
        // 165 and 330.
        var edges = new HashSet<(int, int)>();
        for (var i = 0; i < BrainSvgNodes.Length; i++)
        {
            var (xi, yi) = BrainSvgNodes[i];
            // Squared distance is enough for ordering; OrderBy is stable, so ties go to the lower
            // index.
            var perto = Enumerable.Range(0, BrainSvgNodes.Length).Where(j => j != i)
                .OrderBy(j => Math.Pow(BrainSvgNodes[j].Item1 - xi, 2) + Math.Pow(BrainSvgNodes[j].Item2 - yi, 2));
            foreach (var j in perto.Take(3))
                edges.Add((Math.Min(i, j), Math.Max(i, j)));
        }
        return edges.ToArray();
    }

    // Cérebro de perfil do DotBrainRenderer: contorno fechado e sulcos, em 0..1 (frente à esquerda).
    private static readonly (double X, double Y)[] SideBrainOutline =
    {
        (0.12, 0.52), (0.13, 0.41), (0.18, 0.31), (0.26, 0.23), (0.36, 0.18), (0.47, 0.16), (0.58, 0.17),
        (0.68, 0.21), (0.77, 0.28), (0.84, 0.37), (0.88, 0.47), (0.87, 0.57), (0.82, 0.64), (0.74, 0.68),
        (0.66, 0.70), (0.61, 0.77), (0.55, 0.82), (0.51, 0.77), (0.47, 0.70), (0.38, 0.68), (0.29, 0.69),
        (0.21, 0.66), (0.15, 0.60),
    };

    /// <summary>
    /// Five polylines in the same 0..1 space as SideBrainOutline, passed with it to
    /// DotBrainRenderer.
    /// </summary>
    private static readonly (double X, double Y)[][] SideBrainSulci =
    {
        new[] { (0.53, 0.17), (0.51, 0.31), (0.47, 0.46) },
        new[] { (0.27, 0.60), (0.42, 0.53), (0.58, 0.51), (0.68, 0.55) },
        new[] { (0.33, 0.21), (0.30, 0.34), (0.22, 0.45) },
        new[] { (0.67, 0.22), (0.65, 0.36), (0.74, 0.47) },
        new[] { (0.36, 0.63), (0.52, 0.61), (0.72, 0.62) },
    };
}
