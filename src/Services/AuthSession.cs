/*
 * Holds the signed-in user's session in static properties that only these methods can set. SignIn
 * copies a login result into them, trimming text and turning blank values into null, or calls
 * SignOut when the result is null or not Ok. SignInPlaceholder fills only email and broker and
 * resets the plan fields. The credit balance is set only through AtualizarSaldo and cleared only
 * by SignOut.
 */
namespace EvteTo.Desktop.Services;

/// <summary>Dados preenchidos em memória após login (nunca persistidos aqui).</summary>
public static class AuthSession
{

    public static bool IsAuthenticated { get; private set; }
    public static string? Email { get; private set; }
    public static string? PlanId { get; private set; }
    public static string? PlanDisplayName { get; private set; }
    public static string? StripeProductId { get; private set; }
    public static IReadOnlyList<string> AllowedBrokers { get; private set; } = Array.Empty<string>();
    public static bool RealAccountAllowed { get; private set; }
    public static string? Broker { get; private set; }

    public const long CreditosMinimos = 20000;
    public static long? SaldoCreditos { get; private set; }
    /// <summary>
    /// False while the balance is unknown (null); for example, 19999 gives true and 20000 gives
    /// false.
    /// </summary>
    public static bool SemCreditos => SaldoCreditos is { } c && c < CreditosMinimos;

    /// <summary>Atualiza o saldo de créditos depois de uma mudança.</summary>
    public static void AtualizarSaldo(long saldo) => SaldoCreditos = saldo;

    public static void SignIn(AuthLoginResult? result)
    {
        if (result == null || !result.Ok)
        {
            SignOut();
            return;
        }

        Email = (result.Email ?? string.Empty).Trim();
        PlanId = string.IsNullOrWhiteSpace(result.PlanId) ? null : result.PlanId.Trim();
        PlanDisplayName = string.IsNullOrWhiteSpace(result.DisplayName) ? null : result.DisplayName.Trim();
        StripeProductId = string.IsNullOrWhiteSpace(result.StripeProductId) ? null : result.StripeProductId.Trim();
        var brokers = result.AllowedBrokers;
        // Blank entries are dropped and names are compared case-insensitively, so "IQ" and " iq"
        // collapse into the first one seen.
        AllowedBrokers = brokers == null
            ? new List<string>()
            : brokers.Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => b.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

        RealAccountAllowed = result.RealAccount;
        // The default broker is the first allowed one after filtering, or null when the list is
        // empty.
        Broker = AllowedBrokers.Count > 0 ? AllowedBrokers[0] : null;
        // Authentication depends only on a non-blank email, so an Ok result with an empty email
        // leaves the session unauthenticated but keeps the other fields set.
        IsAuthenticated = !string.IsNullOrWhiteSpace(Email);
    }

    /// <summary>
    /// Unlike SignIn, this leaves SaldoCreditos unchanged. The email must not be null, because Trim
    /// is called on it directly.
    /// </summary>
    public static void SignInPlaceholder(string email, string? broker = null)
    {
        Email = email.Trim();
        Broker = string.IsNullOrWhiteSpace(broker) ? null : broker.Trim();
        PlanId = null;
        PlanDisplayName = null;
        StripeProductId = null;
        AllowedBrokers = [];
        RealAccountAllowed = false;
        IsAuthenticated = !string.IsNullOrWhiteSpace(Email);
    }

    public static void SetBroker(string? broker)
    {
        Broker = string.IsNullOrWhiteSpace(broker) ? null : broker.Trim();
    }

    public static void SignOut()
    {
        Email = null;
        Broker = null;
        PlanId = null;
        PlanDisplayName = null;
        StripeProductId = null;
        AllowedBrokers = [];
        RealAccountAllowed = false;
        SaldoCreditos = null;
        IsAuthenticated = false;
    }
}
