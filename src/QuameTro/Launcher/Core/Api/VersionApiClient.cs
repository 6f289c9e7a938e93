/*
 * Posts the running launcher and modpack versions to versioncheck.php as launcher_version and
 * modpack_version, without a token, and returns the server's version info.
 */
using System.Threading.Tasks;
using QuameTro.Launcher.Core.Models;

namespace QuameTro.Launcher.Core.Api
{
    public class VersionApiClient : ApiClientBase
    {
        public Task<ApiResult<VersionInfoData?>> GetVersionInfoAsync(string launcherVersion, string modpackVersion)
            => PostAsync<ApiResult<VersionInfoData?>>("versioncheck.php",
                new { launcher_version = launcherVersion, modpack_version = modpackVersion });
    }
}
