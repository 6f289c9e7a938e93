/*
 * Fetches the mod file list from modlist.php, wrapped in ApiResult, with an unauthenticated GET.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTro.Launcher.Core.Models;

namespace QuameTro.Launcher.Core.Api
{
    public class ModApiClient : ApiClientBase
    {
        public Task<ApiResult<List<ModFileInfo>?>> GetModListAsync()
            => GetAsync<ApiResult<List<ModFileInfo>?>>("modlist.php");
    }
}
