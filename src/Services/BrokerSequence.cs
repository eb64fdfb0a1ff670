/*
 * Decides which broker may start after the current one has stopped, and checks daily time windows.
 * PrepareNext polls the caller's stillActive between steps. It also requires the completed broker
 * to report a financial stop both before and after every broker's results are confirmed. Only then
 * does it accept the candidate from Next, and only if that candidate carries no block at all.
 * Normalize turns free-form broker names into the canonical keys that the other methods walk in
 * order.
 */
namespace EvteTo.Desktop.Services;

/// <summary>
/// Sequência segura de corretoras: a próxima só é liberada depois de um stop financeiro confirmado
/// da corretora atual. A próxima corretora é a primeira sem stop financeiro depois dela.
/// </summary>
public static class BrokerSequence
{
    /// <summary>
    /// Returns one of three outcomes: a broker key to start, a reason text, or Abandoned=true with
    /// both strings null. A null broker with a null reason means no later broker is free of a
    /// financial stop.
    /// </summary>
    public static (string? NextBroker, string? ConfirmationReason, bool Abandoned) PrepareNext(
        IEnumerable<string?> order,
        string completedBroker,
        Func<string, DailyTradingBlock?> readLimit,
        Func<string, bool> confirmResults,
        Func<bool> stillActive)
    {
        if (!stillActive()) return (null, null, true);

        var completedLimit = readLimit(completedBroker);
        if (completedLimit?.IsFinancialStop != true)
            return (null, "A corretora atual não tem um stop financeiro confirmado.", false);

        // Verificação completa antes de disparar o login de qualquer próxima corretora.
        foreach (var item in Normalize(order))
        {
            if (!stillActive()) return (null, null, true);
            // confirmResults runs over every normalized broker, not only the completed one, and
            // the first false ends the check before any later broker is asked.
            if (!confirmResults(item))
                return (null, "Resultado pendente de confirmacao. Nenhuma outra corretora foi iniciada.", false);
        }

        if (!stillActive()) return (null, null, true);
        // The limit is read again because its state can change while results are being confirmed.
        if (readLimit(completedBroker)?.IsFinancialStop != true)
            return (null, "O estado do limite mudou durante a confirmacao dos resultados.", false);

        var next = Next(order, completedBroker, readLimit);
        if (next is not null)
        {
            var limit = readLimit(next);
            // Next already skips financial stops, so any block found here cancels the hand-off and
            // reports that block's message.
            if (limit is not null)
                return (null, limit.Message, false);
        }

        return (next, null, false);
    }

    /// <summary>Janela diária de horários. Invertida atravessa meia-noite.</summary>
    public static bool IsWithinWindow(IEnumerable<(bool Enabled, string Start, string End)> ranges, DateTime now)
    {
        // Seconds are dropped and both ends are inclusive. For the inverted range 22:00 to 02:00,
        // 23:30 and 01:59 match but 12:00 does not. When start equals end, only that one minute
        // matches. Disabled or unparsable ranges never match, and an empty list gives false.
        var minute = new TimeSpan(now.Hour, now.Minute, 0);
        return ranges.Any(range =>
            range.Enabled
            && TimeSpan.TryParseExact(range.Start, @"hh\:mm", null, out var start)
            && TimeSpan.TryParseExact(range.End, @"hh\:mm", null, out var end)
            && start < TimeSpan.FromDays(1)
            && end < TimeSpan.FromDays(1)
            && (end < start ? minute >= start || minute <= end : minute >= start && minute <= end));
    }

    /// <summary>
    /// Trims and lowercases each name, maps aliases to one key, and drops null, blank and unknown
    /// names. Only the first copy of each key is kept, in its original order; for example IQ, casa,
    /// iq_option and foo become iq_option and casatrader.
    /// </summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string?> order) =>
        order
        .Select(value => (value ?? "").Trim().ToLowerInvariant() switch
        {
            "iq" or "iqoption" or "iq_option" => "iq_option",
            "casa" or "casa_trader" or "casatrader" => "casatrader",
            "bullux" or "bullex" => "bullex",
            "quotex" => "quotex",
            "binomo" => "binomo",
            "pocket" or "pocketoption" => "pocketoption",
            _ => ""
        })
        .Where(value => value.Length > 0)
        .Distinct()
        .ToArray();

    public static string? Next(
        IEnumerable<string?> order,
        string? completedBroker,
        Func<string, DailyTradingBlock?> readLimit)
    {
        var brokers = Normalize(order).ToList();
        var start = 0;
        // A completed broker that normalizes to nothing or is not in the list yields null rather
        // than restarting from the top. With no completed broker, the search starts at the first
        // entry.
        if (completedBroker is not null)
        {
            var completed = Normalize([completedBroker]).FirstOrDefault();
            start = completed is null ? -1 : brokers.IndexOf(completed);
            if (start < 0) return null;
            start++;
        }

        // Only brokers after the completed one are scanned. For example, with order iq, bullex,
        // quotex, completed iq and bullex on a financial stop, the result is quotex.
        for (var i = start; i < brokers.Count; i++)
        {
            if (readLimit(brokers[i])?.IsFinancialStop != true)
                return brokers[i];
        }

        return null;
    }
}
