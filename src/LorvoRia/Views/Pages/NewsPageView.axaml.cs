/*
 * Defines a status row for a mod file and a page control that builds its layout and holds one
 * launcher core, either its own or the caller's.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using LorvoRia.Controls;
using QuameTro.Launcher.Core;

namespace LorvoRia.Views.Pages
{
    public class ModFileStatusItem
    {
        public string Path { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
        public IBrush? StatusBrush { get; set; }
        public bool CanDownload { get; set; }
    }

    public partial class NewsPageView : UserControl
    {
        private readonly LauncherCore _core;

        /// <summary>
        /// Creates a separate LauncherCore, so this page shares no core state with the rest of the
        /// launcher.
        /// </summary>
        public NewsPageView()
        {
            InitializeComponent();
            _core = new LauncherCore();
        }

        /// <summary>
        /// Keeps the given core, so the page shares it with its caller.
        /// </summary>
        public NewsPageView(LauncherCore core)
        {
            InitializeComponent();
            _core = core;
        }
    }
}
