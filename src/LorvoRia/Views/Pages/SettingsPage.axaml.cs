/*
 * Shows the launcher's settings in a form, fills the controls from SettingsManager.Current and
 * writes them back when the save button is clicked. The constructor that takes a core loads the
 * stored values, clamps the RAM slider to what the system allows and keeps its label in step with
 * the slider. Save checks the game directory first, then copies every control into the shared
 * settings object, applies the theme, then saves and notifies.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using QuameTro.Launcher.Core;
using QuameTro.Launcher.Core.Settings;
using QuameTro.Launcher.Core.Utils;

namespace LorvoRia.Views.Pages
{
    public partial class SettingsPage : UserControl
    {
        private readonly LauncherCore _core;

        /// <summary>
        /// Creates its own core and leaves every control at its XAML default.
        /// </summary>
        public SettingsPage()
        {
            InitializeComponent();
            _core = new LauncherCore();
        }

        public SettingsPage(LauncherCore core)
        {
            InitializeComponent();
            _core = core;

            var s = SettingsManager.Current;
            var max = SystemMemoryInfo.GetMaxAllocatableRamGb();
            var slider = this.FindControl<Slider>("sliderRam")!;
            slider.Maximum = max;
            // Example: a stored 32 GB with a maximum of 16 gives a slider value of 16, so the
            // saved value can only shrink.
            slider.Value = Math.Clamp(s.RamInGb, 1, max);
            slider.PropertyChanged += (_, e) =>
            {
                // Casting to int truncates, so 7.6 shows as 7 GB, the same value Save stores.
                if (e.Property == Slider.ValueProperty)
                    this.FindControl<TextBlock>("txtRamValue")!.Text = $"{(int)slider.Value} GB";
            };
            // Set once here because the handler only fires on later changes.
            this.FindControl<TextBlock>("txtRamValue")!.Text = $"{(int)slider.Value} GB";
            this.FindControl<TextBlock>("txtRamHint")!.Text =
                $"Empfohlen: {SystemMemoryInfo.GetRecommendedRamGb()} GB • Maximal: {max} GB";

            // Any stored theme other than "dark" shows as index 0 and is saved back as "light".
            this.FindControl<ComboBox>("cmbTheme")!.SelectedIndex = s.Theme == "dark" ? 1 : 0;
            this.FindControl<CheckBox>("chkAutoUpdate")!.IsChecked = s.AutoUpdate;
            this.FindControl<CheckBox>("chkDiscord")!.IsChecked = s.DiscordRichPresenceEnabled;
            this.FindControl<CheckBox>("chkQuickStart")!.IsChecked = s.QuickStartEnabled;
            this.FindControl<TextBox>("txtGameDirectory")!.Text = s.GameDirectory;
            this.FindControl<Button>("btnSave")!.Click += (_, _) => Save();
        }

        /// <summary>
        /// Applies the theme and saves; SettingsChanged lets the windows follow the new values.
        /// </summary>
        public void Save()
        {
            var status = this.FindControl<TextBlock>("txtStatus")!;
            var gameDirectory = this.FindControl<TextBox>("txtGameDirectory")!.Text?.Trim();
            // Returns before touching the settings, so an empty or whitespace-only directory
            // leaves the stored values unchanged.
            if (string.IsNullOrEmpty(gameDirectory))
            {
                status.Text = "Bitte ein Spielverzeichnis angeben.";
                status.Foreground = Brushes.Red;
                return;
            }

            var s = SettingsManager.Current;
            s.RamInGb = (int)this.FindControl<Slider>("sliderRam")!.Value;
            s.Theme = this.FindControl<ComboBox>("cmbTheme")!.SelectedIndex == 1 ? "dark" : "light";
            // IsChecked is a nullable bool, so an unset box counts as false.
            s.AutoUpdate = this.FindControl<CheckBox>("chkAutoUpdate")!.IsChecked == true;
            s.DiscordRichPresenceEnabled = this.FindControl<CheckBox>("chkDiscord")!.IsChecked == true;
            s.QuickStartEnabled = this.FindControl<CheckBox>("chkQuickStart")!.IsChecked == true;
            s.GameDirectory = gameDirectory;

            ThemeManager.SetTheme(s.Theme);
            SettingsManager.SaveAndNotify();
            Logger.Log($"Einstellungen gespeichert (RAM={s.RamInGb} GB, Theme={s.Theme}).");
            status.Text = "Einstellungen gespeichert.";
            status.Foreground = Brushes.Green;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
