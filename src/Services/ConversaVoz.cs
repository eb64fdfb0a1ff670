using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvteTo.Desktop.Services;

/// <summary>
/// Conversa contínua com a IA pelo microfone: ela fica ouvindo e entende
/// vários idiomas. Esta classe roda o <c>ouvir_ia.py</c>, que escuta em tempo
/// real dentro de um processo vivo e devolve frases inteiras já degravadas
/// pelo Whisper, com o idioma de quem falou. O que entende é levado ao
/// ChatGPT (que é instruído a responder no idioma de quem falou).
/// </summary>
public static class ConversaVoz
{
    static Process? _escuta;
    static readonly string ArqDesligada = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvteTo", "conversa_desligada.txt");
    static readonly string ArqLog = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvteTo", "conversa_voz.log");

    /// <summary>Nome de cada idioma pelo código que a escuta devolve, para dizer à IA
    /// em que idioma responder.</summary>
    static readonly Dictionary<string, string> Idiomas = new()
    {
        ["pt"] = "portugues do Brasil", ["en"] = "ingles", ["es"] = "espanhol",
        ["fr"] = "frances", ["it"] = "italiano", ["de"] = "alemao", ["ru"] = "russo",
        ["ar"] = "arabe", ["hi"] = "hindi", ["id"] = "indonesio", ["tr"] = "turco",
        ["zh"] = "chines", ["ja"] = "japones", ["ko"] = "coreano", ["vi"] = "vietnamita",
        ["th"] = "tailandes",
    };

