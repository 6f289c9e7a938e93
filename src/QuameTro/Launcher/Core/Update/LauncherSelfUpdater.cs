/*
 * Replaces the running launcher executable when the update API reports a strictly newer version.
 * UpdateIfNeededAsync runs a fixed sequence: fetch the update info, compare versions, download the
 * new binary next to the current one and optionally verify its SHA-256. It then writes a batch or
 * shell script, starts that script and exits the process. The script waits for the launcher to
 * end, deletes the QuameTro settings.json, moves the new binary over the old one, starts it and
 * removes itself. Every failure before the exit is logged and returns false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using QuameTro.Launcher.Core.Api;
using QuameTro.Launcher.Core.Models;
using QuameTro.Launcher.Core.Services;
using QuameTro.Launcher.Core.Settings;
using QuameTro.Launcher.Core.Utils;

namespace QuameTro.Launcher.Core.Update;

/// <summary>
/// Self-Update Logik:
/// - fragt API nach Launcher-Update
/// - lädt neue EXE in den Launcher-Ordner
/// - baut einen Batch- oder Shell-Updater inkl. Settings-Hard-Reset
/// - startet Updater
/// - beendet Launcher
/// </summary>
public class LauncherSelfUpdater
{
    /// <summary>
    /// Each instance creates its own API client, HTTP client for downloading and hash service.
    /// </summary>
    private readonly LauncherUpdateApiClient _api = new();
    private readonly DownloadService _downloader = new(new System.Net.Http.HttpClient());
    private readonly HashService _hashService = new();

    public async Task<bool> UpdateIfNeededAsync()
    {
        Logger.Log("Prüfe Launcher-Selbstupdate...");

        LauncherUpdateInfo? info = null;
        try
        {
            info = await _api.GetLauncherUpdateAsync();
        }
        catch (Exception ex)
        {
            Logger.Log("LauncherUpdate-Check Exception: " + ex.Message);
            return false;
        }

        if (info is null)
        {
            Logger.Log("LauncherUpdate-Info ist null");
            return false;
        }

        // A missing local version counts as "0.0.0". Version.TryParse needs at least two
        // components, so a value such as "1" on either side stops the update with false.
        var localVersionStr = SettingsManager.Current.LauncherVersion ?? "0.0.0";
        if (!System.Version.TryParse(info.Version, out var serverVersion) ||
            !System.Version.TryParse(localVersionStr, out var localVersion))
        {
            Logger.Log($"Version-Parse Fehler: local='{localVersionStr}', server='{info.Version}'");
            return false;
        }

        // Nur updaten, wenn ServerVersion WIRKLICH neuer ist
        if (serverVersion <= localVersion)
        {
            Logger.Log("Launcher ist aktuell. Kein Update notwendig.");
            return false;
        }

        Logger.Log($"Launcher-Update verfügbar: {localVersion} -> {serverVersion}");

        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(exePath))
        {
            Logger.Log("Konnte aktuellen EXE-Pfad nicht ermitteln.");
            return false;
        }

        var exeDir = Path.GetDirectoryName(exePath)!;
        var exeFileName = Path.GetFileName(exePath);
        // The download lands beside the current binary as its own name plus ".new" (e.g. "X.exe"
        // becomes "X.exe.new"), so the script's later move is a rename within one folder.
        var newExeName = exeFileName + ".new";
        var tempPath = Path.Combine(exeDir, newExeName);

        var updaterScriptPath = Path.Combine(
            exeDir,
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "LorvoRiaUpdate.bat"
                : "LorvoRiaUpdate.sh");

        // 1) neue EXE laden
        try
        {
            // The URL check sits inside the try, but it returns false the same way as a failed
            // download.
            if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            {
                Logger.Log("LauncherUpdate-Info enthält keine DownloadUrl.");
                return false;
            }

            Logger.Log("Lade neue Launcher-Version herunter: " + info.DownloadUrl);
            await _downloader.DownloadFileAsync(info.DownloadUrl, tempPath);
        }
        catch (Exception ex)
        {
            Logger.Log("Fehler beim Herunterladen des Launcher-Updates: " + ex.Message);
            return false;
        }

        // 2) Hash prüfen
        try
        {
            // The hash check runs only when the server sends a Sha256 value. On a mismatch, the
            // downloaded file is deleted before returning.
            if (!string.IsNullOrWhiteSpace(info.Sha256))
            {
                Logger.Log("Prüfe SHA-256 Hash der neuen EXE...");
                var actual = _hashService.ComputeSha256(tempPath);

                if (!actual.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Log($"SHA-256 Mismatch: expected={info.Sha256}, actual={actual}");
                    File.Delete(tempPath);
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log("Fehler bei SHA-256 Prüfung: " + ex.Message);
            return false;
        }

        // 3) Updater-Skript
        string scriptContent;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("@ECHO OFF");
            sb.AppendLine("SETLOCAL ENABLEDELAYEDEXPANSION");
            sb.AppendLine("ECHO Warte auf Beenden des Launchers...");
            sb.AppendLine();
            sb.AppendLine(":wait");
            // The loop finds the launcher by image name. FIND sets ERRORLEVEL 1 when no matching
            // process is listed, which jumps to :update, and otherwise the script waits one second
            // and checks again.
            sb.AppendLine($"TASKLIST /FI \"IMAGENAME eq {exeFileName}\" | FIND /I \"{exeFileName}\" >NUL");
            sb.AppendLine("IF ERRORLEVEL 1 GOTO update");
            sb.AppendLine("TIMEOUT /T 1 /NOBREAK >NUL");
            sb.AppendLine("GOTO wait");
            sb.AppendLine();

            sb.AppendLine(":update");
            sb.AppendLine("REM ==============================");
            sb.AppendLine("REM Hard-Reset: settings.json kill");
            sb.AppendLine("REM ==============================");
            // Deletes settings.json and its .bak copy under %APPDATA%\QuameTro before the new
            // launcher starts, so it begins with fresh settings.
            sb.AppendLine("SET \"SETTINGS_DIR=%APPDATA%\\QuameTro\"");
            sb.AppendLine("SET \"SETTINGS_FILE=%SETTINGS_DIR%\\settings.json\"");
            sb.AppendLine();
            sb.AppendLine("IF EXIST \"%SETTINGS_FILE%\" (");
            sb.AppendLine(" ECHO Loesche settings.json: \"%SETTINGS_FILE%\"");
            sb.AppendLine(" DEL /F /Q \"%SETTINGS_FILE%\" >NUL 2>&1");
            sb.AppendLine(")");
            sb.AppendLine();
            sb.AppendLine("IF EXIST \"%SETTINGS_FILE%.bak\" (");
            sb.AppendLine(" DEL /F /Q \"%SETTINGS_FILE%.bak\" >NUL 2>&1");
            sb.AppendLine(")");
            sb.AppendLine();

            sb.AppendLine("REM ==============================");
            sb.AppendLine("REM Launcher austauschen + starten");
            sb.AppendLine("REM ==============================");
            // MOVE /Y overwrites the old binary, which only works once the launcher has exited.
            // "%~f0" is the script's own full path, so its last line deletes the script.
            sb.AppendLine($"MOVE /Y \"{tempPath}\" \"{exePath}\"");
            sb.AppendLine($"START \"\" \"{exePath}\"");
            sb.AppendLine("DEL \"%~f0\"");

            scriptContent = sb.ToString();
        }
        else
        {
            // The shell script waits on this process ID rather than a name. "kill -0" only tests
            // whether the process still exists.
            int pid = Process.GetCurrentProcess().Id;

            var scriptBuilder = new System.Text.StringBuilder();
            scriptBuilder.AppendLine("#!/bin/sh");
            scriptBuilder.AppendLine($"echo \"Waiting for launcher to exit (pid={pid})...\"");
            scriptBuilder.AppendLine();
            scriptBuilder.AppendLine($"PID={pid}");
            scriptBuilder.AppendLine("while kill -0 \"$PID\" 2>/dev/null; do sleep 1; done");
            scriptBuilder.AppendLine();
            scriptBuilder.AppendLine("# Try common config locations for QuameTro settings and remove settings.json if present");
            // The list is split on spaces, and an empty or unset XDG_CONFIG_HOME drops out or
            // fails the -n test. Unlike the Windows script, no .bak file is removed here.
            scriptBuilder.AppendLine("CANDIDATES=\"$XDG_CONFIG_HOME $HOME/.config $HOME/.local/share\"");
            scriptBuilder.AppendLine("for d in $CANDIDATES; do");
            scriptBuilder.AppendLine(" if [ -n \"$d\" ] && [ -f \"$d/QuameTro/settings.json\" ]; then");
            scriptBuilder.AppendLine(" echo \"Loesche settings.json: $d/QuameTro/settings.json\"");
            scriptBuilder.AppendLine(" rm -f \"$d/QuameTro/settings.json\" || true");
            scriptBuilder.AppendLine(" fi");
            scriptBuilder.AppendLine("done");
            scriptBuilder.AppendLine();

            scriptBuilder.AppendLine("# Replace launcher binary and restart");
            scriptBuilder.AppendLine($"TMP=\"{tempPath}\"");
            scriptBuilder.AppendLine($"TARGET=\"{exePath}\"");
            scriptBuilder.AppendLine("echo \"Bewege $TMP nach $TARGET\"");
            scriptBuilder.AppendLine("mv -f \"$TMP\" \"$TARGET\"");
            // The exec bit is set after the move so the replaced binary can be started directly on
            // the next line.
            scriptBuilder.AppendLine("chmod +x \"$TARGET\" || true");
            scriptBuilder.AppendLine("# Start the launcher in background");
            scriptBuilder.AppendLine("\"$TARGET\" &");
            scriptBuilder.AppendLine("# Remove this script");
            scriptBuilder.AppendLine("rm -f \"$0\"");

            scriptContent = scriptBuilder.ToString();
        }

        // 4) Skript schreiben
        try
        {
            // The script path is fixed per platform, so an earlier leftover script of the same
            // name is overwritten.
            File.WriteAllText(updaterScriptPath, scriptContent);
        }
        catch (Exception ex)
        {
            Logger.Log("Fehler beim Schreiben des Updater-Skripts: " + ex.Message);
            return false;
        }

        // 5) Updater starten
        Logger.Log("Starte Launcher-Update und beende aktuellen Prozess...");

        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows the .bat file is started through the shell. On other systems, /bin/sh
                // is given the quoted script path, so the script does not need its own exec bit.
                Process.Start(new ProcessStartInfo
                {
                    FileName = updaterScriptPath,
                    UseShellExecute = true,
                    CreateNoWindow = true
                });
            }
            else
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "/bin/sh",
                    Arguments = "\"" + updaterScriptPath + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Log("Fehler beim Starten des Updaters: " + ex.Message);
            return false;
        }

        // The process ends here, which lets the waiting script see the launcher gone and replace
        // it. Callers therefore only ever receive false from this method.
        Environment.Exit(0);
        return true;
    }
}
