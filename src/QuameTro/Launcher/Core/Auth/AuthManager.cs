/*
 * Turns the raw auth API calls into (Success, Error) results for the UI and keeps the local
 * session in SettingsManager.Current. Login and register store the returned token and user and
 * save settings, while logout, session reset and account deletion clear them. Transport exceptions
 * are caught and logged, so callers get a German error message instead of an exception, and
 * server-side failures pass on the server's own Message when it has one. Being logged in means
 * only that a non-blank token is stored; nothing here checks it with the server.
 */
using System;
using System.Threading.Tasks;
using QuameTro.Launcher.Core.Api;
using QuameTro.Launcher.Core.Models;
using QuameTro.Launcher.Core.Settings;
using QuameTro.Launcher.Core.Utils;

namespace QuameTro.Launcher.Core.Auth
{
    public class AuthManager
    {
        private readonly AuthApiClient _api = new AuthApiClient();

        public bool IsLoggedIn => !string.IsNullOrWhiteSpace(SettingsManager.Current.AuthToken);

        public async Task<(bool Success, string? Error)> LoginAsync(string username, string password, bool remember)
        {
            Logger.Log("Login-Versuch für Benutzer '" + username + "'");

            ApiResult<AuthResponse?> result;
            try
            {
                result = await _api.LoginAsync(username, password);
            }
            catch (Exception ex)
            {
                Logger.Log("Login-Exception: " + ex.Message);
                return (false, "Fehler bei der Anmeldung. Bitte später erneut versuchen.");
            }

            // A response without Data counts as a failure even when Success is true, because Apply
            // needs the token and user it carries.
            if (result == null || !result.Success || result.Data == null)
            {
                Logger.Log("Login fehlgeschlagen für '" + username + "': " + (result?.Message ?? "Unbekannter Fehler"));
                return (false, result?.Message ?? "Fehler bei der Anmeldung.");
            }

            Apply(result.Data, remember);
            Logger.Log("Login erfolgreich für '" + username + "'");
            return (true, null);
        }

        public async Task<(bool Success, string? Error)> ChangePasswordAsync(string currentPassword, string newPassword)
        {
            ApiResult<object?> result;
            try
            {
                // ConfigureAwait(false) means the rest of this method may run off the calling
                // thread.
                result = await _api.ChangePasswordAsync(currentPassword, newPassword).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Log("ChangePassword Exception: " + ex.Message);
                return (false, "Server nicht erreichbar.");
            }

            if (result == null || !result.Success)
                return (false, result?.Message ?? "Passwortänderung fehlgeschlagen.");

            return (true, null);
        }

        public async Task<(bool Success, string? Error)> DeleteAccountAsync(string password)
        {
            ApiResult<object?> result;
            try
            {
                result = await _api.DeleteAccountAsync(password).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Log("DeleteAccount Exception: " + ex.Message);
                return (false, "Server nicht erreichbar.");
            }

            if (result == null || !result.Success)
                return (false, result?.Message ?? "Account-Löschung fehlgeschlagen.");

            // nach erfolgreicher Löschung lokalen Session/Token löschen
            try { Logout(); } catch { }

            return (true, null);
        }



        public async Task<(bool Success, string? Error)> RegisterAsync(string username, string email, string password, bool remember)
        {
            Logger.Log("Registrierungs-Versuch für Benutzer '" + username + "'");

            ApiResult<AuthResponse?> result;
            try
            {
                result = await _api.RegisterAsync(username, email, password);
            }
            catch (Exception ex)
            {
                Logger.Log("Register-Exception: " + ex.Message);
                return (false, "Fehler bei der Registrierung. Bitte später erneut versuchen.");
            }

            if (result == null || !result.Success || result.Data == null)
            {
                Logger.Log("Registrierung fehlgeschlagen für '" + username + "': " + (result?.Message ?? "Unbekannter Fehler"));
                return (false, result?.Message ?? "Fehler bei der Registrierung.");
            }

            Apply(result.Data, remember);
            Logger.Log("Registrierung erfolgreich für '" + username + "'");
            return (true, null);
        }

        /// <summary>
        /// Overwrites token, remember flag and user with the server's values and saves at once, so
        /// the session survives a restart. RememberMe is stored here but not read.
        /// </summary>
        private static void Apply(AuthResponse auth, bool remember)
        {
            var s = SettingsManager.Current;
            s.AuthToken = auth.Token;
            s.RememberMe = remember;
            s.User = new UserSettings
            {
                Username = auth.User.Username,
                Uuid = auth.User.Uuid,
                Email = auth.User.Email
            };

            SettingsManager.Save();
        }

        /// <summary>
        /// Asks the server to reset the token only while one is stored. Whether that call succeeds
        /// or throws, the finally block clears token, user and RememberMe and saves, so the local
        /// session ends even when the server cannot be reached.
        /// </summary>
        public async Task ResetSessionAsync()
        {
            var s = SettingsManager.Current;

            try
            {
                if (IsLoggedIn)
                {
                    await _api.ResetTokenAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("ResetSession Exception: " + ex.Message);
            }
            finally
            {
                s.AuthToken = null;
                s.User = null;
                s.RememberMe = false;
                SettingsManager.Save();
            }
        }

        /// <summary>
        /// Clears token and user and saves without contacting the server. Unlike ResetSessionAsync,
        /// it leaves RememberMe unchanged.
        /// </summary>
        public void Logout()
        {
            var s = SettingsManager.Current;
            Logger.Log("Logout von '" + s.User?.Username + "'");

            s.AuthToken = null;
            s.User = null;
            SettingsManager.Save();
        }
    }
}
