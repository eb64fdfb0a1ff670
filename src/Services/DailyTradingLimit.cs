using System.Globalization;
using System.IO;
using System.Text.Json;

namespace EvteTo.Desktop.Services;

public sealed record DailyTradingBlock(
    string Title,
    string Message,
    bool IsGain = false,
    bool IsFinancialStop = false,
    string? Reason = null);

public static class DailyTradingLimit
{
    private const string LockMarker = "Hoje ela não faz mais entradas.";

    public static DailyTradingBlock? ParseMotorLimit(string line)
    {
        // Only lines with this exact prefix are motor limit notices; everything else, including
        // null, gives null.
        if (line == null || !line.StartsWith(">>> TRADING_LIMIT ", StringComparison.Ordinal))
            return null;

        try
        {
            using var json = JsonDocument.Parse(line[">>> TRADING_LIMIT ".Length..]);
            var root = json.RootElement;
            var kind = root.GetProperty("kind").GetString();
            var profit = root.GetProperty("profit").GetDouble();
            var percent = root.GetProperty("pnl_percent").GetDouble();
            // A notice is accepted only when kind and signs agree: gain needs positive profit and
            // percent, loss needs both negative. NaN, infinity or an unknown kind are rejected.
            if (!double.IsFinite(profit)
                || !double.IsFinite(percent)
                || !(kind == "gain" && profit > 0 && percent > 0
                    || kind == "loss" && profit < 0 && percent < 0))
                return null;
            string? reason = root.TryGetProperty("reason", out var reasonEl)
                && reasonEl.ValueKind == JsonValueKind.String
                ? reasonEl.GetString() : null;
            return FormatFinancial(kind == "gain", profit, percent, reason);
        }
        catch (Exception ex) when (ex is JsonException
            or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    public static DailyTradingBlock FormatFinancial(
        bool isGain, double profit, double percent, string? reason = null)
    {
        var br = CultureInfo.GetCultureInfo("pt-BR");
        // Amounts are shown unsigned in pt-BR format (1234.5 becomes "1.234,50"), and the sign
        // comes from isGain.
        var profitText = Math.Abs(profit).ToString("N2", br);
        var percentText = Math.Abs(percent).ToString("N2", br);
        // The percent is left out when it rounds below 0.01, e.g. percent 0 from a missing
        // baseline shows just "+12,50".
        var percentBit = Math.Abs(percent) >= 0.01
            ? $" ({(isGain ? "+" : "-")}{percentText}%)"
            : "";
        // Parada por PROTEÇÃO do lucro: o dia já tinha bom ganho (≥ metade da
        // meta) e o mercado começou a devolver. A CAUSA chega na mensagem, para
        // o gestor poder conferir depois que a parada foi proteção.
        if (isGain && reason == "protecao")
            return new("A IA parou para proteger seu lucro",
                $"Ganho de hoje: +{profitText}{percentBit}. Foi a própria IA que decidiu parar, "
                + "pela regra de segurança: o lucro já tinha passado da metade da meta e o mercado "
                + "começou a devolver ganho (ou ficou 1 hora sem avançar). Parando agora, o lucro "
                + "do dia fica guardado.",
                IsGain: true,
                IsFinancialStop: true, Reason: reason);
        if (!isGain)
            return new("A IA parou para proteger sua banca",
                $"Perda de hoje: -{profitText}{percentBit}. A IA chegou no limite de perda do dia e "
                + "parou sozinha, pela regra de segurança, para não perder mais hoje.",
                IsFinancialStop: true, Reason: reason);

        return new("Parabéns! Meta do dia atingida",
            $"Ganho de hoje: +{profitText}{percentBit}. "
            + "A IA chegou na meta do dia e parou sozinha para guardar o lucro.",
            IsGain: true, IsFinancialStop: true, Reason: reason);
    }

    /// <summary>Recalcula o lucro/prejuizo na tela somando as operacoes de hoje ja fechadas,
    /// para bater com o que esta no app da corretora. O motivo do bloqueio
    /// (protecao/meta/perda) e o texto de travado para hoje nao mudam, so o valor do dia
    /// que aparece na tela.</summary>
    public static DailyTradingBlock WithLiveDayPnL(DailyTradingBlock block, string broker,
        string accountMode = "DEMO")
    {
        if (!block.IsFinancialStop) return block;
        try
        {
            // Soma das operacoes de hoje ja fechadas.
            var pnlHoje = LiveTradesReader.SumTodaySettledPnL(broker);
            // So recalcula em direcao que combina com o bloqueio (lucro no de lucro, prejuizo
            // no de prejuizo); senao fica o resumo da IA.
            if (!double.IsFinite(pnlHoje) || Math.Abs(pnlHoje) < 0.01) return block;
            // A live total with the opposite sign from the block keeps the stored summary instead
            // of, e.g., showing a loss under a gain headline.
            if (block.IsGain && pnlHoje <= 0) return block;
            if (!block.IsGain && pnlHoje >= 0) return block;

            double percent = 0;
            var riskNums = TryReadRiskNumbers(broker, accountMode);
            // The percent is recomputed only with a baseline above 1; e.g. pnlHoje -30 and baseline
            // 600 gives -5.00.
            if (riskNums is { } rn && rn.baseline > 1.0)
                percent = Math.Round(pnlHoje / rn.baseline * 100.0, 2);
            var formatted = FormatFinancial(block.IsGain, pnlHoje, percent, block.Reason);
            // The locked-for-today sentence is carried over from the old message so recalculating
            // the value does not drop it.
            var suffix = ExtractLockSuffix(block.Message);
            return string.IsNullOrEmpty(suffix) ? formatted
                : formatted with { Message = formatted.Message + " " + suffix };
        }
        catch { return block; }
    }

    public static DailyTradingBlock WithoutDayLockText(DailyTradingBlock block)
    {
        var suffix = ExtractLockSuffix(block.Message);
        if (string.IsNullOrEmpty(suffix)) return block;
        // Removes every occurrence of the lock text, not only the trailing one.
        return block with { Message = block.Message.Replace(suffix, "").Trim() };
    }

    public static DailyTradingBlock? Enforce(string broker, Action stopMotor, DateTime? today = null,
        string accountMode = "DEMO")
    {
        var blocked = Read(broker, today, accountMode);
        if (blocked is not null) stopMotor();
        return blocked;
    }

    public static DailyTradingBlock? Read(string broker, DateTime? today = null,
        string accountMode = "DEMO")
    {
        var norm = LiveTradesReader.BrokerLabel(broker) switch
        {
            "IQ Option" => "iq_option",
            "Bullex" => "bullex",
            "CasaTrader" => "casatrader",
            "Quotex" => "quotex",
            "Binomo" => "binomo",
            "Pocket Option" => "pocketoption",
            _ => "",
        };
        // An unknown broker has no risk file name, so it is never blocked here.
        if (norm.Length == 0) return null;
        // Only REAL and LIVE (any case) map to REAL; every other mode, including empty, reads the
        // DEMO file.
        var acct = accountMode.Equals("REAL", StringComparison.OrdinalIgnoreCase)
            || accountMode.Equals("LIVE", StringComparison.OrdinalIgnoreCase) ? "REAL" : "DEMO";
        var path = Path.Combine(LocalPrefsStore.UserRoot(), "daily_risk", $"{norm}_{acct}.json");
        if (!File.Exists(path)) return null;
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            var root = json.RootElement;
            // A file whose broker or account does not match its own name counts as unreadable and
            // falls into the catch, which reports the limit as unavailable.
            if (root.GetProperty("broker").GetString() != norm
                || root.GetProperty("account").GetString() != acct)
                throw new InvalidDataException("Daily limit scope mismatch");
            if (!root.GetProperty("blocked").GetBoolean()) return null;
            var kind = root.GetProperty("kind").GetString();
            if ((kind == "gain" || kind == "loss")
                && DateTime.TryParseExact(root.GetProperty("day").GetString(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            {
                // A trava vale so para o dia em que aconteceu; passado esse dia, libera.
                var effectiveToday = today ?? DateTime.Today;
                // Only a later day releases the lock; a file dated in the future still blocks.
                if (effectiveToday.Date > day.Date)
                    return null;
                var headline = kind == "gain"
                    ? "A IA parou para guardar seu lucro"
                    : "A IA parou para proteger sua banca";
                var tomorrow = day.AddDays(1).ToString("dd/MM/yyyy");
                var lockText = LockMarker + $" Ela volta a operar nesta corretora em {tomorrow}. Limpar a lista não muda isso.";
                DailyTradingBlock? fromMotor = null;
                if (root.TryGetProperty("notice", out var noticeEl)
                    && ParseMotorLimit(">>> TRADING_LIMIT " + noticeEl.GetRawText()) is { } motorBlock
                    && motorBlock.IsGain == (kind == "gain"))
                    fromMotor = motorBlock;
                var baseBlock = fromMotor ?? new DailyTradingBlock(headline, lockText,
                    IsGain: kind == "gain", IsFinancialStop: true);
                // O arquivo foi escrito na hora da parada; os numeros aqui na tela sao lidos ao
                // vivo de novo, para nao mostrar um resumo velho se algo foi colocado depois.
                var live = WithLiveDayPnL(baseBlock, broker, acct);
                // The motor message lacks the lock text, so it is appended here; the generic block
                // already uses lockText as its message.
                return fromMotor is null ? live : live with { Message = live.Message + " " + lockText };
            }
            // Blocked with a kind other than gain/loss, or with an unreadable day, counts as an
            // unconfirmed order rather than a daily limit.
            return new DailyTradingBlock("Operação pendente de verificação",
                "A IA está desligada porque existe uma ordem ou parada sem confirmação. Confira o resultado antes de iniciar outra sessão.");
        }
        catch
        {
            // Any read or parse failure still returns a block, so the caller stops the motor
            // instead of trading unchecked.
            return new DailyTradingBlock("Limite diário indisponível",
                "Não foi possível verificar o limite diário. A IA permanece desligada; tente novamente após verificar os registros.");
        }
    }

    /// <summary>Próxima corretora da rotação salva, depois da atual, sem bloqueio hoje na conta
    /// escolhida; null quando não sobra nenhuma (parar por hoje).</summary>
    public static string? SuggestNextBrokerAfterBlock()
    {
        var prefs = LocalPrefsStore.LoadPrefs();
        var order = BrokerSequence.Normalize(LocalPrefsStore.LoadOperationPrefs().AutoBrokerRotationOrder);
        // Like BrokerSequence.Next it never wraps back to earlier brokers; a current broker
        // outside the rotation starts from the first one.
        var current = BrokerSequence.Normalize([prefs.Broker]).FirstOrDefault();
        var start = current is null ? 0 : order.ToList().IndexOf(current) + 1;
        return order.Skip(start).FirstOrDefault(broker => Read(broker, null, prefs.AccountMode) == null);
    }

    /// <summary>Le o <c>baseline</c> (capital da banca hoje, do qual o % e calculado) e o
    /// <c>pnl_percent</c> do arquivo que o motor grava ao parar. Usado SO por
    /// <see cref="WithLiveDayPnL"/> para refazer o % com o prejuizo/lucro recalculado ao
    /// vivo; se faltar algo, devolve null e o % fica como estava.</summary>
    private static (double baseline, double profit, double percent)? TryReadRiskNumbers(
        string broker, string accountMode)
    {
        var norm = LiveTradesReader.BrokerLabel(broker) switch
        {
            "IQ Option" => "iq_option", "Bullex" => "bullex", "CasaTrader" => "casatrader",
            "Quotex" => "quotex", "Binomo" => "binomo", "Pocket Option" => "pocketoption",
            _ => "",
        };
        if (norm.Length == 0) return null;
        var acct = accountMode.Equals("REAL", StringComparison.OrdinalIgnoreCase)
            || accountMode.Equals("LIVE", StringComparison.OrdinalIgnoreCase) ? "REAL" : "DEMO";
        var path = Path.Combine(LocalPrefsStore.UserRoot(), "daily_risk", $"{norm}_{acct}.json");
        if (!File.Exists(path)) return null;
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            var r = json.RootElement;
            // Missing fields become 0, and a 0 baseline makes the caller skip recomputing the
            // percent.
            double baseline = r.TryGetProperty("baseline", out var b) ? b.GetDouble() : 0;
            double profit = r.TryGetProperty("profit", out var p) ? p.GetDouble() : 0;
            double percent = r.TryGetProperty("pnl_percent", out var pp) ? pp.GetDouble() : 0;
            return (baseline, profit, percent);
        }
        catch { return null; }
    }

    private static string ExtractLockSuffix(string message)
    {
        var idx = message.IndexOf(LockMarker, StringComparison.Ordinal);
        // Also recognises an alternate lock sentence; everything from the marker to the end is
        // treated as the suffix.
        if (idx < 0)
            idx = message.IndexOf("A IA foi desligada para proteger o limite do dia.", StringComparison.Ordinal);
        if (idx < 0) return "";
        return message[idx..].Trim();
    }
}
