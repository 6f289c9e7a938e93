// Stand-in for the WebView.Avalonia package (namespaces AvaloniaWebView / WebViewCore), which is
// not served on this machine. A browser engine is not rebuilt: the control shows the address it
// was given.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using WebViewCore.Configurations;

namespace WebViewCore.Configurations
{
    public class WebViewCreationProperties
    {
    }
}

namespace AvaloniaWebView
{
    public static class AvaloniaWebViewBuilder
    {
        public static WebViewCreationProperties Properties { get; private set; } = new();

        /// <summary>
        /// Only keeps the configured properties object; in the package, Initialize also sets up the
        /// platform browser engine, which this stub never does.
        /// </summary>
        public static void Initialize(Action<WebViewCreationProperties>? configure)
        {
            var properties = new WebViewCreationProperties();
            configure?.Invoke(properties);
            Properties = properties;
        }
    }

    public class WebView : ContentControl
    {
        public static readonly StyledProperty<Uri?> UrlProperty =
            AvaloniaProperty.Register<WebView, Uri?>(nameof(Url));

        private readonly TextBlock _address = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Avalonia.Media.Brushes.DimGray,
        };

        public WebView()
        {
            Content = _address;
        }

        public Uri? Url
        {
            get => GetValue(UrlProperty);
            set => SetValue(UrlProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == UrlProperty)
                _address.Text = Url?.ToString() ?? string.Empty;
        }
    }
}