    /// <summary>Sobe o processo de escuta e responde a cada frase em que a IA foi chamada.
    /// Enquanto a IA fala (ou atende um pedido), a escuta fica em pausa para o microfone
    /// não se ouvir.</summary>
    static async Task LoopAsync()
    {
        var janela = DateTime.MinValue;
        Log("conversa ligada (Whisper)");
        Process? p = null;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = PythonProcessBridge.ResolvePython(),
                WorkingDirectory = Path.GetDirectoryName(
                    Path.Combine(PythonProcessBridge.FindRepoRoot(), "evteto_pro", "ouvir_ia.py")),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false),
            };
            // "-u" plus PYTHONIOENCODING keep the child's stdout unbuffered and UTF-8, so each
            // JSON line arrives as soon as it is printed and decodes with the UTF-8 readers set
            // above.
            psi.ArgumentList.Add("-u");
            psi.ArgumentList.Add(Path.Combine(PythonProcessBridge.FindRepoRoot(), "evteto_pro", "ouvir_ia.py"));
            psi.Environment["PYTHONIOENCODING"] = "utf-8";
            psi.Environment["HF_HUB_DISABLE_SYMLINKS_WARNING"] = "1";
            p = Process.Start(psi);
            if (p == null) throw new InvalidOperationException("a escuta nao abriu");
            _escuta = p;
            // Stderr is drained in the background and discarded; without a reader the child could
            // block once its error pipe fills.
            _ = p.StandardError.ReadToEndAsync();

            async Task CmdAsync(string cmd)
            {
                try
                {
                    await p.StandardInput.WriteLineAsync(cmd);
                    await p.StandardInput.FlushAsync();
                }
                catch { }
            }

            // One-element arrays so the polling task and this loop share the same flags; the
            // poller reads them every 200 ms and sends the matching command to the listener.
            bool[] pausa = new bool[1];
            bool[] manual = new bool[1];
            _ = Task.Run(async () =>
            {
                while (Ativa && !p.HasExited)
                {
                    // The pause flag only changes on a transition, so "pausa"/"volta" are sent
                    // once per change rather than every 200 ms; manual covers the greeting and
                    // command handling, VozIa.Ocupada covers any other speech.
                    bool aguarde = manual[0] || VozIa.Ocupada;
                    if (aguarde != pausa[0])
                    {
                        pausa[0] = aguarde;
                        await CmdAsync(aguarde ? "pausa" : "volta");
                    }
                    await Task.Delay(200);
                }
            });

            while (Ativa)
            {
                var linha = await p.StandardOutput.ReadLineAsync();
                // A null line means the child closed stdout. If Desligar caused it, Ativa is
                // already false, or a new session's listener has replaced this one, and the loop
                // just ends; otherwise the user is told to switch it on again.
                if (linha == null)
                {
                    if (!Ativa || _escuta != p) break;
                    Log("a escuta parou");
                    Ativa = false;
                    Aviso?.Invoke("A escuta da IA parou. Ligue \"Falar com a IA\" de novo.");
                    return;
                }

                JsonElement msg;
                // Lines that are not JSON (stray prints from the child) are skipped rather than
                // ending the conversation.
                try { msg = JsonDocument.Parse(linha).RootElement; }
                catch { continue; }

                // Any "erro" message ends the session; the finally block still stops the process.
                if (msg.TryGetProperty("erro", out var erro))
                {
                    Log("erro: " + erro.GetString());
                    Ativa = false;
                    Aviso?.Invoke(erro.GetString() ?? "A escuta da IA falhou.");
                    return;
                }

                if (msg.TryGetProperty("estado", out var est))
                {
                    Log("escuta: " + est.GetString());
                    if (est.GetString() == "carregando")
                        Aviso?.Invoke("Preparando a escuta da IA (na primeira vez ela baixa a voz, ~480 MB)...");
                    else if (est.GetString() == "ouvindo")
                    {
                        Aviso?.Invoke("A IA está escutando: chame \"EvteTo\" antes de cada pedido (ex.: \"EvteTo, liga\").");
                        // manual holds the listener paused while the intro is spoken, so the
                        // microphone does not transcribe her own voice.
                        manual[0] = true;
                        VozIa.Falar("Se precisar falar comigo, é só me chamar de EvteTo que eu respondo.");
                        // The short delay gives VozIa time to report Ocupada before the wait loop
                        // checks it; without it the loop could exit before speech starts.
                        await Task.Delay(500);
                        while (Ativa && VozIa.Ocupada) await Task.Delay(200);
                        manual[0] = false;
                    }
                    continue;
                }

                if (!msg.TryGetProperty("texto", out var txtEl) || string.IsNullOrWhiteSpace(txtEl.GetString()))
                    continue;

                var ouvido = txtEl.GetString()!.Trim();
                var idioma = msg.TryGetProperty("idioma", out var il) ? (il.GetString() ?? "pt") : "pt";

                // Só responde quando é CHAMADO pelo nome. Tudo o mais que ela capta —
                // o barulho do rádio, do Windows, uma conversa de fundo — é ignorado.
                var chamada = Chamada.Match(ouvido);
                if (chamada.Success)
                {
                    // Chamou pelo nome: a janela de continuação se fecha e vale o que
                    // foi dito junto com o nome.
                    janela = DateTime.MinValue;
                    // Keeps whatever was said before and after the name, e.g. "liga, EvteTo"
                    // and "EvteTo, liga" both leave "liga".
                    var resto = (ouvido[..chamada.Index] + " " + ouvido[(chamada.Index + chamada.Length)..])
                        .Trim(' ', ',', '.', '!', '?', '-');
                    // Sobrou só a interjeição do convite (ei, oi, hey, ok...): nada foi PEDIDO
                    // junto com o nome.
                    ouvido = Regex.IsMatch(resto, @"^(ei|e[ií]|oi|ol[aá]|hey|ok|ô|o)?$",
                        RegexOptions.IgnoreCase) ? "" : resto;
                }
                else if (DateTime.Now <= janela)
                {
                    // Dentro da janela aberta por uma chamada sem pergunta, a frase
                    // seguinte vale mesmo sem o nome; depois dela, a janela se fecha.
                    janela = DateTime.MinValue;
                }
                else
                {
                    Log("ignorado, ninguem chamou a IA (" + idioma + "): " + ouvido);
                    continue;
                }

                // Fewer than two characters counts as no request: the reply greets and opens the
                // continuation window instead of sending anything to the AI.
                if (ouvido.Length < 2)
                {   // só o nome, sem pergunta: ela atende e fica escutando a próxima frase
                    Log("chamada sem pergunta");
                    manual[0] = true;
                    VozIa.Falar(idioma == "pt" ? "Oi, pode falar." : idioma == "es" ? "Hola, dime." : "Hi, go ahead.");
                    await Task.Delay(500);
                    while (Ativa && VozIa.Ocupada) await Task.Delay(200);
                    manual[0] = false;
                    // Set only after the greeting finishes speaking, so the JanelaSeg seconds
                    // count from when she stops talking, not from when she was called.
                    janela = DateTime.Now.AddSeconds(JanelaSeg);
                    continue;
                }

                Log("ouviu (" + idioma + "): " + ouvido);
                manual[0] = true;
                try
                {
                    async Task PausaDepoisDaFala()
                    {
                        await Task.Delay(500);
                        while (Ativa && VozIa.Ocupada) await Task.Delay(250);
                        // Extra 300 ms after speech so the tail of her own voice is not captured
                        // when listening resumes.
                        await Task.Delay(300);        // deixa a sala acalmar antes de voltar a ouvir
                        janela = DateTime.MinValue;   // depois de falar, volta a exigir o nome
                    }

                    // Comando conhecido é resolvido na hora, sem passar pelo ChatGPT.
                    var rapida = await ComandosIa.TentarAsync(ouvido);
                    if (rapida != null)
                    {
                        Conversou?.Invoke(ouvido, rapida);
                        // Command replies up to 520 characters are spoken whole; longer ones are
                        // cut to two sentences and 280 characters.
                        VozIa.Falar(rapida.Length <= 520 ? rapida : Curta(rapida));
                        await PausaDepoisDaFala();
                        continue;
                    }

                    // Uma pergunta de verdade vai ao ChatGPT.
                    var nomeIdioma = Idiomas.TryGetValue(idioma, out var n) ? n : idioma;
                    var aula = Contexto?.Invoke()
                        + "\nA resposta vai ser FALADA em voz alta: responda em 1 a 3 frases curtas, sem listas, sem emojis e sem markdown.\n"
                        + "Responda SO o que a pessoa perguntou, direto. Nao fale de saldo, placar, acerto, PNL ou entradas se ela nao perguntou.\n"
                        + "Voce so fala do app EvteTo, das operacoes, das corretoras e do mercado. Se pedirem outra coisa (historia, piada, "
                        + "assunto pessoal, conhecimentos gerais), diga em UMA frase que so ajuda com o EvteTo e as operacoes. Maximo 2 frases.\n"
                        + "A pessoa falou em " + nomeIdioma + ": responda no MESMO idioma dela."
                        + AssistenteWs.MemoriaParaContexto();

                    var resposta = await ChatGptClient.AskAsync(ouvido, aula);
                    // Markdown symbols are stripped because the reply is spoken and they would be
                    // read out or break the speech.
                    resposta = AssistenteWs.Limpar((resposta ?? "").Replace("*", "").Replace("#", "")
                                                                     .Replace("_", "").Replace("`", "").Replace(">", "").Trim());
                    // The exchange is stored even if the reply is empty.
                    AssistenteWs.Lembrar(ouvido, resposta);
                    Log($"respondeu ({resposta.Length} letras): {(resposta.Length > 160 ? resposta[..160] + "..." : resposta)}");
                    if (string.IsNullOrWhiteSpace(resposta))
                    {
                        Aviso?.Invoke("A IA não devolveu resposta agora. Tente de novo em instantes.");
                        continue;
                    }
                    Conversou?.Invoke(ouvido, resposta);
                    if (!VozIa.Ligada)
                        Aviso?.Invoke("A voz da IA está desligada: ligue \"Voz da IA\" para ouvir a resposta.");
                    VozIa.Falar(Curta(resposta));
                    await PausaDepoisDaFala();
                }
                catch (Exception ex)
                {
                    Log("falha na resposta: " + ex.Message);
                    Aviso?.Invoke("A IA não conseguiu responder agora: " + ex.Message);
                }
                finally
                {
                    // Always releases the pause, including after an exception or the empty-reply
                    // continue, so listening resumes.
                    manual[0] = false;
                }
            }
        }
        catch (Exception ex)
        {
            Log("escuta nao abriu: " + ex.Message);
            Ativa = false;
            Aviso?.Invoke("A escuta da IA não abriu: " + ex.Message);
        }
        finally
        {
            try
            {
                if (p != null && !p.HasExited)
                {
                    // Asks the child to quit so it releases the model; if it has not exited within
                    // 2 s the whole process tree is killed.
                    await p.StandardInput.WriteLineAsync("sair");     // encerra o processo (e o modelo) de vez
                    if (!p.WaitForExit(2000)) p.Kill(true);
                }
            }
            catch { }
            p?.Dispose();
            if (_escuta == p) _escuta = null;              // assim o próximo "Ligar" sobe um processo NOVO
            Log("conversa desligada");
        }
    }

    /// <summary>Chamada da IA no áudio transcrito: "EvteTo", "Weiss trader", "dablio ésse"
    /// e variações, seguidas de "trader" ou do que a transcrição costuma ouvir no lugar
    /// (Traider, Trigger, Trainer...). Também vale o "WS" sozinho no começo da frase,
    /// com ou sem um "oi"/"ok" antes.</summary>
    static readonly Regex Chamada = new(
        @"\bevteto\b[\s,.!?:-]*|\b(w\.?\s?s\.?|w[eê]ss?|u[eê]ss?|d[aá]bli?[ou]\s?[eé]ss?e|dablio\s?s)[\s,.-]*(tr[eéêa]i?d[eê]r|trade|traider|tr[iy]gg?er|tr[ae]i?ner)\b[\s,.!?:-]*" +
        @"|^\s*((ei|oi|ok|ola|olá)[\s,]+)?(w\.?\s?s\.?|d[aá]bli?[ou]\s?[eé]ss?e)(?=[\s,.!?:-]|$)[\s,.!?:-]*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Corta a resposta em até duas frases e 280 letras (a fala seria longa demais).</summary>
    static string Curta(string t)
    {
        // Splits after ., ! or ? followed by whitespace, keeping the punctuation on each sentence.
        var partes = Regex.Split(t.Trim(), @"(?<=[.!?])\s+");
        var curta = string.Join(" ", partes.Take(2));
        if (curta.Length <= 280) return curta;
        // Cuts at the last space at or before index 279 and adds a period, so the result stays
        // within about 280 characters; with no space, Math.Max keeps one character instead of an
        // empty string.
        return curta[..Math.Max(1, curta.LastIndexOf(' ', 279))] + ".";
    }

    /// <summary>Ativação SALVA: enquanto não existir o arquivo de conversa desligada,
    /// a conversa conta como ligada.</summary>
    public static bool Salva => !File.Exists(ArqDesligada);

    static void Salvar(bool ligada)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ArqDesligada)!);
            // Persistence is inverted: the file exists only when switched off, so a missing file
            // or a failed write leaves the conversation counted as on.
            if (!ligada) File.WriteAllText(ArqDesligada, "1");
            else if (File.Exists(ArqDesligada)) File.Delete(ArqDesligada);
        }
        catch { }
    }

    public static void Ligar()
    {
        Salvar(true);
        // Ativa prevents starting a second loop and listener while one is already running.
        if (Ativa) return;
        Ativa = true;
        _ = Task.Run(LoopAsync);
    }

    public static void Desligar()
    {
        Salvar(false);
        // Ativa is cleared before the kill so the read loop sees the closed stdout as a requested
        // stop and does not raise the "parou" notice.
        Ativa = false;
        try { _escuta?.Kill(true); } catch { }
        _escuta = null;
    }

    public static event Action<string, string>? Conversou;   // (o que ouviu, resposta da IA)
    public static event Action<string>? Aviso;
    /// <summary>O que o app está mostrando agora, para a IA falar SEMPRE de acordo
    /// com o que está na tela (corretora, saldo, placar, meta...).</summary>
    public static Func<string>? Contexto { get; set; }

    /// <summary>Segundos, depois de ela atender uma chamada sem pergunta, em que ainda
    /// ouve a frase seguinte mesmo SEM o nome. Passado isso, o nome volta a ser
    /// obrigatório.</summary>
    const double JanelaSeg = 8;

    public static bool Ativa { get; private set; }

    internal static void Log(string msg)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ArqLog)!);
            // Once the log passes 512,000 bytes it is deleted and started over instead of rotated.
            if (File.Exists(ArqLog) && new FileInfo(ArqLog).Length > 512_000) File.Delete(ArqLog);
            File.AppendAllText(ArqLog, $"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
        }
        catch { }
    }
}
