/*
 * Loads the app's image assets from the Assets folder beside the executable and hands out one
 * shared BitmapImage per asset. Each public Create method fills its static field on the first
 * successful load through FromFileBytes. FromFileBytes reads the whole file, copies it into an
 * in-memory stream, keeps that stream referenced in _pinStreams and decodes it at a fixed pixel
 * width. A missing, empty or unreadable file yields null and leaves the field null, so the next
 * call tries the file again.
 */
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace EvteTo.Desktop.Services;

public static class BrandAssets
{
    /// <summary>Fluxos nativos do BitmapImage precisam ficar fixados enquanto a imagem estiver em uso;
    /// sem isso o GC pode derrubar a fonte.</summary>
    private static readonly List<IRandomAccessStream> _pinStreams = [];

    /// <summary>
    /// Per-asset caches filled lazily by the Create methods; null means the asset is not loaded yet
    /// or its last load failed.
    /// </summary>
    private static BitmapImage? _logo, _bot, _iq, _bullex, _casa, _quotex, _binomo, _pocket,
        _flagPt, _flagEn;

    public static string LogoPath => Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
    public static string BotPath => Path.Combine(AppContext.BaseDirectory, "Assets", "Bot.png");
    public static string BotUiPath => Path.Combine(AppContext.BaseDirectory, "Assets", "Bot_ui.png");
    public static string IconPath => Path.Combine(AppContext.BaseDirectory, "Assets", "app_icon.ico");
    public static string BrasilFlagPath => Path.Combine(AppContext.BaseDirectory, "Assets", "brasil.png");
    public static string AmericaFlagPath => Path.Combine(AppContext.BaseDirectory, "Assets", "america.png");
    public static string IqLogoPath => Path.Combine(AppContext.BaseDirectory, "Assets", "log_iq.png");
    public static string BullexLogoPath => Path.Combine(AppContext.BaseDirectory, "Assets", "log_bullex.png");
    public static string CasaTraderLogoPath => Path.Combine(AppContext.BaseDirectory, "Assets", "casatrader.png");
    public static string QuotexLogoPath => Path.Combine(AppContext.BaseDirectory, "Assets", "quotex.png");
    public static string BinomoLogoPath => Path.Combine(AppContext.BaseDirectory, "Assets", "binomo.png");
    public static string PocketOptionLogoPath => Path.Combine(AppContext.BaseDirectory, "Assets", "pocketoption.png");

    public static BitmapImage? CreateLogoImage() => _logo ??= FromFileBytes(LogoPath, 96);
    public static BitmapImage? CreateBotImage()
    {
        // This method does not use ??= like the others because the source path is chosen at load
        // time. If both files are missing, the result is null and the choice is made again on the
        // next call.
        if (_bot is not null)
            return _bot;

        // Bot_ui.png is the current source; Bot.png remains a fallback if that file is missing.
        var path = File.Exists(BotUiPath) ? BotUiPath : BotPath;
        _bot = FromFileBytes(path, 360);
        return _bot;
    }
    public static BitmapImage? CreateIqLogo() => _iq ??= FromFileBytes(IqLogoPath, 64);
    public static BitmapImage? CreateBullexLogo() => _bullex ??= FromFileBytes(BullexLogoPath, 64);
    public static BitmapImage? CreateCasaTraderLogo() => _casa ??= FromFileBytes(CasaTraderLogoPath, 64);
    public static BitmapImage? CreateQuotexLogo() => _quotex ??= FromFileBytes(QuotexLogoPath, 64);
    public static BitmapImage? CreateBinomoLogo() => _binomo ??= FromFileBytes(BinomoLogoPath, 64);
    public static BitmapImage? CreatePocketOptionLogo() => _pocket ??= FromFileBytes(PocketOptionLogoPath, 64);

    /// <summary>
    /// The name goes through LocalPrefsStore.NormalizeBroker and is matched against the same six
    /// keys that BrokerSequence.Normalize produces; any other result gives null.
    /// </summary>
    public static BitmapImage? CreateBrokerLogo(string? broker) => LocalPrefsStore.NormalizeBroker(broker) switch
    {
        "iq_option" => CreateIqLogo(),
        "bullex" => CreateBullexLogo(),
        "casatrader" => CreateCasaTraderLogo(),
        "quotex" => CreateQuotexLogo(),
        "binomo" => CreateBinomoLogo(),
        "pocketoption" => CreatePocketOptionLogo(),
        _ => null,
    };

    /// <summary>
    /// Only "EN", compared case-insensitively, selects the American flag; every other value falls
    /// back to the Brazilian one. Both flags decode at 44 px wide.
    /// </summary>
    public static BitmapImage? CreateFlagImage(string lang) =>
        string.Equals(lang, "EN", StringComparison.OrdinalIgnoreCase)
            ? (_flagEn ??= FromFileBytes(AmericaFlagPath, 44))
            : (_flagPt ??= FromFileBytes(BrasilFlagPath, 44));

    private static BitmapImage? FromFileBytes(string path, int? decodePixelWidth = null)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length == 0)
                return null;

            // The image is fed from a memory-backed copy, so the file on disk is not held open
            // once ReadAllBytes returns. The write is awaited synchronously, so the caller blocks
            // until the copy is done.
            var ms = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(ms.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(bytes);
                writer.StoreAsync().AsTask().GetAwaiter().GetResult();
            }
            // Seek(0) makes SetSource read from the first byte of the copied data.
            ms.Seek(0);
            // The lock serializes additions to the shared list when several threads load assets at
            // the same time.
            lock (_pinStreams)
            {
                _pinStreams.Add(ms);
            }
            var img = new BitmapImage();
            // A null, zero or negative width leaves DecodePixelWidth unset, so the image decodes
            // at its native size.
            if (decodePixelWidth is { } dw && dw > 0)
                img.DecodePixelWidth = dw;
            // CreateOptions None: a imagem decodificada fica no cache.
            img.CreateOptions = BitmapCreateOptions.None;
            img.SetSource(ms);
            return img;
        }
        catch
        {
            // Any failure while reading, copying or decoding becomes a null result instead of an
            // exception.
            return null;
        }
    }
}
