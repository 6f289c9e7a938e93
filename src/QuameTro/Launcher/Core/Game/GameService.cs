/*
 * Forwards launches to one GameLauncher made with this service, fixing its game directory.
 */
using System.Diagnostics;
using System.Threading.Tasks;


namespace QuameTro.Launcher.Core.Game
{
    public class GameService
    {
        private readonly GameLauncher _launcher = new();

        public Task<Process> LaunchGameAsync()
        {
            return _launcher.LaunchAsync();
        }
    }
}
