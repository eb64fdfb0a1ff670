using System.Diagnostics;

namespace EvteTo.Desktop.Services;

/// <summary>
/// A voz da IA: fala cada frase em pt-br, uma depois da outra, sem travar a tela.
/// A fala é sintetizada pelo <c>espeak-ng</c> num WAV, tocado pelo <c>aplay</c>
/// quando existe; o nível do som (<see cref="Nivel"/>) sai das amostras do WAV
/// enquanto ele toca e move a esfera de voz.
/// </summary>
public static class VozIa
{
    static readonly object Trava = new();
    static readonly Queue<string> Fila = new();
    static bool _rodando;
    static Process? _tocador;
    static volatile bool _mudo;

    /// <summary>Voz desligada (o botão "Voz da IA" das Configurações). Ao calar, a frase
    /// atual para e a fila é descartada.</summary>
    public static bool Mudo
    {
        get => _mudo;
        set
        {
            _mudo = value;
            if (!value) return;
            lock (Trava) Fila.Clear();
            try { _tocador?.Kill(); } catch { }
        }
    }

    public static bool Ligada => !Mudo;

    /// <summary>Falando ou com frase na fila (a escuta da conversa fica em pausa).</summary>
    public static bool Ocupada { get { lock (Trava) return _rodando; } }

    public static bool Falando { get; private set; }

    /// <summary>Nível do som que está saindo agora, de 0 a 1.</summary>
    public static float Nivel { get; private set; }

    public static string Saudacao()
    {
        var h = DateTime.Now.Hour;
        return h >= 5 && h < 12 ? "Bom dia" : h >= 12 && h < 18 ? "Boa tarde" : "Boa noite";
    }

    public static void Falar(string texto)
    {
        if (Mudo || string.IsNullOrWhiteSpace(texto)) return;
        lock (Trava)
        {
            Fila.Enqueue(texto);
            // One worker drains the queue; a phrase that arrives while it runs just waits its turn.
            if (_rodando) return;
            _rodando = true;
        }
        _ = Task.Run(FilaAsync);
    }

    static async Task FilaAsync()
    {
        while (true)
        {
            string texto;
            lock (Trava)
            {
                if (!Fila.TryDequeue(out texto!)) { _rodando = false; return; }
            }
            try { await FalarAgoraAsync(texto); }
            catch (Exception ex) { AppLogger.Warning("VozIa", ex.Message); }
            finally { Falando = false; Nivel = 0; }
        }
    }

    static async Task FalarAgoraAsync(string texto)
    {
        var wav = Path.Combine(Path.GetTempPath(), "evteto_voz_" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            var psi = new ProcessStartInfo("espeak-ng")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
            };
            // The text goes through stdin so a phrase starting with "-" is not read as an option.
            foreach (var a in new[] { "-v", "pt-br", "-w", wav, "--stdin" }) psi.ArgumentList.Add(a);
            using (var sint = Process.Start(psi)!)
            {
                await sint.StandardInput.WriteAsync(texto);
                sint.StandardInput.Close();
                await sint.WaitForExitAsync();
            }
            if (Mudo) return;
            var (niveis, duracao) = LerNiveis(await File.ReadAllBytesAsync(wav));

            // With no player or no sound device the phrase still "plays" for its duration, so the
            // sphere and the listener's pause behave the same.
            try { _tocador = Process.Start(new ProcessStartInfo("aplay", new[] { "-q", wav }) { UseShellExecute = false }); }
            catch { _tocador = null; }
            Falando = true;
            var relogio = Stopwatch.StartNew();
            while (!Mudo && relogio.Elapsed < duracao)
            {
                Nivel = niveis[Math.Min(niveis.Length - 1, (int)(relogio.ElapsedMilliseconds / 50))];
                await Task.Delay(50);
            }
            if (_tocador != null && !_tocador.WaitForExit(1000)) _tocador.Kill();
        }
        finally
        {
            _tocador?.Dispose();
            _tocador = null;
            try { File.Delete(wav); } catch { }
        }
    }

    /// <summary>RMS de cada janela de 50 ms do PCM de 16 bits, ×4 e limitado a 1 (a fala do
    /// espeak-ng fica perto de 0,2 de RMS), e a duração do áudio.</summary>
    static (float[] Niveis, TimeSpan Duracao) LerNiveis(byte[] wav)
    {
        int taxa = BitConverter.ToInt32(wav, 24), canais = BitConverter.ToInt16(wav, 22);
        // Walks the RIFF chunks to "data"; the header before it is not always 44 bytes.
        int p = 12;
        while (p + 8 <= wav.Length && System.Text.Encoding.ASCII.GetString(wav, p, 4) != "data")
            p += 8 + BitConverter.ToInt32(wav, p + 4);
        int ini = p + 8, n = (wav.Length - ini) / 2;
        int janela = Math.Max(1, taxa * canais / 20);
        var niveis = new float[Math.Max(1, (n + janela - 1) / janela)];
        for (int j = 0; j < niveis.Length; j++)
        {
            double soma = 0;
            int fim = Math.Min(n, (j + 1) * janela);
            for (int i = j * janela; i < fim; i++)
            {
                double s = BitConverter.ToInt16(wav, ini + 2 * i) / 32768.0;
                soma += s * s;
            }
            niveis[j] = (float)Math.Min(1, 4 * Math.Sqrt(soma / Math.Max(1, fim - j * janela)));
        }
        return (niveis, TimeSpan.FromSeconds((double)n / (taxa * canais)));
    }
}
