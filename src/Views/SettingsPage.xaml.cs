/*
 * Code-behind for a settings page that loads and saves local trading preferences, broker logins,
 * the MCP token, voice and chat toggles, and the phone-link and two-step setup. LoadFromDisk fills
 * the controls from LocalPrefsStore while the _loading flag is set, so change handlers skip
 * recalculating. SaveAll_Click reads the controls back, clamps the numbers and writes both
 * preference objects. The broker rotation lives in the _seq list, which BuildSeqList redraws after
 * every drag or checkbox change. Account, credit and phone data come from ContaServidor calls, and
 * their results are written straight into text blocks and panel visibility.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class SettingsPage : Page {
  /// <summary>
  /// Foreground for a range toggle in the OFF state; SyncOnOffContent switches between this brush
  /// and the white one below.
  /// </summary>
  static readonly Microsoft.UI.Xaml.Media.SolidColorBrush OnOffMutedFg =
    new(Windows.UI.Color.FromArgb(255, 0x8C, 0x95, 0xAA));

  /// <summary>
  /// Foreground for a range toggle in the ON state.
  /// </summary>
  static readonly Microsoft.UI.Xaml.Media.SolidColorBrush OnOffWhiteFg =
    new(Windows.UI.Color.FromArgb(255, 255, 255, 255));

  /// <summary>
  /// Numeric limits, in percent of the bankroll. Stop loss runs from 0.1 to 3.5, the daily goal
  /// from 0.1 to 1.5, and fixed stake from 0.1 to 1.5. Each step is 0.1, which matches the
  /// one-decimal rounding done by the clamp helpers.
  /// </summary>
  const double PercentMin = 0.1;
  const double PercentMax = 3.5;
  const double GoalMax = 1.5;
  const double PercentStep = 0.1;
  const double StakeMin = 0.1;
  const double StakeMax = 1.5;
  const double StakeStep = 0.1;

  /// <summary>
  /// Loaded in LoadFromDisk and later changed in place by SaveAll_Click before being saved again,
  /// so any fields this page does not edit keep their loaded values.
  /// </summary>
  DesktopPrefs _prefs = new();
  /// <summary>
  /// True while controls are being filled in code. The change handlers check it and skip
  /// RefreshSummary, so half-loaded values are never used.
  /// </summary>
  private bool _loading;
  /// <summary>
  /// Display name for each broker key. The key order also sets the order of the unchecked rows that
  /// LoadFromDisk adds to the rotation list.
  /// </summary>
  static readonly Dictionary<string, string> SeqNomes = new() {
    ["iq_option"] = "IQ Option",
    ["bullex"] = "Bullex",
    ["casatrader"] = "CasaTrader",
    ["quotex"] = "Quotex",
    ["binomo"] = "Binomo",
    ["pocketoption"] = "Pocket Option",
  };
  /// <summary>
  /// For each broker key: the setting name that holds the email, and one or more setting names that
  /// hold the password. SaveCred_Click writes the same password into every listed secret.
  /// ShowCredBroker reads back only the first one.
  /// </summary>
  static readonly Dictionary<string, (string Chave, string[] Segredos)> CredChaves = new() {
    ["iq_option"] = ("IQ_EMAIL", new[] { "IQ_PASSWORD" }),
    ["bullex"] = ("BULLEX_EMAIL", new[] { "BULLEX_PASSWORD", "BULLUX_PASS" }),
    ["casatrader"] = ("CASATRADER_EMAIL", new[] { "CASATRADER_PASS" }),
    ["quotex"] = ("QUOTEX_EMAIL", new[] { "QUOTEX_PASS" }),
    ["binomo"] = ("BINOMO_EMAIL", new[] { "BINOMO_PASS" }),
    ["pocketoption"] = ("POCKET_EMAIL", new[] { "POCKET_PASS" }),
  };
  /// <summary>
  /// Broker rotation rows in display order. The checked entries, in this order, become the rotation
  /// order and the first broker when saving.
  /// </summary>
  List<(string Key, bool Checked)> _seq = new();

  /// <summary>
  /// Sets the voice and chat toggles with _carregandoVoz raised, so their Changed handlers only
  /// redraw icons and do not turn voice or chat on or off. Handlers are then attached for the
  /// conversation events and the Loaded and Unloaded events.
  /// </summary>
  public SettingsPage() {
    BootLog("SettingsPage ctor begin");
    try {
      InitializeComponent();
      _carregandoVoz = true;
      VozIaOn.IsChecked = !VozIa.Mudo;
      SyncIconeIa(VozIaOn);
      // The chat toggle shows on if the conversation is running or only saved as on.
      ConversaIaOn.IsChecked = ConversaVoz.Ativa || ConversaVoz.Salva;
      SyncIconeIa(ConversaIaOn);
      ConversaVoz.Conversou += OnConversou;
      ConversaVoz.Aviso += OnAvisoConversa;
      foreach (var d in EsferaVozRenderer.Cores.Keys)
        CorIaCombo.Items.Add(d);
      CorIaCombo.SelectedItem = EsferaVozRenderer.Cor;
      // Lowered only after the color list and its selection are set, so
      // CorIaCombo_SelectionChanged does not write the initial color back.
      _carregandoVoz = false;
      Loaded += OnLoaded;
      // A second Loaded handler starts loading the phone-link state alongside LoadFromDisk.
      Loaded += (_, _) => { CelCarregarAsync(); };
      // Stops the code countdown timer and detaches both static conversation events, so a page
      // that is no longer shown stops receiving callbacks.
      Unloaded += (_, _) => { _celTimer?.Stop(); _celTimer = null; ConversaVoz.Conversou -= OnConversou; ConversaVoz.Aviso -= OnAvisoConversa; };
      BootLog("SettingsPage ctor ok");
    }
    catch (Exception ex) {
      // Logs the failure and rethrows it, so the failure is recorded and the page is not created.
      BootLog("SettingsPage ctor FATAL: " + ex);
      throw;
    }
  }

  /// <summary>Cor da voz: a mais usada vence o item exibido.</summary>
  private void CorIaCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
    // Skips the initial selection made in the constructor.
    if (_carregandoVoz) return;
    if (CorIaCombo.SelectedItem is string nome)
      EsferaVozRenderer.Cor = nome;
  }

  private void VozIaOn_Changed(object sender, RoutedEventArgs e) {
    // The icon is redrawn even during loading, so it always matches the checked state. Only user
    // changes reach the mute setting.
    SyncIconeIa(VozIaOn);
    if (_carregandoVoz)
      return;
    VozIa.Mudo = !(VozIaOn.IsChecked ?? false);
    if (!VozIa.Mudo) VozIa.Falar("Voz ligada. Vou falar com você a cada entrada.");
  }

  /// <summary>
  /// Appends one timestamped line (round-trip "o" format) to a log file under the local application
  /// data folder. Every exception is swallowed, so logging can never break the page.
  /// </summary>
  private static void BootLog(string msg) {
    try {
      var root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvteTo");
      System.IO.Directory.CreateDirectory(root);
      System.IO.File.AppendAllText(System.IO.Path.Combine(root, "desktop_shell_boot.log"), $"[{DateTime.Now:o}] {msg}{Environment.NewLine}");
    }
    catch { /* log best-effort */ }
  }

  /// <summary>
  /// Any failure while loading is logged and not rethrown, so the page still appears with whatever
  /// controls were filled before the error.
  /// </summary>
  private void OnLoaded(object sender, RoutedEventArgs e) {
    BootLog("SettingsPage_Loaded begin");
    try {
      LoadFromDisk();
      BootLog("SettingsPage_Loaded end");
    }
    catch (Exception ex) {
      BootLog("SettingsPage_Loaded FATAL: " + ex);
    }
  }

  /// <summary>
  /// Chooses a title and summary for the license card. It builds a lowercase id from the plan id,
  /// or from the display name when there is no id, and matches it against three groups of aliases.
  /// For example, a null id with the name "Premium" gives the id "premium" and the Premium card. An
  /// unknown id shows the plan name as it is.
  /// </summary>
  void RefreshLicenseCard() {
    if (LicenseCurrentTitle == null || LicenseCurrentSummary == null)
      return;
    var planName = AuthSession.PlanDisplayName;
    var planId = AuthSession.PlanId;
    // When neither a plan name nor a plan id is set, the card shows the signed-out message.
    if (string.IsNullOrWhiteSpace(planName) && string.IsNullOrWhiteSpace(planId)) {
      LicenseCurrentTitle.Text = "Sem licença carregada";
      LicenseCurrentSummary.Text = "Faça login com a sua conta EvteTo para ver plano e créditos.";
      return;
    }
    var nome = string.IsNullOrWhiteSpace(planName) ? planId : planName;
    var id = (planId ?? nome).Trim().ToLowerInvariant();
    if (id is "basic" or "basico" or "básico" or "demo" or "stub" or "starter") {
      LicenseCurrentTitle.Text = "Acesso demo / legado";
      LicenseCurrentSummary.Text = "Conta ainda no antigo Básico (DEMO). Planos comerciais atuais: Intermediário e Premium.";
      return;
    }
    if (id is "pro" or "intermediario" or "intermediário" or "padrao" or "padrão") {
      LicenseCurrentTitle.Text = "Intermediário";
      LicenseCurrentSummary.Text = "Todas as corretoras · DEMO e REAL · limites de meta/stop do plano.";
      return;
    }
    if (id is "premium" or "prem") {
      LicenseCurrentTitle.Text = "Premium";
      LicenseCurrentSummary.Text = "Tudo do Intermediário + IA generativa + gráfico custom + futuros mercados.";
      return;
    }
    LicenseCurrentTitle.Text = nome;
    LicenseCurrentSummary.Text = "Licença ativa na sua conta EvteTo.";
  }

  /// <summary>
  /// Fills the credit card from two server calls: account balance first, then 30-day usage. A
  /// failed account call shows a dash and the server message. Any exception is only logged, so the
  /// texts keep their earlier content.
  /// </summary>
  async Task RefreshCreditosAsync() {
    if (CreditosSaldoText == null || CreditosUsoText == null || CreditosPacotesPanel == null)
      return;
    try {
      var c = await ContaServidor.GetContaAsync();
      if (!c.Ok) {
        CreditosSaldoText.Text = "—";
        CreditosUsoText.Text = string.IsNullOrWhiteSpace(c.Mensagem) ? "Faça login para ver seus créditos." : c.Mensagem;
        return;
      }
      // Numbers use Brazilian grouping, so 12345 is shown as "12.345".
      var pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
      CreditosSaldoText.Text = c.Saldo.ToString("N0", pt) + " créditos" +
        (c.SaldoTeste > 0 ? " · " + c.SaldoTeste.ToString("N0", pt) + " de teste (só DEMO)" : "");
      CreditosSaldoText.TextWrapping = TextWrapping.Wrap;
      // The packages panel is cleared first, so repeated refreshes do not stack cards. Cards are
      // added only when a status text block exists to receive purchase messages and the server
      // sent at least one package.
      CreditosPacotesPanel.Children.Clear();
      if (CreditosStatusText != null && c.Pacotes.Count > 0) {
        CreditosPacotesPanel.Children.Add(
          CompraCreditosDialog.CriarCards(c.Pacotes, CreditosStatusText));
      }
      var uso = await ContaServidor.GetUsoAsync(30);
      // Input and output tokens are added together into a single total.
      CreditosUsoText.Text = uso.Ok
          ? $"Últimos 30 dias: {uso.Chamadas.ToString("N0", pt)} análises da IA · {(uso.TokensEntrada + uso.TokensSaida).ToString("N0", pt)} tokens · {uso.CreditosGastos.ToString("N0", pt)} créditos usados"
          : "Consumo indisponível agora.";
    }
    catch (Exception ex) {
      BootLog("RefreshCreditos: " + ex.Message);
    }
  }

  /// <summary>
  /// Fills every control from saved preferences with _loading raised, and lowers it in finally even
  /// on failure. Exceptions are logged and rethrown; OnLoaded then catches them.
  /// </summary>
  private void LoadFromDisk() {
    _loading = true;
    try {
      BootLog("LoadFromDisk begin");
      _prefs = LocalPrefsStore.LoadPrefs();
      var operation = LocalPrefsStore.LoadOperationPrefs();
      var token = LocalPrefsStore.LoadIqMcpToken();
      // An empty or missing token leaves the box blank and keeps the default title.
      if (TokenBox != null) TokenBox.Password = token ?? string.Empty;
      if (TokenTitle != null) TokenTitle.Text = string.IsNullOrEmpty(token) ? "Token MCP" : "Inserir / alterar token";
      RefreshLicenseCard();
      RefreshCreditosAsync();

      // A missing plan becomes "pro", and legacy plan ids are also mapped to "pro" before the
      // combo is matched by tag.
      var plan = string.IsNullOrWhiteSpace(_prefs.ProductPlan) ? "pro" : _prefs.ProductPlan;
      if (plan == "stub" || plan == "starter" || plan == "basic" || plan == "basico" || plan == "básico") plan = "pro";
      SelectComboByTag(PlanCombo, plan, 0);
      if (CredBrokerCombo != null && CredBrokerCombo.SelectedIndex < 0) CredBrokerCombo.SelectedIndex = 0;
      ShowCredBroker();
      if (MetaBox != null) MetaBox.Text = _prefs.DailyMeta ?? string.Empty;
      // Only "REAL", in any letter case, selects the real account. Any other value selects demo.
      var contaReal = string.Equals(_prefs.AccountMode, "REAL", StringComparison.OrdinalIgnoreCase);
      if (ModeReal != null) ModeReal.IsChecked = contaReal;
      if (ModeDemo != null) ModeDemo.IsChecked = !contaReal;

      ApplyRangesToUi(operation.TradingTimeRanges);
      // When automatic rotation is enabled the combo shows "auto". Otherwise it shows the saved
      // mode, or "manual" when none is saved.
      SelectComboByTag(SeqModeCombo, operation.AutoBrokerRotationEnabled ? "auto" : (operation.AutoBrokerRotationMode ?? "manual"), 0);
      SelectComboByTag(ProfileCombo, string.IsNullOrWhiteSpace(operation.WsPlanId) ? "padrao" : operation.WsPlanId, 0);
      if (StopLossBox != null) StopLossBox.Text = FormatPercent(ClampPercent(operation.TradingStopLossPercent));
      if (StopGainBox != null) StopGainBox.Text = FormatGoal(operation.TradingGoalPercent);
      // Only "fixed" and "masaniello" are kept as they are. Any other stake mode shows as
      // "dynamic".
      SelectComboByTag(StakeModeCombo, operation.StakeMode is "fixed" or "masaniello" ? operation.StakeMode : "dynamic", 0);
      if (FixedStakeBox != null) FixedStakeBox.Text = FormatStakePercent(ClampStakePercent(operation.FixedStakePercent));
      SyncStakeModeUi();
      SelectComboByTag(MotorIaCombo, string.Equals(operation.MotorIa, "familia", StringComparison.OrdinalIgnoreCase) ? "familia" : "maestro", 0);
      SelectComboByTag(MaestroMercadosCombo, operation.MaestroMercados is "otc" or "ambos" ? operation.MaestroMercados : "op", 0);
      SyncMotorUi();

      var order = BrokerSequence.Normalize(operation.AutoBrokerRotationOrder ?? new List<string>()).ToList();
      // With no saved order, a default is built from the saved broker plus two fixed keys.
      // Distinct removes a repeat when the saved broker is one of those two.
      if (order.Count == 0) order = new List<string> {
        PrefsBrokerToSlot(_prefs.Broker), "casatrader", "bullex"
      }.Distinct().ToList();
      // The saved order comes first as checked rows, then every other SeqNomes key as an unchecked
      // row. For example, a saved order with one known key gives that key checked, followed by the
      // remaining five keys unchecked.
      _seq = order.Select(b => (b, true))
        .Concat(SeqNomes.Keys.Where(b => !order.Contains(b)).Select(b => (b, false))).ToList();
      BuildSeqList();
      RefreshSummary();
      BootLog("LoadFromDisk ok");
    }
    catch (Exception ex) {
      BootLog("LoadFromDisk FATAL: " + ex);
      throw;
    }
    finally {
      _loading = false;
    }
  }

  /// <summary>
  /// Pads the list to four entries by taking the default range at each missing index. For example,
  /// two saved ranges get defaults at indexes 2 and 3. The padding adds items to the list that was
  /// passed in.
  /// </summary>
  void ApplyRangesToUi(List<TradingTimeRange>? ranges) {
    ranges ??= OperationPrefs.DefaultRanges();
    while (ranges.Count < 4) ranges.Add(OperationPrefs.DefaultRanges()[ranges.Count]);

    RangeAStart.Text = ranges[0].Start;
    RangeAEnd.Text = ranges[0].End;
    SetOnOff(RangeAOn, ranges[0].Active);

    RangeBStart.Text = ranges[1].Start;
    RangeBEnd.Text = ranges[1].End;
    SetOnOff(RangeBOn, ranges[1].Active);

    RangeCStart.Text = ranges[2].Start;
    RangeCEnd.Text = ranges[2].End;
    SetOnOff(RangeCOn, ranges[2].Active);

    RangeDStart.Text = ranges[3].Start;
    RangeDEnd.Text = ranges[3].End;
    SetOnOff(RangeDOn, ranges[3].Active);
  }

  /// <summary>
  /// Sets the state and redraws the label in one step, so a toggle set in code shows the right
  /// ON/OFF text and color.
  /// </summary>
  static void SetOnOff(ToggleButton? btn, bool on) {
    if (btn == null) return;
    btn.IsChecked = on;
    SyncOnOffContent(btn);
  }

  static void SyncOnOffContent(ToggleButton btn) {
    var on = btn.IsChecked == true;
    btn.Content = on ? "ON" : "OFF";
    btn.Foreground = on ? OnOffWhiteFg : OnOffMutedFg;
  }

  /// <summary>
  /// The label is updated even during loading. Only the summary refresh is skipped.
  /// </summary>
  private void OnOff_Changed(object sender, RoutedEventArgs e) {
    if (sender is ToggleButton tb)
      SyncOnOffContent(tb);
    if (_loading)
      return;
    RefreshSummary();
  }

  /// <summary>
  /// Three overloads with the same body let one handler name serve routed, selection and text
  /// change events.
  /// </summary>
  private void OpField_Changed(object sender, RoutedEventArgs e) {
    if (_loading)
      return;
    RefreshSummary();
  }

  private void OpField_Changed(object sender, SelectionChangedEventArgs e) {
    if (_loading)
      return;
    RefreshSummary();
  }

  private void OpField_Changed(object sender, TextChangedEventArgs e) {
    if (_loading)
      return;
    RefreshSummary();
  }

  void RefreshSummary() {
    SyncMasaResumo();
  }

  /// <summary>
  /// Always returns exactly four ranges with fixed labels. Blank time boxes become "00:00" through
  /// NormTime, and the time text itself is not validated here.
  /// </summary>
  List<TradingTimeRange> CollectRangesFromUi() {
    return new List<TradingTimeRange> {
      new TradingTimeRange {
        Label = "Faixa A", Start = NormTime(RangeAStart.Text), End = NormTime(RangeAEnd.Text),
        Active = RangeAOn.IsChecked == true,
      },
      new TradingTimeRange {
        Label = "Faixa B", Start = NormTime(RangeBStart.Text), End = NormTime(RangeBEnd.Text),
        Active = RangeBOn.IsChecked == true,
      },
      new TradingTimeRange {
        Label = "Faixa C", Start = NormTime(RangeCStart.Text), End = NormTime(RangeCEnd.Text),
        Active = RangeCOn.IsChecked == true,
      },
      new TradingTimeRange {
        Label = "Faixa D", Start = NormTime(RangeDStart.Text), End = NormTime(RangeDEnd.Text),
        Active = RangeDOn.IsChecked == true,
      },
    };
  }

  static string NormTime(string? raw) {
    var t = (raw ?? string.Empty).Trim();
    return string.IsNullOrEmpty(t) ? "00:00" : t;
  }

  /// <summary>
  /// Accepts a comma or a dot as the decimal mark. Text that does not parse, NaN or infinity falls
  /// back to the given value, and both paths are clamped. For example, "2,04" becomes 2.04, rounds
  /// to 2.0 and stays 2.0. "9" is clamped to 3.5.
  /// </summary>
  static double ParsePercent(string? raw, double fallback) {
    if (double.TryParse((raw ?? string.Empty).Trim().Replace(',', '.'),
          System.Globalization.NumberStyles.Float,
          System.Globalization.CultureInfo.InvariantCulture, out var v) && !double.IsNaN(v) && !double.IsInfinity(v))
      return ClampPercent(v);
    return ClampPercent(fallback);
  }

  /// <summary>
  /// Rounds to one decimal with halves rounded away from zero, then clamps to 0.1–3.5. For example,
  /// 0.04 rounds to 0.0 and is raised to 0.1.
  /// </summary>
  static double ClampPercent(double v) {
    var r = Math.Round(v, 1, MidpointRounding.AwayFromZero);
    return Math.Clamp(r, PercentMin, PercentMax);
  }

  static string FormatPercent(double v) => ClampPercent(v).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

  static double ClampGoal(double v) => Math.Clamp(Math.Round(v, 1, MidpointRounding.AwayFromZero), PercentMin, GoalMax);

  /// <summary>
  /// The value is clamped twice: first to the stop range, then to the goal ceiling. For example,
  /// "2.0" gives 2.0 and then 1.5.
  /// </summary>
  static double ParseGoal(string? raw, double fallback) => ClampGoal(ParsePercent(raw, fallback));

  static string FormatGoal(double v) => ClampGoal(v).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>
  /// Same parsing as ParsePercent, but limited to the stake range 0.1–1.5.
  /// </summary>
  static double ParseStakePercent(string? raw, double fallback) {
    if (double.TryParse((raw ?? string.Empty).Trim().Replace(',', '.'),
          System.Globalization.NumberStyles.Float,
          System.Globalization.CultureInfo.InvariantCulture, out var v) && !double.IsNaN(v) && !double.IsInfinity(v))
      return ClampStakePercent(v);
    return ClampStakePercent(fallback);
  }

  static double ClampStakePercent(double v) {
    var r = Math.Round(v, 1, MidpointRounding.AwayFromZero);
    return Math.Clamp(r, StakeMin, StakeMax);
  }

  static string FormatStakePercent(double v) => ClampStakePercent(v).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

  private void MotorIa_Changed(object sender, SelectionChangedEventArgs e) {
    if (_loading) return;
    SyncMotorUi();
    RefreshSummary();
  }

  /// <summary>
  /// Only enables the markets combo. The selected engine does not change it.
  /// </summary>
  void SyncMotorUi() {
    if (MaestroMercadosCombo == null) return;
    MaestroMercadosCombo.IsEnabled = true;
  }

  private void StakeMode_Changed(object sender, SelectionChangedEventArgs e) {
    if (_loading) return;
    SyncStakeModeUi();
    RefreshSummary();
  }

  /// <summary>
  /// Fixed mode shows the stake panel fully and lets it be edited. Masaniello mode shows it dimmed
  /// to 0.35 with no clicks reaching it. Dynamic mode hides it. The Masaniello summary panel is
  /// visible only in masaniello mode.
  /// </summary>
  void SyncStakeModeUi() {
    if (FixedStakePanel == null) return;
    var mode = GetComboTag(StakeModeCombo) ?? "dynamic";
    var fixedMode = string.Equals(mode, "fixed", StringComparison.OrdinalIgnoreCase);
    FixedStakePanel.Visibility = fixedMode || mode == "masaniello" ? Visibility.Visible : Visibility.Collapsed;
    FixedStakePanel.Opacity = fixedMode ? 1.0 : 0.35;
    FixedStakePanel.IsHitTestVisible = fixedMode;
    if (MasanielloPanel != null)
      MasanielloPanel.Visibility = mode == "masaniello" ? Visibility.Visible : Visibility.Collapsed;
    SyncMasaResumo();
    if (FixedStakeLabel != null)
      FixedStakeLabel.Text = "Percentual fixo da banca por entrada (0,1% – 1,5%)";
  }

  // Resumo do Masaniello AUTOMÁTICO: com o stop e a meta do dia fixa o
  // ciclo (ops/wins) que a IA usa — a mesma matemática do desk (stake
  // servido a cada operação, payout 85%, losses = stop, ganho = meta).
  void SyncMasaResumo() {
    // Reads stop and goal with the same fallbacks as saving (3.5 and 1.5). It then looks for the
    // smallest cycle whose multiplier reaches need = 1 + goal/stop. With stop 3.5 and goal 1.5,
    // need is about 1.43.
    if (MasaResumo == null) return;
    var stop = ParsePercent(StopLossBox?.Text, PercentMax);
    var meta = ParseGoal(StopGainBox?.Text, 1.5);
    var need = 1.0 + meta / Math.Max(stop, PercentMin);
    // The starting best is only a placeholder. The search replaces it as soon as it finds a larger
    // multiplier.
    var best = (ops: 10, wins: 6, mult: Vn(10, 6));
    var found = false;
    // Tries 5 to 40 operations, with wins allowed only up to half of the operations. It stops at
    // the first pair that reaches need. Otherwise it keeps the pair with the largest multiplier,
    // and the text then reports that yield instead.
    for (var ops = 5; ops <= 40 && !found; ops++)
      for (var w = 1; w <= ops && (double)w / ops <= 0.5; w++) {
        var mult = Vn(ops, w);
        if (mult >= need) { best = (ops, w, mult); found = true; break; }
        if (mult > best.mult) best = (ops, w, mult);
      }
    MasaResumo.Text =
      $"Automático: o ciclo do dia usa {stop:0.#}% da banca (o seu stop) e busca {meta:0.#}% de lucro (a sua meta). " +
      $"Com acerto de 50%, ficam {best.ops} operações e {best.wins} wins (aceita {best.ops - best.wins} loss)" +
      (found ? "." : $"; o ciclo rende até {100 * (best.mult - 1) * stop / 100:0.##}% da banca.") +
      " Cada valor é recalculado depois de cada resultado, e ao vivo a IA usa o seu acerto real. Mude a meta e o stop acima para mudar o ciclo.";

    // Returns the bankroll multiplier for a cycle of n operations that must reach k wins. V(m, w)
    // is the value after m operations and w wins: 1 once k wins are reached, 0 when the remaining
    // wins no longer fit in the remaining operations, and (1+pay) to the power of the remaining
    // operations when every one of them must win. The memo table is rebuilt on each call.
    double Vn(int n, int k) {
      const double pay = 0.85; // payout típico da binária
      var memo = new Dictionary<(int, int), double>();
      double V(int m, int w) {
        if (w >= k) return 1.0;
        if (k - w > n - m) return 0.0; // meta inalcançável
        if (k - w == n - m) return Math.Pow(1 + pay, n - m);
        if (memo.TryGetValue((m, w), out var c)) return c;
        var up = V(m + 1, w + 1); var dn = V(m + 1, w);
        // Combines the win and loss branches into one value. For n=5, k=1, the values going back
        // from V(4,0)=1.85 are about 1.268, 1.107, 1.047 and 1.021, so Vn(5,1) is about 1.02.
        return memo[(m, w)] = (1 + pay) * up * dn / (dn + (1 + pay - 1) * up);
      }
      return V(0, 0);
    }
  }

  /// <summary>
  /// Each button nudges by one 0.1 step. The result is clamped, so 3.5 plus 0.1 on the stop stays
  /// at 3.5.
  /// </summary>
  private void StopLossMinus_Click(object sender, RoutedEventArgs e) => NudgePercent(StopLossBox, -PercentStep);
  private void StopLossPlus_Click(object sender, RoutedEventArgs e) => NudgePercent(StopLossBox, PercentStep);
  private void StopGainMinus_Click(object sender, RoutedEventArgs e) => NudgePercent(StopGainBox, -PercentStep);
  private void StopGainPlus_Click(object sender, RoutedEventArgs e) => NudgePercent(StopGainBox, PercentStep);
  private void FixedStakeMinus_Click(object sender, RoutedEventArgs e) => NudgeStake(FixedStakeBox, -StakeStep);
  private void FixedStakePlus_Click(object sender, RoutedEventArgs e) => NudgeStake(FixedStakeBox, StakeStep);

  /// <summary>
  /// Rewrites the box in canonical one-decimal form when it loses focus. The goal box uses the goal
  /// limits, and any other box uses the stop limits.
  /// </summary>
  private void StopPercent_LostFocus(object sender, RoutedEventArgs e) {
    if (sender is TextBox box)
      box.Text = ReferenceEquals(box, StopGainBox)
        ? FormatGoal(ParseGoal(box.Text, 1.5))
        : FormatPercent(ParsePercent(box.Text, PercentMax));
  }

  private void FixedStake_LostFocus(object sender, RoutedEventArgs e) {
    if (sender is TextBox box)
      box.Text = FormatStakePercent(ParseStakePercent(box.Text, 0.5));
  }

  /// <summary>
  /// Raises _loading while rewriting the text, so text-change handlers that check it skip the
  /// summary refresh. It restores the earlier value rather than false, so a nudge made during
  /// loading does not end that state early.
  /// </summary>
  void NudgePercent(TextBox? box, double delta) {
    try {
      if (box == null) return;
      var wasLoading = _loading;
      _loading = true;
      try {
        if (box == StopGainBox)
          box.Text = FormatGoal(ParseGoal(box.Text, 1.5) + delta);
        else
          box.Text = FormatPercent(ParsePercent(box.Text, PercentMax) + delta);
      }
      finally { _loading = wasLoading; }
    }
    catch (Exception ex) { BootLog("NudgePercent FATAL: " + ex); }
  }

  /// <summary>
  /// Same flag handling as NudgePercent. Missing or unparsable stake text is treated as 0.5 before
  /// the step is added.
  /// </summary>
  void NudgeStake(TextBox? box, double delta) {
    try {
      if (box == null) return;
      var wasLoading = _loading;
      _loading = true;
      try {
        var v = ParseStakePercent(box.Text, 0.5);
        box.Text = FormatStakePercent(v + delta);
      }
      finally { _loading = wasLoading; }
    }
    catch (Exception ex) { BootLog("NudgeStake FATAL: " + ex); }
  }

  /// <summary>
  /// Rebuilds every row from _seq. Each handler captures its own row index, so any change to _seq
  /// must be followed by a rebuild to keep the indexes correct.
  /// </summary>
  void BuildSeqList() {
    if (SeqList == null) return;
    SeqList.Children.Clear();
    var posicao = 0;
    for (var i = 0; i < _seq.Count; i++) {
      var idx = i;
      var (key, on) = _seq[i];
      var row = new Grid {
        ColumnSpacing = 10, Padding = new Thickness(10, 6, 10, 6),
        CornerRadius = new CornerRadius(10),
        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(20, 255, 255, 255)),
        BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 45, 45, 51)),
        BorderThickness = new Thickness(1), CanDrag = true, AllowDrop = true
      };
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

      var grip = new FontIcon {
        Glyph = "\uE76F", FontSize = 14,
        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 138, 143, 152)),
        VerticalAlignment = VerticalAlignment.Center
      };
      ToolTipService.SetToolTip(row, "Arraste para mudar a ordem");
      Services.HandCursor.Apply(row);
      // Drag & drop para reordenar.
      row.DragStarting += (s, a) => { a.Data.SetText("seq:" + idx); a.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move; row.Opacity = 0.5; };
      row.DropCompleted += (s, a) => { row.Opacity = 1; };
      row.DragOver += (s, a) => { a.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move; a.DragUIOverride.Caption = "Soltar aqui"; row.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 138, 31)); };
      row.DragLeave += (s, a) => row.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 45, 45, 51));
      // Moves the dragged item by removing it at its source index and inserting it at this row's
      // index. For example, in four rows, dragging row 0 onto row 2 puts that item at index 2 and
      // shifts the two rows that were between up one place.
      row.Drop += async (s, a) => {
        try {
          var text = await a.DataView.GetTextAsync();
          // The text is rejected when it has no prefix, does not parse, points at this same row or
          // is out of range.
          if (text.StartsWith("seq:") && int.TryParse(text[4..], out var from) && from != idx && from >= 0 && from < _seq.Count) {
            var item = _seq[from]; _seq.RemoveAt(from); _seq.Insert(idx, item);
          }
        } catch { }
        // The list is rebuilt even when the drop was rejected, so the highlighted border and the
        // faded source row are replaced by fresh rows.
        BuildSeqList(); RefreshSummary();
      };

      var check = new CheckBox { IsChecked = on, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
      Grid.SetColumn(check, 1);
      // Replaces the tuple in place with the new checked state and rebuilds, so the numbering of
      // the checked rows updates.
      check.Click += (s, a) => { _seq[idx] = (_seq[idx].Key, check.IsChecked == true); BuildSeqList(); RefreshSummary(); };

      // Only checked rows get a position number, counted in list order. Unchecked rows show just
      // the name, dimmed. Unknown keys show the raw key.
      var label = new TextBlock {
        Text = on ? $"{++posicao}.  {SeqNomes.GetValueOrDefault(key, key)}" : SeqNomes.GetValueOrDefault(key, key),
        VerticalAlignment = VerticalAlignment.Center,
        FontSize = 14,
        Opacity = on ? 1.0 : 0.50
      };
      Grid.SetColumn(label, 2);

      row.Children.Add(grip);
      row.Children.Add(check);
      row.Children.Add(label);
      SeqList.Children.Add(row);
    }
  }

  // --- Login da corretora ---

  string CredBrokerAtual() =>
    GetComboTag(CredBrokerCombo) ?? "iq_option";

  /// <summary>
  /// Loads the stored email and first secret for the selected broker into the boxes. It resets the
  /// reveal state and clears the status text. It also lists every broker whose first secret has a
  /// value.
  /// </summary>
  void ShowCredBroker() {
    if (CredBrokerCombo == null || CredEmailBox == null || CredPassBox == null) return;
    var b = CredBrokerAtual();
    var (chave, segredos) = CredChaves[b];
    var porSsid = chave.Length == 0;
    CredEmailBox.Visibility = porSsid ? Visibility.Collapsed : Visibility.Visible;
    CredEmailBox.Text = porSsid ? string.Empty : LocalPrefsStore.ReadEnvValue(chave) ?? string.Empty;
    CredPassBox.Header = porSsid ? "SSID" : "Senha";
    var salvoSegredo = LocalPrefsStore.ReadEnvValue(segredos[0]);
    CredPassBox.Password = salvoSegredo ?? string.Empty;
    CredPassBox.PasswordRevealMode = PasswordRevealMode.Hidden;
    CredEyeIcon.Glyph = "\uE7B3";
    var temSalvo = salvoSegredo != null;
    CredPassBox.PlaceholderText = temSalvo
      ? (porSsid ? "SSID salvo (cole um novo para trocar)" : "Senha salva (digite uma nova para trocar)")
      : (porSsid ? "42[\"auth\",{\"session\":\"...\",\"isDemo\":1,...}]" : "Senha da corretora");
    CredStatus.Text = string.Empty;
    // A broker counts as saved when its first secret setting has a value.
    var salvos = CredChaves
      .Where(kv => LocalPrefsStore.ReadEnvValue(kv.Value.Segredos[0]) != null)
      .Select(kv => SeqNomes.GetValueOrDefault(kv.Key, kv.Key)).ToList();
    CredSavedList.Text = salvos.Count == 0
      ? "Nenhuma corretora com login salvo ainda."
      : "Login salvo: " + string.Join(" · ", salvos);
  }

  private void CredBroker_Changed(object sender, SelectionChangedEventArgs e) => ShowCredBroker();

  /// <summary>
  /// Toggles between showing and hiding the password, changing the icon and tooltip to match.
  /// </summary>
  private void CredEye_Click(object sender, RoutedEventArgs e) {
    var show = CredPassBox.PasswordRevealMode != PasswordRevealMode.Visible;
    CredPassBox.PasswordRevealMode = show ? PasswordRevealMode.Visible : PasswordRevealMode.Hidden;
    CredEyeIcon.Glyph = show ? "\uED1A" : "\uE7B3";
    ToolTipService.SetToolTip(CredEyeButton, show ? "Esconder senha" : "Mostrar senha");
  }

  /// <summary>
  /// Writes the email and every secret name for the broker in one save call. ShowCredBroker runs
  /// before the status is set, because it clears CredStatus and reloads the stored values.
  /// </summary>
  private void SaveCred_Click(object sender, RoutedEventArgs e) {
    var b = CredBrokerAtual();
    var (chave, segredos) = CredChaves[b];
    var kv = new Dictionary<string, string>();
    if (chave.Length > 0) kv[chave] = CredEmailBox.Text;
    if (b == "bullex") kv["BULLUX_EMAIL"] = CredEmailBox.Text; // trampo de compat antigo
    foreach (var s in segredos) kv[s] = CredPassBox.Password;
    var (ok, msg) = LocalPrefsStore.SaveEnvValues(kv);
    ShowCredBroker();
    CredStatus.Text = msg;
    ShowSettingsNotice(ok ? $"Login da {SeqNomes.GetValueOrDefault(b, b)} salvo." : msg,
      ok ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
  }

  /// <summary>
  /// The title changes only when the save worked and the box was not blank.
  /// </summary>
  private void SaveToken_Click(object sender, RoutedEventArgs e) {
    var (ok, _, _) = LocalPrefsStore.SaveIqMcpToken(TokenBox.Password ?? string.Empty);
    if (ok && !string.IsNullOrWhiteSpace(TokenBox.Password))
      TokenTitle.Text = "Inserir / alterar token";
    ShowSettingsNotice(ok
        ? "Token salvo com sucesso."
        : "Não foi possível salvar o token. Confira o campo e tente novamente.",
      ok ? InfoBarSeverity.Success : InfoBarSeverity.Error);
  }

  /// <summary>
  /// Saves the trimmed token first and stops if saving fails. The connection test then runs on the
  /// thread pool through Task.Run, so the UI stays responsive. The button is disabled until the
  /// finally block re-enables it, which stops tests from overlapping.
  /// </summary>
  private async void TestMcp_Click(object sender, RoutedEventArgs e) {
    var token = (TokenBox.Password ?? string.Empty).Trim();
    if (string.IsNullOrEmpty(token)) {
      ShowSettingsNotice("Informe o token MCP antes de testar.", InfoBarSeverity.Warning);
      return;
    }
    var (ok, _, _) = LocalPrefsStore.SaveIqMcpToken(token);
    if (!ok) {
      ShowSettingsNotice("Não foi possível salvar o token. Tente novamente.", InfoBarSeverity.Error);
      return;
    }
    TokenTitle.Text = "Inserir / alterar token";
    ShowSettingsNotice("Conectando à IQ Option...", InfoBarSeverity.Informational);
    if (TestMcpButton != null) TestMcpButton.IsEnabled = false;
    try {
      var (conectou, _) = await Task.Run(() => new PythonProcessBridge().TestIqMcp(25000));
      ShowSettingsNotice(conectou
          ? "Token conectado à IQ Option com sucesso."
          : "Não foi possível conectar à IQ Option. Confira o token e sua conexão.",
        conectou ? InfoBarSeverity.Success : InfoBarSeverity.Error);
    }
    catch (Exception) {
      ShowSettingsNotice("Não foi possível testar a conexão. Tente novamente.", InfoBarSeverity.Error);
    }
    finally {
      if (TestMcpButton != null) TestMcpButton.IsEnabled = true;
    }
  }

  /// <summary>
  /// Clears only the box. The stored token is not changed.
  /// </summary>
  private void ClearToken_Click(object sender, RoutedEventArgs e) {
    TokenBox.Password = string.Empty;
    ShowSettingsNotice("Campo do token limpo. O token salvo não foi alterado.", InfoBarSeverity.Informational);
  }

  /// <summary>
  /// Saves general preferences, then operation preferences, then the token when one is typed. Any
  /// exception shows a single error notice, and preferences already saved stay saved.
  /// </summary>
  private void SaveAll_Click(object sender, RoutedEventArgs e) {
    try {
      var selected = _seq.Where(x => x.Checked).Select(x => x.Key).ToList();
      // With nothing checked, the first row is used. If _seq is empty, the default tuple has a
      // null key and "iq_option" is used.
      if (selected.Count == 0) selected.Add(_seq.FirstOrDefault().Key ?? "iq_option");
      var primeiro = LocalPrefsStore.NormalizeBroker(selected[0]);
      // The first broker is stored in the general preferences format, for example "iq_option"
      // becomes "iq".
      _prefs.Broker = SlotToPrefsBroker(primeiro);
      _prefs.AccountMode = (ModeReal.IsChecked ?? false) ? "REAL" : "DEMO";
      _prefs.DailyMeta = MetaBox.Text?.Trim() ?? string.Empty;
      _prefs.ProductPlan = GetComboTag(PlanCombo) ?? "stub";
      LocalPrefsStore.SavePrefs(_prefs);

      var rotacaoAuto = string.Equals(GetComboTag(SeqModeCombo) ?? "manual", "auto", StringComparison.OrdinalIgnoreCase);
      var lista = selected.Select(LocalPrefsStore.NormalizeBroker).Distinct().ToList();

      var options = new OperationPrefs {
        AutoBrokerRotationEnabled = rotacaoAuto,
        AutoBrokerRotationMode = rotacaoAuto ? "auto" : "manual",
        AutoBrokerRotationOrder = lista,
        LastBroker = lista[0],
        TradingTimeRanges = CollectRangesFromUi(),
        WsPlanId = GetComboTag(ProfileCombo) ?? "padrao",
        TradingStopLossPercent = ParsePercent(StopLossBox?.Text, PercentMax),
        TradingGoalPercent = ParseGoal(StopGainBox?.Text, 1.5),
        StakeMode = GetComboTag(StakeModeCombo) ?? "dynamic",
        MotorIa = "maestro",
        MaestroMercados = GetComboTag(MaestroMercadosCombo) ?? "ambos",
        FixedStakePercent = ParseStakePercent(FixedStakeBox?.Text, 0.5),
        // Marks the Masaniello default as applied, so the next load keeps the stake mode chosen here.
        MasaPadrao781 = true
      };
      // The boxes are rewritten with the clamped values that were saved, so the screen matches
      // what was stored.
      if (StopLossBox != null) StopLossBox.Text = FormatPercent(options.TradingStopLossPercent);
      if (StopGainBox != null) StopGainBox.Text = FormatGoal(options.TradingGoalPercent);
      if (FixedStakeBox != null) FixedStakeBox.Text = FormatStakePercent(options.FixedStakePercent);
      LocalPrefsStore.SaveOperationPrefs(options);

      var token = TokenBox.Password?.Trim() ?? string.Empty;
      // The token is saved only when the box is not blank. If that save fails, a warning replaces
      // the success notice, but the preferences have already been written.
      if (!string.IsNullOrEmpty(token)) {
        var (tokOk, _, _) = LocalPrefsStore.SaveIqMcpToken(token);
        if (!tokOk) {
          RefreshSummary();
          ShowSettingsNotice("Configurações salvas, mas não foi possível salvar o token. Tente novamente.",
            InfoBarSeverity.Warning);
          return;
        }
      }
      RefreshSummary();
      ShowSettingsNotice("Dados salvos com sucesso.", InfoBarSeverity.Success);
    }
    catch (Exception) {
      ShowSettingsNotice("Não foi possível salvar os dados. Tente novamente.", InfoBarSeverity.Error);
    }
  }
  /// <summary>
  /// Set while the voice and chat toggles are changed in code, so their Changed handlers only
  /// redraw icons.
  /// </summary>
  bool _carregandoVoz;
  private void ConversaIaOn_Changed(object sender, RoutedEventArgs e) {
    SyncIconeIa(ConversaIaOn);
    if (_carregandoVoz)
      return;
    if (ConversaIaOn.IsChecked == true) {
      // The conversation context is copied before Ligar is called.
      ConversaVoz.Contexto = AiCockpitPage.ContextoConversa;
      ConversaVoz.Ligar();
      ShowSettingsNotice("Conversa ligada: pode falar com a IA.", InfoBarSeverity.Success);
    }
    else
      ConversaVoz.Desligar();
  }
  /// <summary>
  /// The update is queued on the page's dispatcher, so the text change runs on the UI thread.
  /// </summary>
  void OnConversou(string ouvido, string resposta) {
    DispatcherQueue.TryEnqueue(() => {
      ConversaTexto.Text = $"Você: {ouvido}\nIA: {resposta}";
      ConversaTexto.Visibility = Visibility.Visible;
    });
  }
  /// <summary>
  /// Shows the warning, then resets the toggle to the conversation's actual running state.
  /// _carregandoVoz is raised around that change so the Changed handler does not call Ligar or
  /// Desligar.
  /// </summary>
  void OnAvisoConversa(string msg) {
    DispatcherQueue.TryEnqueue(() => {
      ShowSettingsNotice(msg, InfoBarSeverity.Warning);
      _carregandoVoz = true;
      ConversaIaOn.IsChecked = ConversaVoz.Ativa;
      SyncIconeIa(ConversaIaOn);
      _carregandoVoz = false;
    });
  }
  /// <summary>
  /// Replaces the toggle content with an icon that depends on which toggle it is and on its state.
  /// Checked toggles get a white icon, unchecked ones a gray icon.
  /// </summary>
  void SyncIconeIa(ToggleButton btn) {
    if (btn == null)
      return;
    var on = btn.IsChecked == true;
    string glifo;
    if (btn == ConversaIaOn)
      glifo = on ? "\uE720" : "\uEC54"; // chat | chat desligado
    else
      glifo = on ? "\uE767" : "\uE74F"; // volume | mudo
    btn.Content = new Microsoft.UI.Xaml.Controls.FontIcon {
      Glyph = glifo, FontSize = 15,
      Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
        on ? Windows.UI.Color.FromArgb(255, 255, 255, 255) : Windows.UI.Color.FromArgb(255, 138, 143, 152))
    };
  }

  /// <summary>
  /// Maps the severity to a fixed title and opens the shared notice bar. Each call replaces the
  /// previous message.
  /// </summary>
  void ShowSettingsNotice(string message, InfoBarSeverity severity) {
    SettingsNotice.Title = severity switch {
      InfoBarSeverity.Success => "Tudo certo",
      InfoBarSeverity.Warning => "Atenção",
      InfoBarSeverity.Error => "Não foi possível concluir",
      _ => "Informação",
    };
    SettingsNotice.Message = message;
    SettingsNotice.Severity = severity;
    SettingsNotice.IsOpen = true;
  }

  /// <summary>
  /// Unknown keys fall back to "iq". Both pocket spellings map to the same value.
  /// </summary>
  static string SlotToPrefsBroker(string normalized) => normalized switch {
    "iq_option" => "iq",
    "casatrader" => "casatrader",
    "quotex" => "quotex",
    "binomo" => "binomo",
    "pocketoption" or "pocket" => "pocketoption",
    "bullex" => "bullex",
    _ => "iq",
  };

  /// <summary>
  /// Falls back to "iq_option" when NormalizeBroker returns null or empty.
  /// </summary>
  static string PrefsBrokerToSlot(string prefsBroker) {
    // Fallback para IQ Option.
    var n = LocalPrefsStore.NormalizeBroker(prefsBroker);
    if (!string.IsNullOrEmpty(n)) return n;
    return "iq_option";
  }

  /// <summary>
  /// Selects the first item whose Tag matches, ignoring letter case and surrounding spaces. When
  /// nothing matches it selects the fallback index, so a saved value the combo does not offer
  /// resets to the first item.
  /// </summary>
  static void SelectComboByTag(ComboBox? combo, string? tag, int fallbackIndex) {
    if (combo == null) return;
    var want = (tag ?? string.Empty).Trim().ToLowerInvariant();
    for (var i = 0; i < combo.Items.Count; i++) {
      if (combo.Items[i] is ComboBoxItem item &&
          string.Equals(item.Tag?.ToString(), want, StringComparison.OrdinalIgnoreCase)) {
        combo.SelectedIndex = i;
        return;
      }
    }
    combo.SelectedIndex = fallbackIndex;
  }

  /// <summary>
  /// Returns null when nothing is selected, when the item is not a ComboBoxItem or when its Tag is
  /// null.
  /// </summary>
  static string? GetComboTag(ComboBox? combo) =>
    combo?.SelectedItem is ComboBoxItem { Tag: { } t } ? t.ToString() : null;

  // =========================================================
  // CELULAR (Telegram) e VERIFICAÇÃO EM 2 ETAPAS (Google Authenticator)
  // =========================================================
  DispatcherTimer? _celTimer;
  /// <summary>
  /// Local time when the current linking code expires. The timer tick counts down against it.
  /// </summary>
  DateTime _celExpira;

  /// <summary>
  /// Shows the phone-link and two-step state returned by the server. The disconnect button is shown
  /// only when linked, and the enable button only when two-step is off. On failure, both texts
  /// report the problem.
  /// </summary>
  async Task CelCarregarAsync() {
    try {
      var estado = await ContaServidor.TelegramAsync("estado");
      if (!estado.Ok) {
        CelStatus.Text = estado.Mensagem ?? "Faça login para ligar o celular.";
        Cel2faStatus.Text = "";
        return;
      }
      CelStatus.Text = estado.Ligado
        ? "Ligado ao Telegram" + (string.IsNullOrWhiteSpace(estado.Nome) ? "" : $" de {estado.Nome}") + ". Abra o bot e toque em Minha IA."
        : "Toque em Gerar código, abra o bot EvteTo no Telegram, vá em Minha IA e digite o código.";
      CelDesligarButton.Visibility = estado.Ligado ? Visibility.Visible : Visibility.Collapsed;
      Cel2faStatus.Text = estado.Totp
        ? "Ativo. Para ligar a IA pelo celular, o Telegram vai pedir o código do Google Authenticator."
        : "Ative para poder LIGAR a IA pelo celular (desligar funciona sem código).";
      Cel2faAtivarButton.Visibility = estado.Totp ? Visibility.Collapsed : Visibility.Visible;
    }
    catch (Exception ex) { CelStatus.Text = "Não foi possível carregar: " + ex.Message; }
  }

  /// <summary>
  /// Requests a linking code and shows it split after the third character, for example "123456"
  /// becomes "123 456". It then starts a one-second countdown. Any timer from an earlier code is
  /// stopped first, so only one countdown runs.
  /// </summary>
  async void CelGerar_Click(object sender, RoutedEventArgs e) {
    CelGerarButton.IsEnabled = false;
    try {
      var r = await ContaServidor.TelegramAsync("codigo");
      if (!r.Ok || string.IsNullOrEmpty(r.Codigo)) {
        CelStatus.Text = r.Mensagem ?? "Não foi possível gerar o código.";
        return;
      }
      CelCodigo.Text = r.Codigo[..3] + " " + r.Codigo[3..];
      CelCodigoPainel.Visibility = Visibility.Visible;
      // When the server gives no positive lifetime, 300 seconds is used.
      _celExpira = DateTime.Now.AddSeconds(r.ExpiraSeg > 0 ? r.ExpiraSeg : 300);
      _celTimer?.Stop();
      _celTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
      _celTimer.Tick += async (_, _) => {
        // When the time is up, the panel is hidden and the state reloaded. Otherwise the remaining
        // time is shown as minutes and seconds, for example 125 s becomes "2:05".
        var falta = _celExpira - DateTime.Now;
        if (falta <= TimeSpan.Zero) {
          _celTimer?.Stop();
          CelCodigoPainel.Visibility = Visibility.Collapsed;
          await CelCarregarAsync();
          return;
        }
        CelExpira.Text = $"Digite no Telegram (bot EvteTo → Minha IA). Vale por mais {falta.Minutes}:{falta.Seconds:00}.";
        // Polls the server when the whole remaining seconds are a multiple of 10, which is about
        // every tenth tick. A confirmed link ends the countdown early.
        if ((int)falta.TotalSeconds % 10 == 0) {
          var st = await ContaServidor.TelegramAsync("estado");
          if (st.Ok && st.Ligado) {
            _celTimer?.Stop();
            CelCodigoPainel.Visibility = Visibility.Collapsed;
            await CelCarregarAsync();
          }
        }
      };
      _celTimer.Start();
    }
    finally { CelGerarButton.IsEnabled = true; }
  }

  void CelAbrirBot_Click(object sender, RoutedEventArgs e) {
    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://t.me/EvteToIA_bot") { UseShellExecute = true }); }
    catch { }
  }

  /// <summary>
  /// Asks the server to unlink. The state is reloaded afterwards whether or not this worked.
  /// </summary>
  async void CelDesligar_Click(object sender, RoutedEventArgs e) {
    var r = await ContaServidor.TelegramAsync("desligar");
    if (!r.Ok) CelStatus.Text = r.Mensagem ?? "Não foi possível desligar.";
    await CelCarregarAsync();
  }

  /// <summary>
  /// Starts two-step setup and turns the returned URI into a PNG QR code (ECC level M, 8 pixels per
  /// module) loaded into a bitmap. It also shows the secret for manual entry and reveals the code
  /// entry panel.
  /// </summary>
  async void Cel2faAtivar_Click(object sender, RoutedEventArgs e) {
    Cel2faAtivarButton.IsEnabled = false;
    try {
      var d = await ContaServidor.DoisFatoresAsync("iniciar", "");
      if (!d.Ok || string.IsNullOrEmpty(d.Segredo) || string.IsNullOrEmpty(d.Uri)) {
        Cel2faStatus.Text = d.Mensagem ?? "Não foi possível começar.";
        return;
      }
      var png = new QRCoder.PngByteQRCode(
        new QRCoder.QRCodeGenerator().CreateQrCode(d.Uri, QRCoder.QRCodeGenerator.ECCLevel.M)).GetGraphic(8);
      var img = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
      using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream()) {
        await stream.WriteAsync(png.AsBuffer());
        // The stream is rewound to the start after writing, so the bitmap reads the PNG from its
        // first byte.
        stream.Seek(0);
        await img.SetSourceAsync(stream);
      }
      Cel2faQr.Source = img;
      // Groups the secret into blocks of four, with a shorter last block. For example, a
      // 10-character secret gives (10+3)/4 = 3 groups of 4, 4 and 2 characters.
      Cel2faChave.Text = string.Join(" ", Enumerable.Range(0, (d.Segredo.Length + 3) / 4).Select(i => d.Segredo.Substring(i * 4, Math.Min(4, d.Segredo.Length - i * 4))));
      Cel2faPainel.Visibility = Visibility.Visible;
      Cel2faCodigoPainel.Visibility = Visibility.Visible;
      Cel2faAtivarButton.Visibility = Visibility.Collapsed;
      Cel2faStatus.Text = "Depois de adicionar, digite o código de 6 números que aparece no autenticador.";
    }
    catch (Exception ex) { Cel2faStatus.Text = "Erro: " + ex.Message; }
    finally { Cel2faAtivarButton.IsEnabled = true; }
  }

  /// <summary>
  /// Keeps only the digits from the input, so "123 456" becomes "123456". The code must have
  /// exactly six digits before it is sent. After confirmation, the QR code and secret are cleared
  /// from the screen.
  /// </summary>
  async void Cel2faConfirmar_Click(object sender, RoutedEventArgs e) {
    var codigo = new string((Cel2faCodigo.Text ?? "").Where(char.IsDigit).ToArray());
    if (codigo.Length != 6) { Cel2faStatus.Text = "Digite os 6 números do autenticador."; return; }
    Cel2faConfirmar.IsEnabled = false;
    try {
      var d = await ContaServidor.DoisFatoresAsync("ativar", codigo);
      if (!d.Ok || !d.Ativo) { Cel2faStatus.Text = d.Mensagem ?? "Código incorreto."; return; }
      Cel2faPainel.Visibility = Visibility.Collapsed;
      Cel2faCodigoPainel.Visibility = Visibility.Collapsed;
      Cel2faCodigo.Text = "";
      Cel2faQr.Source = null;
      Cel2faChave.Text = "";
      await CelCarregarAsync();
    }
    finally { Cel2faConfirmar.IsEnabled = true; }
  }
}
