/*
 * Thin facade over one AuthManager: each member forwards unchanged, so results and error messages
 * are those of AuthManager. The session lives in SettingsManager.Current rather than in this
 * object, so separate instances see the same login.
 */
using System.Threading.Tasks;

namespace QuameTro.Launcher.Core.Auth
{
    public class AuthService
    {
        private readonly AuthManager _manager = new();

        public bool IsLoggedIn => _manager.IsLoggedIn;

        public Task<(bool Success, string? Error)> LoginAsync(string username, string password, bool remember)
            => _manager.LoginAsync(username, password, remember);

        public Task<(bool Success, string? Error)> RegisterAsync(string username, string email, string password, bool remember)
            => _manager.RegisterAsync(username, email, password, remember);

        public void Logout() => _manager.Logout();

        public Task ResetSessionAsync() => _manager.ResetSessionAsync();

        public Task<(bool Success, string? Error)> ChangePasswordAsync(string currentPassword, string newPassword) => _manager.ChangePasswordAsync(currentPassword, newPassword);
        public Task<(bool Success, string? Error)> DeleteAccountAsync(string password) => _manager.DeleteAccountAsync(password);
    }
}
