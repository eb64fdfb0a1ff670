/*
 * Downloads an update package and checks its SHA-256 against the value AppUpdateChecker recorded
 * for the same URL. It installs the package by handing off to a generated PowerShell script that
 * outlives the app. PrefetchAsync can run alone to cache the verified file under
 * LocalApplicationData. ApplyAsync calls it, stops the Python motor, writes a zip- or
 * installer-specific script, starts the script and then ends this process. Each script waits for
 * this process ID to exit before touching files and relaunches the executable afterwards, so the
 * exit at the end of ApplyAsync is a required step.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace EvteTo.Desktop.Services;

/// <summary>
/// Download + apply update in-place: baixa o pacote, fecha o app,
/// aplica silencioso e reabre. Sem abrir uninstaller/desinstalar.
/// </summary>
public static class AppSelfUpdater
{
    /// <summary>
    /// Phase is "download", "apply" or "restart"; Percent is null when the size is unknown or the
    /// step has no measurable progress.
    /// </summary>
    public sealed record Progress(string Phase, double? Percent, string Detail);

    /// <summary>
    /// Returns the path of a file whose hash matches. Throws InvalidOperationException for an empty
    /// URL, a non-HTTPS or unlisted host, a missing or wrong-length hash, or a mismatch after
    /// download.
    /// </summary>
    public static async Task<string> PrefetchAsync(
        string downloadUrl,
        string? expectedVersion = null,
        IProgress<Progress>? progress = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl))
            throw new InvalidOperationException("URL de update vazia.");

        var updatesDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvteTo",
            "updates");
        Directory.CreateDirectory(updatesDir);

        // Guarda anti-hijack: URL e sha256 vêm juntos do version.json.
        // Aqui só aceitamos origem conhecida e materializamos o
        // exato conteúdo cujo hash confere — nunca executamos algo não verificado.
        var uri = new Uri(downloadUrl.Trim());
        // new Uri throws UriFormatException for malformed or relative input before this check
        // runs.
        if (uri.Scheme != Uri.UriSchemeHttps || !HostPermitido(uri.Host))
            throw new InvalidOperationException("Atualizacao recusada: origem nao confiavel.");

        // The lookup key is the trimmed URL, so it must match the entry text exactly; 64 is the
        // hex length of a SHA-256 digest.
        if (!AppUpdateChecker.ExpectedSha256.TryGetValue(downloadUrl.Trim(), out var expectedSha) ||
            expectedSha.Length != 64)
            throw new InvalidOperationException("Atualizacao recusada: version.json sem sha256 do pacote.");

        // Uses the last segment of the URL path; a path ending in a slash leaves it empty and
        // falls back to a fixed name.
        var fileName = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = "EvteTo_Update.bin";
        // A name lacking expectedVersion (case-insensitive) is replaced by EvteTo_Setup_<version>
        // plus the original extension, or one guessed from the URL. The extension later decides
        // which script ApplyAsync writes.
        if (!string.IsNullOrWhiteSpace(expectedVersion) &&
            !fileName.Contains(expectedVersion, StringComparison.OrdinalIgnoreCase))
        {
            var ext = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(ext)) ext = GuessExt(downloadUrl);
            fileName = $"EvteTo_Setup_{expectedVersion}{ext}";
        }

        var dest = Path.Combine(updatesDir, fileName);
        // Cache só vale se o hash esperado já confere; senão baixa de novo.
        if (File.Exists(dest) && Sha256Confere(dest, expectedSha))
            return dest;

        progress?.Report(new Progress("download", 0, "Baixando atualizacao..."));
        await DownloadAsync(uri, dest, progress, ct).ConfigureAwait(false);

        // Conteúdo trocado entre o clique e o download → nunca passa.
        if (!Sha256Confere(dest, expectedSha))
        {
            // A failed delete is ignored so the hash-mismatch exception still reaches the caller.
            try { File.Delete(dest); } catch { }
            throw new InvalidOperationException("Atualizacao recusada: arquivo baixado nao confere (sha256).");
        }
        return dest;
    }

    public static async Task ApplyAsync(
        string downloadUrl,
        string? expectedVersion = null,
        IProgress<Progress>? progress = null,
        CancellationToken ct = default)
    {
        var pkgPath = await PrefetchAsync(downloadUrl, expectedVersion, progress, ct).ConfigureAwait(false);
        // The script and staging folder are written beside the package.
        var updatesDir = Path.GetDirectoryName(pkgPath)!;

        // ── 2) para o motor Python antes de sobrescrever pyengine/bin
        try
        {
            // Errors while stopping the motor are ignored and the update continues.
            new PythonProcessBridge().StopMotor();
        }
        catch { }

        // ProcessPath can be null; the fallback assumes the default executable name in the base
        // directory. This path is what the script relaunches.
        var exePath = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "EvteTo.Desktop.exe");
        var appDir = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory;
        // Passed to the script's Wait-Process so it acts only after this process has exited.
        var pid = Environment.ProcessId;

        progress?.Report(new Progress("apply", null, "Preparando instalacao..."));

        string scriptPath;
        // Only a .zip extension (any case) takes the extract-and-copy path; every other extension
        // is run as an installer.
        if (Path.GetExtension(pkgPath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            scriptPath = WriteZipApplyScript(updatesDir, pkgPath, appDir, exePath, pid);
        else
            scriptPath = WriteSetupApplyScript(updatesDir, pkgPath, exePath, pid);

        // ── 4) helper PowerShell: espera fechar → aplica → abre sozinho
        progress?.Report(new Progress("restart", null, "Reiniciando..."));
        // Runs the script hidden; -ExecutionPolicy Bypass keeps PowerShell's execution policy from
        // blocking the generated, unsigned .ps1.
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = updatesDir
        };
        // The helper must already be running before this process ends, because nothing else
        // relaunches the app.
        Process.Start(psi);

        // ── 3) só agora fecha o atual (helper já está vivo)
        try { Microsoft.UI.Xaml.Application.Current?.Exit(); } catch { }
        // Ends the process even if the XAML exit did not, so ApplyAsync never completes normally
        // for its caller.
        Environment.Exit(0);
    }

    /// <summary>Host de download permitido: só nossos domínios via HTTPS.</summary>
    private static bool HostPermitido(string? host)
    {
        host = (host ?? "").ToLowerInvariant();
        return host == "github.com"
            || host == "objects.githubusercontent.com"
            || host == "release-assets.githubusercontent.com"
            || host == "cynevan.github.io"
            || host == "evteto.io"
            || host == "www.evteto.io";
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase, which is lowercased and compared ordinally, so the
    /// expected value must be lowercase hex to match. The whole file is hashed on every call.
    /// </summary>
    private static bool Sha256Confere(string path, string esperado)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        return string.Equals(Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant(),
            esperado, StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches ".zip" anywhere in the URL, including the query; otherwise the result is ".exe".
    /// </summary>
    private static string GuessExt(string url)
    {
        var u = url.ToLowerInvariant();
        return u.Contains(".zip") ? ".zip" : ".exe";
    }

    private static async Task DownloadAsync(Uri uri, string dest, IProgress<Progress>? progress, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"EvteTo-Desktop/{AppUpdateChecker.CurrentVersion}");

        // ResponseHeadersRead lets the body stream in chunks instead of buffering the whole
        // package in memory.
        using var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        // A non-success status throws before dest is opened, so no partial file is created in that
        // case.
        resp.EnsureSuccessStatusCode();

        var total = resp.Content.Headers.ContentLength;
        await using var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileMode.Create truncates any stale file at dest.
        await using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);

        var buffer = new byte[128 * 1024];
        long readTotal = 0;
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            readTotal += read;
            // With Content-Length, 64 MB of 128 MB reports 50%. Without it, whole megabytes are
            // reported by integer division, so 5,500,000 bytes shows 5 MB.
            if (total is > 0)
            {
                var percent = 100.0 * readTotal / total.Value;
                progress?.Report(new Progress("download", percent, $"Baixando... {percent:0}%"));
            }
            else
            {
                progress?.Report(new Progress("download", null, $"Baixando... {readTotal / (1024 * 1024)} MB"));
            }
        }
    }

    private static string WriteZipApplyScript(string updatesDir, string zipPath, string appDir, string exePath, int pid)
    {
        // The staging folder and script names include the PID, so runs from different processes do
        // not share files.
        var stagingDir = Path.Combine(updatesDir, "staging_" + pid);
        var scriptPath = Path.Combine(updatesDir, $"apply_zip_{pid}.ps1");
        var sb = new StringBuilder();
        // With Continue, non-terminating errors do not stop the script, so the relaunch step is
        // still reached.
        sb.AppendLine("$ErrorActionPreference = 'Continue'");
        sb.AppendLine($"$pidWait = {pid}");
        sb.AppendLine($"$zip = '{EscapePs(zipPath)}'");
        sb.AppendLine($"$appDir = '{EscapePs(appDir)}'");
        sb.AppendLine($"$exe = '{EscapePs(exePath)}'");
        sb.AppendLine($"$staging = '{EscapePs(stagingDir)}'");
        // espera o app atual fechar de verdade (antes de sobrescrever arquivos)
        sb.AppendLine("try { Wait-Process -Id $pidWait -Timeout 120 -ErrorAction SilentlyContinue } catch {}");
        // Wait-Process has already waited up to 120 seconds for the old process; one more second
        // passes before staging is rebuilt.
        sb.AppendLine("Start-Sleep -Seconds 1");
        sb.AppendLine("if (Test-Path $staging) { Remove-Item $staging -Recurse -Force -ErrorAction SilentlyContinue }");
        sb.AppendLine("New-Item -ItemType Directory -Path $staging -Force | Out-Null");
        // -Force overwrites anything already extracted into staging.
        sb.AppendLine("Expand-Archive -Path $zip -DestinationPath $staging -Force");
        sb.AppendLine("$root = $staging");
        // Chooses the copy root. If the first subfolder contains the executable, it is used; if
        // staging itself lacks the executable but has a subfolder, that subfolder is used;
        // otherwise staging is used. This handles archives that wrap everything in one top folder.
        sb.AppendLine("$inner = Get-ChildItem $staging -Directory | Select-Object -First 1");
        sb.AppendLine("if ($inner -and (Test-Path (Join-Path $inner.FullName 'EvteTo.Desktop.exe'))) { $root = $inner.FullName }");
        sb.AppendLine("elseif ($inner -and -not (Test-Path (Join-Path $staging 'EvteTo.Desktop.exe'))) { $root = $inner.FullName }");
        // Overwrites the app folder in place; errors are silenced, so locked files are skipped,
        // and files absent from the package stay.
        sb.AppendLine("Copy-Item -Path (Join-Path $root '*') -Destination $appDir -Recurse -Force -ErrorAction SilentlyContinue");
        sb.AppendLine("Start-Sleep -Seconds 1");
        // Relaunches only if the executable exists, then deletes staging; the zip itself is kept.
        sb.AppendLine("if (Test-Path $exe) { Start-Process -FilePath $exe }");
        sb.AppendLine("Remove-Item $staging -Recurse -Force -ErrorAction SilentlyContinue");
        // UTF-8 without a byte-order mark.
        File.WriteAllText(scriptPath, sb.ToString(), new UTF8Encoding(false));
        return scriptPath;
    }

    private static string WriteSetupApplyScript(string updatesDir, string setupPath, string exePath, int pid)
    {
        var scriptPath = Path.Combine(updatesDir, $"apply_setup_{pid}.ps1");
        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Continue'");
        sb.AppendLine($"$pidWait = {pid}");
        sb.AppendLine($"$setup = '{EscapePs(setupPath)}'");
        sb.AppendLine($"$exe = '{EscapePs(exePath)}'");
        // espera o app atual fechar de verdade (antes do instalador tocar os arquivos)
        sb.AppendLine("try { Wait-Process -Id $pidWait -Timeout 120 -ErrorAction SilentlyContinue } catch {}");
        sb.AppendLine("Start-Sleep -Seconds 1");
        sb.AppendLine("$ok = $false");
        sb.AppendLine("try {");
        // A silent install that waits for completion counts as success only with exit code 0. On a
        // nonzero code or an exception, the installer runs again with its interface, and that run
        // counts as success whenever it finishes without throwing.
        sb.AppendLine("  $p = Start-Process -FilePath $setup -ArgumentList '/VERYSILENT','/NORESTART','/SUPPRESSMSGBOXES','/SP-' -Wait -PassThru");
        sb.AppendLine("  if ($p.ExitCode -eq 0) { $ok = $true }");
        sb.AppendLine("} catch {}");
        sb.AppendLine("if (-not $ok) { try { Start-Process -FilePath $setup -Wait | Out-Null; $ok = $true } catch {} }");
        // The log sits beside the package and gets one timestamped line per step.
        sb.AppendLine("$log = Join-Path (Split-Path $setup) 'apply_log.txt'");
        sb.AppendLine("Add-Content $log ((Get-Date -Format s) + ' setup ok=' + $ok)");
        sb.AppendLine("Start-Sleep -Seconds 2");
        // abre o app de verdade (tenta varias vezes e confere se abriu)
        sb.AppendLine("for ($t = 1; $t -le 3; $t++) {");
        // Up to three launch attempts 15 seconds apart, the first directly and the later ones
        // through explorer. The script exits as soon as any process named EvteTo.Desktop is
        // running.
        sb.AppendLine("  if (Test-Path $exe) { if ($t -eq 1) { Start-Process -FilePath $exe } else { Start-Process explorer.exe -ArgumentList ('\"' + $exe + '\"') } }");
        sb.AppendLine("  Add-Content $log ((Get-Date -Format s) + ' abrir tentativa ' + $t)");
        sb.AppendLine("  Start-Sleep -Seconds 15");
        sb.AppendLine("  if (Get-Process -Name 'EvteTo.Desktop' -ErrorAction SilentlyContinue) { Add-Content $log 'app aberto'; exit 0 }");
        sb.AppendLine("}");
        sb.AppendLine("if ($false) { Start-Process -FilePath $exe }");
        sb.AppendLine("else {");
        // After three failed checks, it launches the first existing executable from fixed folders
        // under LocalAppData and Program Files.
        sb.AppendLine("  $candidates = @(");
        sb.AppendLine("    (Join-Path $env:LOCALAPPDATA 'EvteTo\\EvteTo.Desktop.exe'),");
        sb.AppendLine("    (Join-Path $env:ProgramFiles 'EvteTo\\EvteTo.Desktop.exe')");
        sb.AppendLine("  )");
        sb.AppendLine("  foreach ($c in $candidates) { if (Test-Path $c) { Start-Process -FilePath $c; break } }");
        sb.AppendLine("}");
        File.WriteAllText(scriptPath, sb.ToString(), new UTF8Encoding(false));
        return scriptPath;
    }

    /// <summary>
    /// Doubles single quotes so the path survives inside a PowerShell single-quoted literal, where
    /// ' is the only special character: it's becomes it''s. Null becomes an empty string.
    /// </summary>
    private static string EscapePs(string path) =>
        (path ?? string.Empty).Replace("'", "''");
}
