/*
 * Maps each account operation to a POST on its PHP endpoint, sending anonymous objects whose
 * property names become the JSON field names. Login and register go without a token, while token
 * reset, password change and account deletion send the stored bearer token.
 */
using System.Threading.Tasks;
using QuameTro.Launcher.Core.Models;

namespace QuameTro.Launcher.Core.Api
{
    public class AuthApiClient : ApiClientBase
    {
        public Task<ApiResult<AuthResponse?>> LoginAsync(string username, string password)
            => PostAsync<ApiResult<AuthResponse?>>("login.php", new { username, password });

        public Task<ApiResult<AuthResponse?>> RegisterAsync(string username, string email, string password)
            => PostAsync<ApiResult<AuthResponse?>>("register.php", new { username, email, password });

        public Task<ApiResult<object?>> ResetTokenAsync()
            => PostAsync<ApiResult<object?>>("reset_token.php", new { }, auth: true);

        public Task<ApiResult<object?>> ChangePasswordAsync(string currentPassword, string newPassword)
            => PostAsync<ApiResult<object?>>("change_password.php", new { current_password = currentPassword, new_password = newPassword }, auth: true);

        public Task<ApiResult<object?>> DeleteAccountAsync(string password)
            => PostAsync<ApiResult<object?>>("delete_account.php", new { password }, auth: true);

    }
}
