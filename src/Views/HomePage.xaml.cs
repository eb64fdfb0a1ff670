/*
 * Builds the home page's behaviour: it loads brand images with short delays, switches all visible
 * text between two languages, keeps a background grid overlay sized to the page and makes the bot
 * image bob up and down. The Loaded handler is the main path. It schedules one-shot timers for the
 * logo (400 ms), flag (550 ms) and bot (700 ms), fills the session hint and puts the animated
 * sections straight into their final state. Language changes route through ApplyLanguage, which
 * reads a shared copy table. Each startup step writes a line to a boot log so a failed stage can
 * be traced.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using EvteTo.Desktop.Services;

namespace EvteTo.Desktop.Views;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Drives the bot bobbing; it is non-null only while the animation runs, and StopBotFloat
    /// clears it.
    /// </summary>
    private DispatcherTimer? _floatTimer;
    /// <summary>
    /// Angle in radians fed to Math.Sin; it is reset to 0 each time the float starts.
    /// </summary>
    private double _floatPhase;
    /// <summary>
    /// Set once the grid has actually been drawn; a call skipped for a too-small size leaves it
    /// false so a later call can still build it.
    /// </summary>
    private bool _gridBuilt;
    private bool _firstLayoutLogged;
    /// <summary>
    /// Starts from the stored app language, so the flag timer can restore English without user
    /// action.
    /// </summary>
    private string _lang = AppLanguage.Current;

    public HomePage()
    {
        BootLog("HomePage ctor begin");
        InitializeComponent();
        // This is Portuguese text; ApplyLanguage later overwrites it with the version string of
        // the chosen language.
        VersionText.Text = "Versão " + AppUpdateChecker.CurrentVersion;
        BootLog("HomePage InitializeComponent ok");
        Loaded += HomePage_Loaded;
        LayoutUpdated += HomePage_FirstLayout;
        SizeChanged += HomePage_SizeChanged;
        // Stops the float timer when the page leaves the tree, so its ticks no longer touch the
        // page's transform.
        Unloaded += (_, _) => StopBotFloat();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
    }

    /// <summary>
    /// Appends a timestamped line under local application data, creating the folder on each call;
    /// every error is swallowed so logging can never throw into UI code.
    /// </summary>
    private static void BootLog(string msg)
    {
        try
        {
            var path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvteTo",
                "desktop_shell_boot.log");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            System.IO.File.AppendAllText(path, $"[{DateTime.Now:o}] {msg}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private void HomePage_Loaded(object sender, RoutedEventArgs e)
    {
        BootLog("HomePage_Loaded begin");
        // Draws the grid only if the page already measures at least 40×40; otherwise SizeChanged
        // builds it later.
        BuildGridOverlay();

        // Each startup step has its own try block, so one failing step does not stop the ones
        // after it.
        try
        {
            BootLog("logo next-tick");
            var logoTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            logoTimer.Tick += (_, _) =>
            {
                // Stopping on the first tick makes every one of these timers fire only once.
                logoTimer.Stop();
                try
                {
                    LogoImage.Source = BrandAssets.CreateLogoImage();
                    BootLog(LogoImage.Source is null ? "logo missing" : "logo ok delayed");
                }
                catch (Exception ex)
                {
                    BootLog("logo error: " + ex);
                }
            };
            logoTimer.Start();
        }
        catch (Exception ex)
        {
            BootLog("logo error: " + ex);
        }

        try
        {
            var botTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            botTimer.Tick += (_, _) =>
            {
                botTimer.Stop();
                try
                {
                    if (BotImage is null)
                    {
                        BootLog("bot image null");
                        return;
                    }

                    // A null source means the image could not be created; the float then never
                    // starts, so nothing moves an empty image.
                    BotImage.Source = BrandAssets.CreateBotImage();
                    BootLog(BotImage.Source is null ? "bot missing file" : "bot ok (stream ui png)");
                    if (BotImage.Source is not null)
                        StartBotFloat();
                }
                catch (Exception ex)
                {
                    BootLog("bot error: " + ex);
                }
            };
            botTimer.Start();
            BootLog("bot scheduled +700ms");
        }
        catch (Exception ex)
        {
            BootLog("bot schedule error: " + ex);
        }

        try
        {
            var flagTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(550) };
            flagTimer.Tick += (_, _) =>
            {
                flagTimer.Stop();
                try
                {
                    if (FlagImage is null)
                        return;
                    // The flag and label always follow _lang. The full text switch only runs for
                    // English, because Portuguese has no ApplyLanguage call here and keeps the
                    // texts already shown.
                    FlagImage.Source = BrandAssets.CreateFlagImage(_lang);
                    if (LangLabel is not null)
                        LangLabel.Text = _lang;
                    if (_lang == "EN")
                        ApplyLanguage("EN");
                    BootLog(FlagImage.Source is null ? "flag missing" : "flag ok delayed");
                }
                catch (Exception ex)
                {
                    BootLog("flag error: " + ex);
                }
            };
            flagTimer.Start();
        }
        catch (Exception ex)
        {
            BootLog("flag schedule error: " + ex);
        }

        try
        {
            RefreshSessionHint();
            BootLog("session ok");
        }
        catch (Exception ex)
        {
            BootLog("session error: " + ex);
        }

        try
        {
            BootLog("grid skipped (heap-safe boot)");
        }
        catch (Exception ex)
        {
            BootLog("grid schedule error: " + ex);
        }

        try
        {
            // These elements are set to their final visible state directly, with no animation.
            HeaderBar.Opacity = 1;
            HeroSection.Opacity = 1;
            FooterBar.Opacity = 1;
            CopySlideTransform.X = 0;
            BootLog("anims skipped (storyboard off)");
        }
        catch (Exception ex)
        {
            BootLog("anims static error: " + ex);
        }

        try
        {
            HandCursorFactory.Allow();
            BootLog("hand cursor allowed on load (created on hover)");
        }
        catch (Exception ex)
        {
            BootLog("hand cursor error: " + ex);
        }
        BootLog("HomePage_Loaded end");
    }

    private void HomePage_FirstLayout(object? sender, object e)
    {
        // LayoutUpdated fires on every layout pass; this flag limits the log to the first one
        // while the handler stays attached.
        if (_firstLayoutLogged)
            return;
        _firstLayoutLogged = true;
        BootLog("HomePage LayoutUpdated");
    }

    private void HomePage_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Forcing a rebuild makes the grid match every new size, not just the first.
        RebuildGrid(force: true);
    }

    private void BuildGridOverlay()
    {
        RebuildGrid(force: false);
    }

    /// <summary>
    /// When force is false, it builds at most once. When force is true, it always redraws, but both
    /// cases skip sizes under 40 px in either dimension.
    /// </summary>
    private void RebuildGrid(bool force)
    {
        if (!force && _gridBuilt)
            return;
        if (ActualWidth < 40 || ActualHeight < 40)
            return;

        ScratchGrid.Rebuild(GridOverlay, ActualWidth, ActualHeight, 56, 18);
        _gridBuilt = true;
    }

    private void ApplyLanguage(string lang)
    {
        // Any value other than "EN" maps to "PT", so the dictionary lookup below always finds an
        // entry.
        _lang = lang == "EN" ? "EN" : "PT";
        // Stores the choice app-wide, so the next HomePage starts in it through the _lang field
        // initializer.
        AppLanguage.Set(_lang);
        var copy = Copies[_lang];

        LangLabel.Text = _lang;
        FlagImage.Source = BrandAssets.CreateFlagImage(_lang);

        EyebrowText.Text = copy.Eyebrow;
        SetTitle(copy.TitlePre, copy.TitleAccent, copy.TitlePost);
        SetParagraph(copy.ParaPre, copy.ParaBold, copy.ParaPost);
        EnterLabel.Text = copy.Enter;
        NavBinaryLabel.Text = copy.NavBinary;
        NavAccountButton.Content = copy.NavAccount;
        NavTutorialButton.Content = copy.NavTutorial;
        VersionText.Text = copy.Version;

        Feat1Title.Text = copy.Feat1Title;
        Feat1Desc.Text = copy.Feat1Desc;
        Feat2Title.Text = copy.Feat2Title;
        Feat2Desc.Text = copy.Feat2Desc;
        Feat3Title.Text = copy.Feat3Title;
        Feat3Desc.Text = copy.Feat3Desc;
        Feat4Title.Text = copy.Feat4Title;
        Feat4Desc.Text = copy.Feat4Desc;
        Feat5Title.Text = copy.Feat5Title;
        Feat5Desc.Text = copy.Feat5Desc;

        // Runs after _lang changes, so the session hint is rebuilt in the new language.
        RefreshSessionHint();
    }

    private void SetTitle(string pre, string accent, string post)
    {
        // Clearing first keeps repeated language switches from stacking extra paragraphs.
        TitleBlock.Blocks.Clear();
        var p = new Paragraph();
        // The brushes are looked up by resource key at call time; a missing key throws here.
        p.Inlines.Add(new Run { Text = pre, Foreground = (Brush)Application.Current.Resources["BrandTextBrush"] });
        p.Inlines.Add(new Run { Text = accent, Foreground = (Brush)Application.Current.Resources["BrandAccentBrush"] });
        p.Inlines.Add(new Run { Text = post, Foreground = (Brush)Application.Current.Resources["BrandTextBrush"] });
        TitleBlock.Blocks.Add(p);
    }

    private void SetParagraph(string pre, string bold, string post)
    {
        ParagraphBlock.Blocks.Clear();
        var p = new Paragraph();
        p.Inlines.Add(new Run { Text = pre, Foreground = (Brush)Application.Current.Resources["BrandMutedBrush"] });
        // Only the middle run is bold, and it uses the main text brush so it stands out from the
        // muted runs around it.
        p.Inlines.Add(new Run { Text = bold, FontWeight = FontWeights.Bold, Foreground = (Brush)Application.Current.Resources["BrandTextBrush"] });
        p.Inlines.Add(new Run { Text = post, Foreground = (Brush)Application.Current.Resources["BrandMutedBrush"] });
        ParagraphBlock.Blocks.Add(p);
    }

    private void RefreshSessionHint()
    {
        // The hint is empty when nobody is signed in, so the text block shows nothing.
        SessionHint.Text = AuthSession.IsAuthenticated
            ? (_lang == "EN" ? "Local session: " + AuthSession.Email : "Sessão local: " + AuthSession.Email)
            : string.Empty;
    }

    private void StartBotFloat()
    {
        // Stopping any running timer first keeps two timers from driving the same transform.
        StopBotFloat();
        _floatPhase = 0;
        // The interval is 62 ms, about 16 ticks per second.
        _floatTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(62) };
        _floatTimer.Tick += (_, _) =>
        {
            try
            {
                _floatPhase += 0.045;
                // For example, the first tick gives phase 0.045, sin ≈ 0.045 and Y = −0.45,
                // rounded to −0.4. Y reaches −10 near phase π/2, which is about 35 ticks or 2.2 s.
                // A full cycle of 2π/0.045 ≈ 140 ticks takes about 8.7 s, and Y stays within ±10.
                var y = Math.Sin(_floatPhase) * -10;
                BotFloatTransform.Y = Math.Round(y, 1);
            }
            catch
            {
            }
        };
        _floatTimer.Start();
        BootLog("bot float timer ok");
    }

    private void StopBotFloat()
    {
        try
        {
            if (_floatTimer is not null)
            {
                _floatTimer.Stop();
                _floatTimer = null;
            }

            // Puts the image back at rest so it does not stay frozen partway through a bob.
            BotFloatTransform.Y = 0;
        }
        catch
        {
        }
    }

    private void PrimaryCta_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Replaces the accent brush with a fixed opaque colour while the pointer is over the
        // button; PointerExited restores the shared resource.
        EnterButton.Background = new SolidColorBrush(
            Microsoft.UI.ColorHelper.FromArgb(255, 255, 140, 40));
    }

    private void PrimaryCta_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        EnterButton.Background = (Brush)Application.Current.Resources["BrandAccentBrush"];
    }

    private void OpBinarias_Click(object sender, RoutedEventArgs e)
    {
        GoLogin();
    }

    private void GerenciarConta_Click(object sender, RoutedEventArgs e)
    {
        GoLogin();
    }

    private void Tutorial_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the link to the system's default handler; any launch failure
            // is ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://trading-app.example/tutorial.html",
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }

    private void Idioma_Click(object sender, RoutedEventArgs e)
    {
    }

    private void LangPt_Click(object sender, RoutedEventArgs e)
    {
        ApplyLanguage("PT");
    }

    private void LangEn_Click(object sender, RoutedEventArgs e)
    {
        ApplyLanguage("EN");
    }

    private void GoLogin()
    {
        // Navigates through the app's root window when it exists; otherwise it uses this page's
        // own Frame. If both are null, nothing happens.
        var root = App.RootWindow;
        if (root is not null)
        {
            root.NavigateTo(typeof(LoginPage));
            return;
        }
        Frame?.Navigate(typeof(LoginPage));
    }

    /// <summary>
    /// Keys are case-insensitive, though ApplyLanguage only passes "PT" or "EN".
    /// </summary>
    private static readonly Dictionary<string, HomeCopy> Copies = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PT"] = new HomeCopy(
            "IA DE ÚLTIMA GERAÇÃO",
            "IA que ", "opera sozinha", " com vela fechada.",
            "Conecte, defina sua meta e deixe a ", "IA EvteTo", " trabalhar por você.",
            "Entrar", "Gerenciar Conta", "Tutorial", "Op. Binárias",
            "Versão " + AppUpdateChecker.CurrentVersion,
            "Automação", "Execução automática de estratégias.",
            "Análise Inteligente", "IA avançada analisando o mercado 24/7.",
            "Alta Performance", "Precisão e agilidade em tempo real.",
            "Segurança", "Seus dados protegidos com criptografia.",
            "Decisão ao vivo", "IA EvteTo Pro analisando cada vela em tempo real."),
        ["EN"] = new HomeCopy(
            "NEXT-GEN AI",
            "AI that ", "trades on its own", " on the closed candle.",
            "Connect, set your target and let ", "EvteTo AI", " work for you.",
            "Log in", "Manage Account", "Tutorial", "Binary Ops",
            "Version " + AppUpdateChecker.CurrentVersion,
            "Automation", "Automatic strategy execution.",
            "Smart Analysis", "Advanced AI scanning the market 24/7.",
            "High Performance", "Precision and speed in real time.",
            "Security", "Your data protected with encryption.",
            "Live decision", "EvteTo Pro AI analyzing every candle in real time."),
    };

    /// <summary>
    /// All fields are strings bound by position, so each argument order in Copies must match this
    /// list exactly; a swap still compiles but puts text in the wrong control.
    /// </summary>
    private sealed record HomeCopy(
        string Eyebrow,
        string TitlePre,
        string TitleAccent,
        string TitlePost,
        string ParaPre,
        string ParaBold,
        string ParaPost,
        string Enter,
        string NavAccount,
        string NavTutorial,
        string NavBinary,
        string Version,
        string Feat1Title,
        string Feat1Desc,
        string Feat2Title,
        string Feat2Desc,
        string Feat3Title,
        string Feat3Desc,
        string Feat4Title,
        string Feat4Desc,
        string Feat5Title,
        string Feat5Desc);
}
