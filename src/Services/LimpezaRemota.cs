using System.Globalization;
using System.Text.Json;

namespace EvteTo.Desktop.Services;

/// <summary>Aplica a limpeza total acionada pelo ADM.
///
/// O cliente compara o carimbo recebido com "limpeza_remota.txt" (última limpeza aplicada): arquiva o histórico
/// local e a memória de risco quando houver um carimbo mais novo.
/// </summary>
public static class LimpezaRemota
{
    // Arquivos que guardam histórico de gale / plano de recovery
    private static readonly string[] Padroes =
    {
        "ws_live_trades_*.json",
        "ops_history.json",
        "resultados_no_servidor.json",
        "price_trace_*.json",
        "hidden_operations.json",
        "ws_trade_decisions.json",
    };

    /// <summary>
    /// Holds the carimbo of the last cleanup applied, written with invariant culture.
    /// </summary>
    private static string Marca =>
        Path.Combine(LocalPrefsStore.UserRoot(), "limpeza_remota.txt");

    /// <summary>Se o admin limpou depois da última limpeza aplicada, arquiva tudo.
    /// Sem marcador e com carimbo de mais de 48h: só grava o carimbo, sem apagar nada.
    /// True se aplicou uma limpeza nova.</summary>
    public static bool Aplicar(double limparAte)
    {
        // Zero or negative carimbo means no cleanup was requested.
        if (limparAte <= 0) return false;
        try
        {
            string raiz = LocalPrefsStore.UserRoot();
            double jaAplicado = 0;
            bool temMarca = File.Exists(Marca)
                            && double.TryParse(File.ReadAllText(Marca).Trim(),
                                   NumberStyles.Float, CultureInfo.InvariantCulture, out jaAplicado);

            // The 0.5 s tolerance absorbs rounding in the stored double, so the same request is
            // not applied twice.
            if (temMarca && limparAte <= jaAplicado + 0.5) return false;   // já aplicada nesta máquina

            // Sem marcador e limpeza antiga: nunca retroativo.
            if (!temMarca && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 - limparAte > 172800)
            {
                File.WriteAllText(Marca, limparAte.ToString("R", CultureInfo.InvariantCulture));
                return false;
            }

            // A timestamped folder per run keeps earlier backups intact.
            string arquivo = Path.Combine(raiz, $"backup_limpeza_remota_{DateTime.Now:yyyy-MM-dd_HHmmss}");
            Directory.CreateDirectory(arquivo);

            foreach (var padrao in Padroes)
                foreach (var arq in Directory.GetFiles(raiz, padrao))
                    Mover(arq, Path.Combine(arquivo, Path.GetFileName(arq)));

            // Memória de risco (daily_risk/{estrategia}.json)
            string risco = Path.Combine(raiz, "daily_risk");
            if (Directory.Exists(risco))
            {
                string destino = Path.Combine(arquivo, "daily_risk");
                Directory.CreateDirectory(destino);
                foreach (var arq in Directory.GetFiles(risco, "*.json"))
                    Mover(arq, Path.Combine(destino, Path.GetFileName(arq)));
            }

            // Written only after all moves, so a failure before here retries the whole cleanup
            // next time.
            File.WriteAllText(Marca, limparAte.ToString("R", CultureInfo.InvariantCulture));
            return true;
        }
        catch { return false; }
    }

    // Apaga o arquivo original (pro app não ficar relendo) enquanto a cópia fica no backup.
    private static void Mover(string de, string para)
    {
        // Move is tried first so the original disappears and the app stops rereading it.
        try { File.Move(de, para, overwrite: true); return; }
        catch { }
        // Se não dá Move, copia e esvazia o original. If that fails too, the error reaches
        // Aplicar, which then writes no marker, so the cleanup is retried.
        File.Copy(de, para, overwrite: true);
        // When Move fails the original is emptied to a valid empty JSON shape after copying.
        File.WriteAllText(de, de.EndsWith("hidden_operations.json", StringComparison.OrdinalIgnoreCase)
            ? "[]" : "{\"trades\": []}");
    }
}
