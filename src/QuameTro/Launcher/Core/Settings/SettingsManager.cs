/*
 * Keeps one lazily loaded LauncherSettings for the process and writes it as indented JSON to a
 * QuameTro folder under the user's application data. On load the auth token, username and UUID are
 * decrypted. On save they are encrypted on a deep copy, so the in-memory object keeps plain text.
 * Encryption tries ASP.NET Core DataProtection with keys in a keys subfolder, then Windows DPAPI,
 * then stores the plain value.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;

using Microsoft.AspNetCore.DataProtection;

using QuameTro.Launcher.Core.Utils;

namespace QuameTro.Launcher.Core.Settings;

public static class SettingsManager
{
    /// <summary>
    /// Raised after each successful file write. Exceptions from handlers are swallowed, so the save
    /// itself still counts as done.
    /// </summary>
    public static event Action? SettingsChanged;

    private static readonly string FolderPath;
    private static readonly string FilePath;
    /// <summary>
    /// Null until Current is first read; Save does nothing while it is null.
    /// </summary>
    private static LauncherSettings? _settings;
    // scoped protector for persisted legacy settings (AuthToken, User)
    private static readonly IDataProtector? _protector;

    /// <summary>
    /// If the folder or key ring cannot be created, _protector stays null and Encrypt and Decrypt
    /// go straight to the DPAPI or plain-text fallbacks.
    /// </summary>
    static SettingsManager()
    {
        FolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuameTro");

        FilePath = Path.Combine(FolderPath, "settings.json");

        try
        {
            Directory.CreateDirectory(FolderPath);
            var keysFolder = Path.Combine(FolderPath, "keys");
            Directory.CreateDirectory(keysFolder);
            var provider = DataProtectionProvider.Create(new DirectoryInfo(keysFolder));
            // The purpose string scopes the payloads. Changing it means values already stored no
            // longer unprotect through DataProtection.
            _protector = provider.CreateProtector("QuameTro.Launcher.SettingsManager.v1");
        }
        catch (Exception ex)
        {
            Logger.Log("DataProtection initialization failed: " + ex.Message);
            _protector = null;
        }
    }

    /// <summary>
    /// Later calls return the same object, so callers change shared state and must call Save to
    /// persist it.
    /// </summary>
    public static LauncherSettings Current
    {
        get
        {
            if (_settings != null)
                return _settings;

            Directory.CreateDirectory(FolderPath);

            // A first run writes the defaults to disk at once.
            if (!File.Exists(FilePath))
            {
                _settings = new LauncherSettings();
                Save();
                return _settings;
            }

            try
            {
                var json = File.ReadAllText(FilePath);
                // A JSON null literal yields a fresh default object, not null.
                _settings = JsonSerializer.Deserialize<LauncherSettings>(json) ?? new LauncherSettings();

                // Decrypt sensitive fields if necessary (protected via IDataProtector when available)
                if (!string.IsNullOrEmpty(_settings.AuthToken))
                {
                    _settings.AuthToken = Decrypt(_settings.AuthToken);
                }

                if (_settings.User != null)
                {
                    if (!string.IsNullOrEmpty(_settings.User.Username))
                        _settings.User.Username = Decrypt(_settings.User.Username);
                    if (!string.IsNullOrEmpty(_settings.User.Uuid))
                        _settings.User.Uuid = Decrypt(_settings.User.Uuid);
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure keeps whatever was loaded, or defaults if nothing was,
                // and clears the token and user.
                Logger.Log($"Fehler beim Laden der Settings: {ex.Message}. Setze Auth zurück.");
                if (_settings == null) _settings = new LauncherSettings();
                _settings.AuthToken = null;
                _settings.User = null;
            }

            return _settings;
        }
    }

    public static void Save()
    {
        if (_settings == null)
            return;

        try
        {
            Directory.CreateDirectory(FolderPath);

            // Deep copy for serializing without changing in-memory plaintext
            var json = JsonSerializer.Serialize(_settings);
            // Without this copy, Encrypt would overwrite the cached values and the running app
            // would see ciphertext.
            var toSave = JsonSerializer.Deserialize<LauncherSettings>(json) ?? new LauncherSettings();

            // Encrypt sensitive fields using ASP.NET Core DataProtection
            if (!string.IsNullOrEmpty(toSave.AuthToken))
            {
                toSave.AuthToken = Encrypt(toSave.AuthToken);
            }

            if (toSave.User != null)
            {
                if (!string.IsNullOrEmpty(toSave.User.Username))
                    toSave.User.Username = Encrypt(toSave.User.Username);
                if (!string.IsNullOrEmpty(toSave.User.Uuid))
                    toSave.User.Uuid = Encrypt(toSave.User.Uuid);
            }

            var jsonToWrite = JsonSerializer.Serialize(toSave, new JsonSerializerOptions { WriteIndented = true });
            // If anything before or during this write throws, the error is only logged and
            // SettingsChanged is not raised.
            File.WriteAllText(FilePath, jsonToWrite);

            // Notify any listeners that settings were saved (e.g. services refresh config)
            try
            {
                SettingsChanged?.Invoke();
            }
            catch
            {
                // Swallow handler exceptions to avoid breaking save flow
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"Fehler beim Speichern der Settings: {ex.Message}");
        }
    }

    /// <summary>
    /// Saves settings and raises SettingsChanged so registered services/ViewModels can refresh.
    /// </summary>
    public static void SaveAndNotify()
    {
        // Behaves exactly like Save; the event comes from Save itself.
        Save();
    }

    private static string? Encrypt(string? plain)
    {
        // Null and empty values pass through unchanged.
        if (string.IsNullOrEmpty(plain)) return plain;
        if (_protector != null)
        {
            try
            {
                return _protector.Protect(plain);
            }
            catch (Exception ex)
            {
                Logger.Log("DataProtector.Protect failed: " + ex.Message);
            }
        }

        // Fallback: if running on Windows try DPAPI
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // DPAPI output is bytes tied to the current Windows user, so it is Base64-encoded
                // to fit in the JSON string; Decrypt reverses both steps.
                var bytes = Encoding.UTF8.GetBytes(plain);
                var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(protectedBytes);
            }
            catch (Exception ex)
            {
                Logger.Log("DPAPI Protect fallback failed: " + ex.Message);
            }
        }

        // Last resort: store as-is (not recommended, but avoids data-loss)
        Logger.Log("Encryption fallback: storing plain text (not recommended).");
        return plain;
    }

    private static string? Decrypt(string? encrypted)
    {
        // Methods are tried in the same order as in Encrypt. A failing step is logged and the next
        // one is tried.
        if (string.IsNullOrEmpty(encrypted)) return encrypted;
        if (_protector != null)
        {
            try
            {
                return _protector.Unprotect(encrypted);
            }
            catch (Exception ex)
            {
                Logger.Log("DataProtector.Unprotect failed: " + ex.Message);
            }
        }

        if (OperatingSystem.IsWindows())
        {
            try
            {
                // A value that is not valid Base64 throws here and is caught, so it falls through
                // to the empty result.
                var bytes = Convert.FromBase64String(encrypted);
                var unprotected = System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(unprotected);
            }
            catch (Exception ex)
            {
                Logger.Log("DPAPI Unprotect fallback failed: " + ex.Message);
            }
        }

        // If we can't decrypt, return empty so app won't have stale/invalid tokens
        return string.Empty;
    }
}
