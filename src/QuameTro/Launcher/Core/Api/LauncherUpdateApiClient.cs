/*
 * Fetches the newest launcher release record from latest_launcher.php with an unauthenticated GET.
 */
using System.Threading.Tasks;
using QuameTro.Launcher.Core.Models;

namespace QuameTro.Launcher.Core.Api
{
    public class LauncherUpdateApiClient : ApiClientBase
    {
        public Task<LauncherUpdateInfo?> GetLauncherUpdateAsync()
            => GetAsync<LauncherUpdateInfo>("latest_launcher.php");
    }
}
