using Avalonia.Media;

namespace LorvoRia.Views.Pages
{
    /// <summary>
    /// Plain row model; setters don't raise change notifications, so edits after binding won't
    /// refresh.
    /// </summary>
    public class ModFileStatusItem
    {
        public string Path { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
        /// <summary>
        /// Not initialised, so it stays null until set.
        /// </summary>
        public IBrush StatusBrush { get; set; }
        public bool CanDownload { get; set; }
    }
}
