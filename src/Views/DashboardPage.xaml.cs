/*
 * Shows the robot's status, the plugged live model and the own-training progress, refreshed every
 * three seconds by a timer that runs only while the page is loaded. Each refresh rebuilds every
 * text from files and from the trainer helper. The start and stop buttons keep the helper's reply
 * as a notice above the training text until the next click replaces it. The three text builders
 * are static and take no page state.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

/// <summary>Painel: estado do robô, o modelo ao vivo plugado e o treino próprio (-op).</summary>
public sealed partial class DashboardPage : Page
{
    private readonly PythonProcessBridge _bridge = new();
    private DispatcherTimer? _timer;
    /// <summary>
    /// Last reply from starting or stopping training; null hides the notice line.
    /// </summary>
    private string? _aviso;

    public DashboardPage()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            Atualizar();
            // ??= keeps one timer across repeated loads, and the Unloaded handler removes Tick, so
            // a reload never adds a second handler.
            _timer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _timer.Tick += Tick;
            _timer.Start();
        };
        Unloaded += (_, _) =>
        {
            if (_timer is null) return;
            _timer.Stop();
            _timer.Tick -= Tick;
        };
    }

    private void Tick(object? sender, object e) => Atualizar();

    private void Atualizar()
    {
        RoboText.Text = TextoRobo();
        PlugText.Text = TextoPlug(_bridge.ModelsDir);
        var status = OwnMlTrainer.TryRead(_bridge);
        TreinoText.Text = (_aviso is null ? "" : _aviso + "\n") + TextoTreino(status, OwnMlTrainer.ExitedCode());
        // Progress shows only while the trainer is alive, and RoundPct is clamped to 0–100, so 130
        // shows as 100.
        TreinoProgress.Value = status is { Alive: true } ? Math.Clamp(status.RoundPct, 0, 100) : 0;
        TreinoLogText.Text = OwnMlTrainer.TailLog(_bridge);
    }

    private void TreinoIniciar_Click(object sender, RoutedEventArgs e)
    {
        _aviso = OwnMlTrainer.Start(_bridge);
        Atualizar();
    }

    private void TreinoParar_Click(object sender, RoutedEventArgs e)
    {
        _aviso = OwnMlTrainer.Stop(_bridge);
        Atualizar();
    }

    /// <summary>O status que o robô grava; um pid que já não existe vale como robô parado.</summary>
    internal static string TextoRobo()
    {
        BotRuntimeStatus? s;
        try
        {
            var path = LiveTradesReader.RuntimeStatusPath();
            if (!File.Exists(path)) return "O robô ainda não rodou neste computador.";
            s = JsonSerializer.Deserialize<BotRuntimeStatus>(File.ReadAllText(path));
        }
        catch { return "Status do robô ilegível."; }
        if (s is null) return "Status do robô ilegível.";
        // A status with no pid counts as alive, so its written phase is used; a pid that no longer
        // runs forces "parado" whatever the phase says.
        var vivo = s.Pid is not { } pid || LiveTradesReader.ProcessAlive(pid);
        // The phase is compared in lowercase, and an empty or unknown phase also shows "parado".
        var fase = !vivo ? "parado" : (s.Phase ?? "").ToLowerInvariant() switch
        {
            "connected" => "conectado",
            "connecting" => "conectando",
            "error" => "com erro",
            _ => "parado",
        };
        var texto = LiveTradesReader.BrokerLabel(s.Broker) + " · " + fase;
        // The last marker shows only for a live robot, while the model and engine lines appear
        // either way.
        if (vivo && !string.IsNullOrWhiteSpace(s.LastMarker)) texto += " · " + s.LastMarker;
        if (!string.IsNullOrWhiteSpace(s.Model)) texto += "\nModelo: " + s.Model;
        if (!string.IsNullOrWhiteSpace(s.Engine)) texto += "\nMotor: " + s.Engine;
        return texto;
    }

    internal static string TextoPlug(string? modelsDir)
    {
        var plug = OllamaLivePlugStore.TryLoad(modelsDir);
        if (plug is null) return "Nenhum modelo plugado.";
        // Falls back to a generic title when the plug has no UI section or its tree title is
        // empty.
        var texto = plug.Ui?.TreeTitle is { Length: > 0 } titulo ? titulo : "Modelo plugado";
        texto += plug.ProntoParaLigar ? " · pronto para ligar" : " · ainda não pronto para ligar";
        if (!string.IsNullOrWhiteSpace(plug.Avaliacao)) texto += "\n" + plug.Avaliacao;
        if (!string.IsNullOrWhiteSpace(plug.Ui?.TreeBlurb)) texto += "\n" + plug.Ui!.TreeBlurb;
        if (!string.IsNullOrWhiteSpace(plug.ComandoUsuario)) texto += "\nComando: " + plug.ComandoUsuario;
        return texto;
    }

    /// <summary>
    /// A live trainer gives phase, asset position, round and percent; without one, a known exit
    /// code is reported, or else a plain stopped message.
    /// </summary>
    internal static string TextoTreino(OwnMlTrainStatus? s, int? saida)
    {
        string texto;
        if (s is { Alive: true })
        {
            texto = $"Rodando · {s.Phase}";
            if (!string.IsNullOrWhiteSpace(s.Asset)) texto += $" · {s.Asset} ({s.AssetIndex}/{s.AssetsTotal})";
            texto += $" · rodada {s.Round} · {s.RoundPct:0}%";
            if (!string.IsNullOrWhiteSpace(s.Detail)) texto += "\n" + s.Detail;
        }
        else texto = saida is { } c ? $"O treino terminou (código {c})." : "Treino parado.";
        // Approved assets and the last error are added even when the trainer is not running, so a
        // finished run still shows its outcome.
        if (s is not null && s.Approved.Count > 0) texto += "\nAprovados: " + string.Join(", ", s.Approved);
        if (!string.IsNullOrWhiteSpace(s?.LastError)) texto += "\nÚltimo erro: " + s!.LastError;
        return texto;
    }
}
