/*
 * Shows the signed-in user's name and e-mail from SettingsManager.Current and lets the user turn
 * auto-login on or off. It also runs logout, session reset, password change and account deletion
 * through the Auth object of a shared LauncherCore. Each action that ends the session raises
 * LogoutRequested so the host can leave the page. The dialogs are separate windows built in code.
 * Each one completes a TaskCompletionSource from its buttons or its Closed event, and the calling
 * flow awaits that task, so every flow runs strictly in order: confirm, prompt, call Auth, show
 * the result, then raise the event. Buttons are wired only after the core is initialized and the
 * account info has been loaded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using QuameTro.Launcher.Core;
using QuameTro.Launcher.Core.Settings;
using QuameTro.Launcher.Core.Utils;
using System;
using System.Threading.Tasks;

namespace LorvoRia.Views.Pages;

public partial class AccountPageView : UserControl
{
    /// <summary>
    /// Raised after logout, session reset, a successful password change, a successful deletion, and
    /// also after a failed deletion once the fallback session reset succeeds. In the async flows
    /// the Auth work is awaited before it fires. It is never raised on a path that only shows an
    /// error dialog.
    /// </summary>
    public event Action? LogoutRequested;
    /// <summary>
    /// Either the core passed in by the host or, from the parameterless constructor, a private one.
    /// The Auth flows check IsInitialized and initialize it on demand before using Auth.
    /// </summary>
    private readonly LauncherCore _core;

    /// <summary>
    /// Picks the icon path and tile background in ShowMessageAsync. Info, and any value not listed
    /// there, uses the default branch.
    /// </summary>
    private enum DialogType
    {
        Info,
        Success,
        Error,
        Warning
    }

    /// <summary>
    /// Loads the XAML only. It does not initialize the core, fill in account data or wire any
    /// button, so a page built this way does nothing when clicked.
    /// </summary>
    public AccountPageView()
    {
        InitializeComponent();
        _core = new LauncherCore();
    }

    /// <summary>
    /// Both constructors call InitializeComponent first, because every FindControl lookup below
    /// depends on the loaded XAML.
    /// </summary>
    public AccountPageView(LauncherCore core)
    {
        InitializeComponent();
        _core = core;

        // Skipped in the designer. The task is discarded because constructors can't await, so
        // InitializeAsync catches and logs everything itself.
        if (!Avalonia.Controls.Design.IsDesignMode)
            _ = InitializeAsync();
    }

    /// <summary>
    /// Order matters here. The core is ready before settings are read. LoadAccountInfo sets the
    /// auto-login checkbox before WireEvents attaches IsCheckedChanged, so that first assignment
    /// does not run ToggleAutoLogin and save settings. If any step throws, the later steps are
    /// skipped, the buttons stay unwired, and the error is only logged.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            if (!_core.IsInitialized)
                await _core.InitializeAsync();

            LoadAccountInfo();
            WireEvents();
        }
        catch (Exception ex)
        {
            Logger.Log("AccountPage Init Error: " + ex);
        }
    }

    // ============================================================
    // Account-Infos holen
    // ============================================================
    private void LoadAccountInfo()
    {
        // Account data comes from the settings singleton, not from _core. A null User shows the
        // placeholder name and the placeholder e-mail.
        var settings = SettingsManager.Current;
        var user = settings.User;

        SetText("txtUsername", user?.Username ?? "(nicht eingeloggt)");
        // An e-mail that is null, empty or whitespace shows the placeholder. user.Email is only
        // read when that check found a non-blank value, which also means user is non-null there.
        SetText("txtEmail", string.IsNullOrWhiteSpace(user?.Email) ? "(Keine E-Mail)" : user.Email);

        // The box is checked only when RememberMe is set and a non-blank AuthToken is stored. For
        // example, RememberMe true with an empty token shows unchecked, the same rule
        // ToggleAutoLogin enforces when the user clicks.
        var toggle = this.FindControl<CheckBox>("toggleAutoLogin");
        if (toggle != null)
            toggle.IsChecked = settings.RememberMe && !string.IsNullOrWhiteSpace(settings.AuthToken);
    }

    // ============================================================
    // Buttons verdrahten
    // ============================================================
    private void WireEvents()
    {
        // Controls are found by their XAML names. A missing control is skipped without error, and
        // its action is then simply unavailable on the page.
        var btnLogout = this.FindControl<Button>("btnLogout");
        var btnResetToken = this.FindControl<Button>("btnResetToken");
        var btnChangePassword = this.FindControl<Button>("btnChangePassword");
        var btnDeleteAccount = this.FindControl<Button>("btnDeleteAccount");
        var toggle = this.FindControl<CheckBox>("toggleAutoLogin");

        // The handlers are lambdas and are never detached. A second call to WireEvents would
        // therefore run every action twice per click; InitializeAsync calls it once.
        if (btnLogout != null)
            btnLogout.Click += (s, e) => Logout();

        if (btnResetToken != null)
            btnResetToken.Click += (s, e) => ResetToken();

        if (btnChangePassword != null)
            btnChangePassword.Click += (s, e) => ChangePassword();

        if (btnDeleteAccount != null)
            btnDeleteAccount.Click += (s, e) => DeleteAccount();

        // IsCheckedChanged follows IsChecked itself, so the assignments to IsChecked in ResetToken
        // and ToggleAutoLogin also run ToggleAutoLogin.
        if (toggle != null)
            toggle.IsCheckedChanged += (s, e) => ToggleAutoLogin();
    }

    // ============================================================
    // Logout
    // ============================================================
    private void Logout()
    {
        try
        {
            // CloseGameIfRunningAsync is started and not awaited, so Auth.Logout and the event run
            // right away while it continues on its own.
            _ = _core.CloseGameIfRunningAsync();
            _core.Auth.Logout();
            // Runs only if Auth.Logout returned normally. If Logout throws, the event is skipped
            // and the error is just logged.
            LogoutRequested?.Invoke();
        }
        catch (Exception ex)
        {
            Logger.Log("AccountPage Logout Error: " + ex);
        }
    }

    // ============================================================
    // Reset Token: Session zurücksetzen und ausloggen
    // ============================================================
    private async void ResetToken()
    {
        // async void because it is called from a Click lambda with nothing to await it. Every
        // exception must be caught inside, which the catch below does.
        try
        {
            _ = _core.CloseGameIfRunningAsync();
            // Awaited, so the checkbox change and LogoutRequested happen only after the session
            // reset has finished.
            await _core.Auth.ResetSessionAsync();

            // Setting the box to false raises IsCheckedChanged, so ToggleAutoLogin stores
            // RememberMe = false and saves. If the box was already unchecked, no change event
            // fires and settings stay as they were.
            var toggle = this.FindControl<CheckBox>("toggleAutoLogin");
            if (toggle != null)
                toggle.IsChecked = false;

            LogoutRequested?.Invoke();
        }
        catch (Exception ex)
        {
            Logger.Log("AccountPage ResetToken Error: " + ex);
        }
    }

    // ============================================================
    // Passwort ändern
    // ============================================================
    private void ChangePassword()
    {
        // The task is discarded. ChangePasswordAsync catches and logs its own exceptions, so
        // nothing escapes the click handler.
        _ = ChangePasswordAsync();
    }

    // ============================================================
    // Account löschen
    // ============================================================
    private void DeleteAccount()
    {
        // Same pattern as ChangePassword. DeleteAccountAsync handles its own exceptions, including
        // the fallback logout in its catch.
        _ = DeleteAccountAsync();
    }

    private async Task ChangePasswordAsync()
    {
        try
        {
            // VisualRoot is null when the page is not attached to a window. The dialogs then open
            // unowned and centered on the screen instead of modal over the owner.
            var owner = (Window?)this.VisualRoot;
            _ = _core.CloseGameIfRunningAsync();

            // Resumes only once the dialog has produced its result. When there is an owner, that
            // is also after the modal window has closed.
            var result = await ShowChangePasswordDialogAsync(owner);
            // The dialog's Cancel button or closing it yields all three values as null. Save
            // always yields all three non-null.
            if (result.currentPassword is null || result.newPassword is null || result.confirmPassword is null)
                return;

            if (result.newPassword != result.confirmPassword)
            {
                // Error dialogs are awaited and then the method returns, so the user stays logged
                // in and LogoutRequested is not raised.
                await ShowMessageAsync(owner, "Fehler", "Die Passwörter stimmen nicht überein.", DialogType.Error);
                return;
            }

            // IsStrongPassword needs at least 8 characters with an uppercase letter, a lowercase
            // letter, a digit, and one more non-whitespace character of another kind.
            if (!IsStrongPassword(result.newPassword))
            {
                await ShowMessageAsync(owner, "Fehler", "Passwort ungültig. Anforderungen: mindestens 8 Zeichen, Groß-/Kleinbuchstaben, Zahl und Sonderzeichen.", DialogType.Error);
                return;
            }

            // The core may not be ready, for example if the page's own InitializeAsync failed. So
            // it is initialized here, right before Auth is first used in this flow.
            if (!_core.IsInitialized)
                await _core.InitializeAsync();

            // Auth returns a success flag and an optional message. On failure, a null message
            // falls back to the generic German error text.
            var (success, message) = await _core.Auth.ChangePasswordAsync(result.currentPassword, result.newPassword);

            if (!success)
            {
                await ShowMessageAsync(owner, "Fehler", message ?? "Passwortänderung fehlgeschlagen.", DialogType.Error);
                return;
            }

            // Nach Passwortänderung Session zurücksetzen und aus dem Client ausloggen
            await _core.Auth.ResetSessionAsync();
            // The session is already reset before this message appears. ShowMessageAsync returns
            // only after its window is closed, by OK or the title bar, so LogoutRequested fires
            // after that.
            await ShowMessageAsync(owner, "Erfolg", "Passwort erfolgreich geändert. Bitte melde dich erneut an.", DialogType.Success);

            // Reached only on the success path, after both the session reset and the awaited
            // success dialog.
            LogoutRequested?.Invoke();
        }
        catch (Exception ex)
        {
            Logger.Log("AccountPage ChangePassword Error: " + ex);
        }
    }

    private async Task DeleteAccountAsync()
    {
        try
        {
            var owner = (Window?)this.VisualRoot;
            _ = _core.CloseGameIfRunningAsync();

            // First gate of deletion. ConfirmAsync returns false for Cancel, for closing the
            // window, or for any text other than the required word, and the flow then stops
            // without touching the account.
            if (!await ConfirmAsync(owner, "Account löschen",
                "Diese Aktion ist endgültig und kann nicht rückgängig gemacht werden.\n\nTippe DELETE um fortzufahren.", "DELETE"))
                return;

            // Second gate. PromptPasswordAsync returns null on Cancel or window close, which ends
            // the flow here. An empty string is not null and goes on to Auth.DeleteAccountAsync
            // unchanged.
            string? password = await PromptPasswordAsync(owner, "Account löschen", "Gib dein Passwort zur Bestätigung ein");
            if (password == null)
                return;

            if (!_core.IsInitialized)
                await _core.InitializeAsync();

            // Auth.DeleteAccountAsync receives the password exactly as typed, not trimmed.
            var (success, message) = await _core.Auth.DeleteAccountAsync(password);

            if (!success)
            {
                await ShowMessageAsync(owner, "Fehler", message ?? "Account-Löschung fehlgeschlagen.", DialogType.Error);
                return;
            }

            // Nach erfolgreicher Löschung auch die Session zurücksetzen
            await _core.Auth.ResetSessionAsync();
            // The success dialog is awaited, so LogoutRequested fires only after the user
            // dismisses it, by OK or by the title bar.
            await ShowMessageAsync(owner, "Account gelöscht", "Dein Account wurde erfolgreich gelöscht.", DialogType.Success);

            LogoutRequested?.Invoke();
        }
        catch (Exception ex)
        {
            // Any exception from a dialog, from initialization or from Auth ends up here, after
            // the error has been logged.
            Logger.Log("AccountPage DeleteAccount Error: " + ex);
            // Ensure logout on error too
            try
            {
                // If ResetSessionAsync itself throws, LogoutRequested is skipped and the empty
                // catch drops that second error without logging it.
                await _core.Auth.ResetSessionAsync();
                LogoutRequested?.Invoke();
            }
            catch { }
        }
    }

    /// <summary>
    /// Runs on every IsCheckedChanged of the auto-login box. Unchecking clears RememberMe and
    /// saves. Checking saves RememberMe = true only when a non-blank AuthToken exists; otherwise
    /// the box is reset. For example, with no token, checking sets IsChecked back to false, which
    /// raises the event again, and this method, now seeing the box off, stores RememberMe = false.
    /// </summary>
    private void ToggleAutoLogin()
    {
        try
        {
            var toggle = this.FindControl<CheckBox>("toggleAutoLogin");
            if (toggle == null)
                return;

            // IsChecked is a nullable bool, so an indeterminate null state counts as off.
            bool enabled = toggle.IsChecked == true;
            var settings = SettingsManager.Current;

            if (!enabled)
            {
                settings.RememberMe = false;
                SettingsManager.Save();
                return;
            }

            // Enable Auto-Login only if we have a stored token
            if (string.IsNullOrWhiteSpace(settings.AuthToken))
            {
                // Nothing is saved on this path itself. The nested call caused by this assignment
                // takes the unchecked branch and does the save.
                toggle.IsChecked = false;
                return;
            }

            settings.RememberMe = true;
            SettingsManager.Save();
        }
        catch (Exception ex)
        {
            Logger.Log("AccountPage ToggleAutoLogin Error: " + ex);
        }
    }

    /// <summary>
    /// Returns (null, null, null) on Cancel or close. On Save it returns three non-empty strings
    /// that already match and pass IsStrongPassword.
    /// </summary>
    private static async Task<(string? currentPassword, string? newPassword, string? confirmPassword)> ShowChangePasswordDialogAsync(Window? owner)
    {
        // The single result channel. Save, Cancel and Closed all call TrySetResult and only the
        // first call counts, so Closed, which fires during a button's Close(), cannot overwrite
        // the button's result.
        var tcs = new TaskCompletionSource<(string? currentPassword, string? newPassword, string? confirmPassword)>();

        // The same two-stop diagonal gradient is built in every dialog method. It fills the
        // primary button and, here, the icon tile.
        var gradientBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        gradientBrush.GradientStops.Add(new GradientStop(Color.Parse("#7C3AED"), 0));
        gradientBrush.GradientStops.Add(new GradientStop(Color.Parse("#6366F1"), 1));

        // The right padding of 48 keeps typed text clear of the reveal button overlaid at the
        // right edge. That button is 40 wide plus a 4 right margin, 44 in total.
        var txtCurrentPassword = new TextBox
        {
            PasswordChar = '*',
            Height = 48,
            Background = Brush.Parse("#F8FAFC"),
            BorderBrush = Brush.Parse("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 0, 48, 0),
            FontSize = 16,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Watermark = "Gib dein aktuelles Passwort ein"
        };

        // Each field gets its own toggle, which changes only that TextBox's PasswordChar.
        var btnToggleCurrent = CreatePasswordToggleButton(txtCurrentPassword);

        // A Grid with no row or column definitions puts both children in one cell, so the
        // right-aligned button is drawn on top of the text box.
        var currentPasswordGrid = new Grid
        {
            Children = { txtCurrentPassword, btnToggleCurrent }
        };

        var txtNewPassword = new TextBox
        {
            PasswordChar = '*',
            Height = 48,
            Background = Brush.Parse("#F8FAFC"),
            BorderBrush = Brush.Parse("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 0, 48, 0),
            FontSize = 16,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Watermark = "Mindestens 8 Zeichen"
        };

        var btnToggleNew = CreatePasswordToggleButton(txtNewPassword);

        var newPasswordGrid = new Grid
        {
            Children = { txtNewPassword, btnToggleNew }
        };

        var txtConfirmPassword = new TextBox
        {
            PasswordChar = '*',
            Height = 48,
            Background = Brush.Parse("#F8FAFC"),
            BorderBrush = Brush.Parse("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 0, 48, 0),
            FontSize = 16,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Watermark = "Passwort wiederholen"
        };

        var btnToggleConfirm = CreatePasswordToggleButton(txtConfirmPassword);

        var confirmPasswordGrid = new Grid
        {
            Children = { txtConfirmPassword, btnToggleConfirm }
        };

        // Holds the Save handler's messages. After an invalid Save the window stays open, this
        // label shows the reason, and the task is still pending.
        var lblValidation = new TextBlock
        {
            Text = string.Empty,
            FontSize = 12,
            Foreground = Brush.Parse("#EF4444"),
            TextWrapping = TextWrapping.Wrap
        };

        var btnSave = new Button
        {
            Content = new TextBlock
            {
                Text = "PASSWORT ÄNDERN",
                LetterSpacing = 1
            },
            Height = 52,
            Background = gradientBrush,
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };

        var btnCancel = new Button
        {
            Content = "Abbrechen",
            Height = 48,
            Background = Brushes.Transparent,
            Foreground = Brush.Parse("#6B7280"),
            BorderBrush = Brush.Parse("#E2E8F0"),
            BorderThickness = new Thickness(1),
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };

        var dialog = new Window
        {
            Title = "Passwort Ändern",
            Width = 700,
            Height = 820,
            MinWidth = 620,
            MinHeight = 720,
            CanResize = true,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Background = Brushes.White,
        };

        // The checks stop at the first failure. First, any blank field, where whitespace-only
        // counts as blank. Then new and confirmation differ. Then IsStrongPassword. For example,
        // "abc" in all three fields passes the first two checks and fails on strength. Only when
        // all pass is the label cleared and the result set, before Close, so Closed cannot win.
        btnSave.Click += (_, _) =>
        {
            // Null Text is turned into an empty string, so the checks below always work on strings
            // and the result fields are never null on Save.
            var current = txtCurrentPassword.Text ?? string.Empty;
            var newPassword = txtNewPassword.Text ?? string.Empty;
            var confirm = txtConfirmPassword.Text ?? string.Empty;

            if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(newPassword) || string.IsNullOrWhiteSpace(confirm))
            {
                lblValidation.Text = "Bitte alle Felder ausfüllen.";
                return;
            }

            if (newPassword != confirm)
            {
                lblValidation.Text = "Die Passwörter stimmen nicht überein.";
                return;
            }

            if (!IsStrongPassword(newPassword))
            {
                lblValidation.Text = "Passwort zu schwach: mindestens 8 Zeichen, Groß-/Kleinbuchstaben, Zahl und Sonderzeichen.";
                return;
            }

            lblValidation.Text = string.Empty;

            // The values are returned as typed, not trimmed, so leading or trailing spaces stay
            // part of the passwords sent to Auth.
            tcs.TrySetResult((current, newPassword, confirm));
            dialog.Close();
        };

        btnCancel.Click += (_, _) =>
        {
            tcs.TrySetResult((null, null, null));
            dialog.Close();
        };
        // Closing by the title bar counts as Cancel.
        dialog.Closed += (_, _) => tcs.TrySetResult((null, null, null));

        // Uses the same path data as the icon in PromptPasswordAsync.
        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M12,17A2,2 0 0,0 14,15C14,13.89 13.1,13 12,13A2,2 0 0,0 10,15A2,2 0 0,0 12,17M18,8H17V6A5,5 0 0,0 12,1 5,5 0 0,0 7,6V8H6A2,2 0 0,0 4,10V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V10A2,2 0 0,0 18,8M12,3A3,3 0 0,1 15,6V8H9V6A3,3 0 0,1 12,3Z"),
            Fill = Brushes.White,
            Width = 32,
            Height = 32,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        var iconBackground = new Border
        {
            Background = gradientBrush,
            CornerRadius = new CornerRadius(16),
            Width = 64,
            Height = 64,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Child = icon
        };

        var dialogBorder = new Border
        {
            Background = Brushes.White,
            Margin = new Thickness(16),
            CornerRadius = new CornerRadius(16),
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 20, Blur = 25, Spread = -5, Color = Color.FromArgb(16, 0, 0, 0) }),
            Child = new StackPanel
            {
                Margin = new Thickness(32),
                Spacing = 24,
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            iconBackground,
                            new TextBlock
                            {
                                Text = "Passwort ändern",
                                FontSize = 28,
                                FontWeight = FontWeight.Bold,
                                Foreground = Brush.Parse("#0F172A"),
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                            },
                            new TextBlock
                            {
                                Text = "Schütze deinen Account mit einem neuen Passwort",
                                FontSize = 14,
                                Foreground = Brush.Parse("#64748B"),
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                TextWrapping = TextWrapping.Wrap,
                                TextAlignment = TextAlignment.Center
                            }
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = "Aktuelles Passwort", FontSize = 13, FontWeight = FontWeight.Medium, Foreground = Brush.Parse("#475569") },
                            currentPasswordGrid
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = "Neues Passwort", FontSize = 13, FontWeight = FontWeight.Medium, Foreground = Brush.Parse("#475569") },
                            newPasswordGrid
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = "Neues Passwort bestätigen", FontSize = 13, FontWeight = FontWeight.Medium, Foreground = Brush.Parse("#475569") },
                            confirmPasswordGrid
                        }
                    },
                    new Border
                    {
                        Background = Brush.Parse("#F8FAFC"),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(16),
                        BorderBrush = Brush.Parse("#E2E8F0"),
                        BorderThickness = new Thickness(1),
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock { Text = "Passwort-Anforderungen:", FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#475569") },
                                new StackPanel
                                {
                                    Spacing = 4,
                                    Children =
                                    {
                                        new TextBlock { Text = "• Mindestens 8 Zeichen", FontSize = 11, Foreground = Brush.Parse("#64748B") },
                                        new TextBlock { Text = "• Groß- und Kleinbuchstaben", FontSize = 11, Foreground = Brush.Parse("#64748B") },
                                        new TextBlock { Text = "• Mindestens eine Zahl", FontSize = 11, Foreground = Brush.Parse("#64748B") },
                                        new TextBlock { Text = "• Mindestens ein Sonderzeichen", FontSize = 11, Foreground = Brush.Parse("#64748B") }
                                    }
                                }
                            }
                        }
                    },
                    lblValidation,
                    new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            btnSave,
                            btnCancel
                        }
                    }
                }
            }
        };

        // Horizontal scrolling is off, so wrapped text takes the window width. A vertical bar
        // appears only when the window is shorter than the content, which can happen down to the
        // MinHeight set on the window.
        dialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = dialogBorder
        };

        // With an owner, the dialog is modal and ShowDialog completes when it closes. Without one,
        // Show returns at once, and the await on the task below is what waits for the user.
        if (owner != null)
            await dialog.ShowDialog(owner);
        else
            dialog.Show();

        // The result comes from the Save or Cancel handlers, or from closing the window.
        return await tcs.Task;
    }

    /// <summary>
    /// Shows one masked input and returns its Text on OK, or null on Cancel or window close. The
    /// value is not trimmed or checked. If Text itself is null when OK is clicked, the caller
    /// cannot tell it from Cancel.
    /// </summary>
    private static async Task<string?> PromptPasswordAsync(Window? owner, string title, string label)
    {
        var tcs = new TaskCompletionSource<string?>();

        var gradientBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        gradientBrush.GradientStops.Add(new GradientStop(Color.Parse("#7C3AED"), 0));
        gradientBrush.GradientStops.Add(new GradientStop(Color.Parse("#6366F1"), 1));

        // This box has no reveal button, so its padding of 16 on both sides needs no extra room on
        // the right.
        var pwd = new TextBox
        {
            PasswordChar = '*',
            Height = 48,
            Background = Brush.Parse("#F8FAFC"),
            BorderBrush = Brush.Parse("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 0),
            FontSize = 16,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        // IsDefault lets Enter in the password box trigger OK without a mouse click.
        var ok = new Button
        {
            Content = new TextBlock
            {
                Text = "OK",
                LetterSpacing = 1
            },
            Height = 48,
            Background = gradientBrush,
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            IsDefault = true,
            MinWidth = 120
        };

        var cancel = new Button
        {
            Content = "Abbrechen",
            Height = 48,
            Background = Brushes.Transparent,
            Foreground = Brush.Parse("#6B7280"),
            BorderBrush = Brush.Parse("#E2E8F0"),
            BorderThickness = new Thickness(1),
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            MinWidth = 120
        };

        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M12,17A2,2 0 0,0 14,15C14,13.89 13.1,13 12,13A2,2 0 0,0 10,15A2,2 0 0,0 12,17M18,8H17V6A5,5 0 0,0 12,1 5,5 0 0,0 7,6V8H6A2,2 0 0,0 4,10V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V10A2,2 0 0,0 18,8M12,3A3,3 0 0,1 15,6V8H9V6A3,3 0 0,1 12,3Z"),
            Fill = Brushes.White,
            Width = 28,
            Height = 28,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        var iconBackground = new Border
        {
            Background = gradientBrush,
            CornerRadius = new CornerRadius(14),
            Width = 56,
            Height = 56,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Child = icon
        };

        var dialog = new Window
        {
            Title = title,
            Width = 560,
            Height = 460,
            MinWidth = 520,
            MinHeight = 420,
            CanResize = true,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Background = Brushes.White,
        };

        var dialogBorder = new Border
        {
            Background = Brushes.White,
            Margin = new Thickness(24),
            CornerRadius = new CornerRadius(16),
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 20, Blur = 25, Spread = -5, Color = Color.FromArgb(16, 0, 0, 0) }),
            Child = new StackPanel
            {
                Margin = new Thickness(32),
                Spacing = 24,
                Children =
                {
                    iconBackground,
                    new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#0F172A"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
                    new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.Medium, Foreground = Brush.Parse("#475569") },
                            pwd
                        }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        Spacing = 12,
                        Children = { cancel, ok }
                    }
                }
            }
        };

        dialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = dialogBorder
        };

        // Each button sets its result before it calls Close, so the TrySetResult(null) in Closed
        // comes second and is ignored.
        cancel.Click += (_, _) => { tcs.TrySetResult(null); dialog.Close(); };
        ok.Click += (_, _) => { tcs.TrySetResult(pwd.Text); dialog.Close(); };
        dialog.Closed += (_, _) => tcs.TrySetResult(null);

        // Same modal-or-unowned split as in ShowChangePasswordDialogAsync. The return waits on the
        // task in both cases.
        if (owner != null)
            await dialog.ShowDialog(owner);
        else
            dialog.Show();

        return await tcs.Task;
    }

    /// <summary>
    /// Rejects blank input and anything shorter than 8 characters. Each remaining character is put
    /// into the first class it matches: uppercase, lowercase, digit, or, if not whitespace,
    /// special. Whitespace counts toward the length but toward no class. For example, "Abcdef1!"
    /// sets all four flags and passes, while "Abcdefg1" has no special character and fails.
    /// </summary>
    private static bool IsStrongPassword(string password)
    {
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
            return false;

        bool hasUpper = false;
        bool hasLower = false;
        bool hasDigit = false;
        bool hasSpecial = false;

        foreach (var ch in password)
        {
            // Because of the else-if chain, a character sets at most one flag. Letters that are
            // neither upper nor lower case, such as many non-Latin letters, fall through to the
            // special class.
            if (char.IsUpper(ch)) hasUpper = true;
            else if (char.IsLower(ch)) hasLower = true;
            else if (char.IsDigit(ch)) hasDigit = true;
            else if (!char.IsWhiteSpace(ch)) hasSpecial = true;
        }

        return hasUpper && hasLower && hasDigit && hasSpecial;
    }

    /// <summary>
    /// Returns a button that switches one TextBox between masked and plain display. Setting
    /// PasswordChar to '\0' turns masking off. Any value other than '*' counts as unmasked, so the
    /// next click sets it back to '*'.
    /// </summary>
    private static Button CreatePasswordToggleButton(TextBox passwordBox)
    {
        var eyeIcon = new Avalonia.Controls.Shapes.Path
        {
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
            Fill = Brush.Parse("#94A3B8"),
            Data = Geometry.Parse("M12,9A3,3 0 0,0 9,12A3,3 0 0,0 12,15A3,3 0 0,0 15,12A3,3 0 0,0 12,9M12,17A5,5 0 0,1 7,12A5,5 0 0,1 12,7A5,5 0 0,1 17,12A5,5 0 0,1 12,17M12,4.5C7,4.5 2.73,7.61 1,12C2.73,16.39 7,19.5 12,19.5C17,19.5 21.27,16.39 23,12C21.27,7.61 17,4.5 12,4.5Z")
        };

        // Right alignment inside the shared Grid cell puts the button over the text box's padded
        // right edge instead of beside it.
        var button = new Button
        {
            Width = 40,
            Height = 40,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Content = eyeIcon
        };

        button.Click += (_, _) =>
        {
            if (passwordBox.PasswordChar == '*')
            {
                passwordBox.PasswordChar = '\0';
                return;
            }

            passwordBox.PasswordChar = '*';
        };

        return button;
    }

    /// <summary>
    /// The returned task finishes when OK is clicked or the window is closed. Callers that await it
    /// do not continue before that.
    /// </summary>
    private static async Task ShowMessageAsync(Window? owner, string title, string message, DialogType type = DialogType.Info)
    {
        // Completed with true by OK or by Closed. Awaiting it is what holds the caller until the
        // window is dismissed, also in the unowned case where Show does not wait.
        var tcs = new TaskCompletionSource<bool>();

        var gradientBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        gradientBrush.GradientStops.Add(new GradientStop(Color.Parse("#7C3AED"), 0));
        gradientBrush.GradientStops.Add(new GradientStop(Color.Parse("#6366F1"), 1));

        string iconData;
        IBrush iconBg;
        // Success, Error and Warning each get their own path and solid tile colour. Info uses the
        // default branch with the shared gradient. Error and the default use the same path data
        // and differ only in the tile background.
        switch (type)
        {
            case DialogType.Success:
                iconData = "M9,20.42L2.79,14.21L5.62,11.38L9,14.77L18.88,4.88L21.71,7.71L9,20.42Z";
                iconBg = new SolidColorBrush(Color.Parse("#10B981"));
                break;
            case DialogType.Error:
                iconData = "M13,13H11V7H13M13,17H11V15H13M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2Z";
                iconBg = new SolidColorBrush(Color.Parse("#EF4444"));
                break;
            case DialogType.Warning:
                iconData = "M13,14H11V10H13M13,18H11V16H13M1,21H23L12,2L1,21Z";
                iconBg = new SolidColorBrush(Color.Parse("#F59E0B"));
                break;
            default:
                iconData = "M13,13H11V7H13M13,17H11V15H13M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2Z";
                iconBg = gradientBrush;
                break;
        }

        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(iconData),
            Fill = Brushes.White,
            Width = 32,
            Height = 32,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        var iconBackground = new Border
        {
            Background = iconBg,
            CornerRadius = new CornerRadius(16),
            Width = 64,
            Height = 64,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Child = icon
        };

        // The OK button keeps the gradient for every dialog type. Only the icon tile changes with
        // the type.
        var btnOk = new Button
        {
            Content = new TextBlock
            {
                Text = "OK",
                LetterSpacing = 1
            },
            Height = 48,
            Background = gradientBrush,
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            IsDefault = true
        };

        var dialog = new Window
        {
            Title = title,
            Width = 560,
            Height = 380,
            MinWidth = 520,
            MinHeight = 340,
            CanResize = true,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Background = Brushes.White,
        };

        var dialogBorder = new Border
        {
            Background = Brushes.White,
            Margin = new Thickness(24),
            CornerRadius = new CornerRadius(16),
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 20, Blur = 25, Spread = -5, Color = Color.FromArgb(16, 0, 0, 0) }),
            Child = new StackPanel
            {
                Margin = new Thickness(32),
                Spacing = 24,
                Children =
                {
                    iconBackground,
                    new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#0F172A"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
                    new TextBlock { Text = message, FontSize = 14, Foreground = Brush.Parse("#64748B"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
                    btnOk
                }
            }
        };

        dialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = dialogBorder
        };

        // OK sets the result before Close. The Closed handler covers the title-bar close and is
        // ignored after OK.
        btnOk.Click += (_, _) => { tcs.TrySetResult(true); dialog.Close(); };
        dialog.Closed += (_, _) => tcs.TrySetResult(true);

        if (owner != null)
            await dialog.ShowDialog(owner);
        else
            dialog.Show();

        await tcs.Task;
    }

    /// <summary>
    /// Returns true only when the delete button is clicked and the trimmed input equals
    /// requiredText, ignoring case. For example, with requiredText DELETE, " delete " trims to
    /// "delete" and matches, while "DELET" or an empty box gives false. A wrong entry closes the
    /// dialog without any message, and the caller simply stops.
    /// </summary>
    private static async Task<bool> ConfirmAsync(Window? owner, string title, string message, string requiredText)
    {
        var tcs = new TaskCompletionSource<bool>();

        var gradientBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        gradientBrush.GradientStops.Add(new GradientStop(Color.Parse("#7C3AED"), 0));
        gradientBrush.GradientStops.Add(new GradientStop(Color.Parse("#6366F1"), 1));

        var dangerBrush = new SolidColorBrush(Color.Parse("#EF4444"));

        // Not masked, unlike the password dialogs, so the word the user types stays readable.
        var input = new TextBox
        {
            Height = 48,
            Background = Brush.Parse("#F8FAFC"),
            BorderBrush = Brush.Parse("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 0),
            FontSize = 16,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Watermark = $"Tippe {requiredText} hier ein"
        };

        // IsDefault means Enter submits the current text at once. Any text that does not yet match
        // gives false and closes the dialog.
        var ok = new Button
        {
            Content = new TextBlock
            {
                Text = "LÖSCHEN",
                LetterSpacing = 1
            },
            Height = 52,
            Background = dangerBrush,
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            IsDefault = true
        };

        var cancel = new Button
        {
            Content = "Abbrechen",
            Height = 48,
            Background = Brushes.Transparent,
            Foreground = Brush.Parse("#6B7280"),
            BorderBrush = Brush.Parse("#E2E8F0"),
            BorderThickness = new Thickness(1),
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };

        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M13,14H11V10H13M13,18H11V16H13M1,21H23L12,2L1,21Z"),
            Fill = Brushes.White,
            Width = 32,
            Height = 32,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        var iconBackground = new Border
        {
            Background = dangerBrush,
            CornerRadius = new CornerRadius(16),
            Width = 64,
            Height = 64,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Child = icon
        };

        var dialog = new Window
        {
            Title = title,
            Width = 620,
            Height = 560,
            MinWidth = 560,
            MinHeight = 520,
            CanResize = true,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Background = Brushes.White,
        };

        var dialogBorder = new Border
        {
            Background = Brushes.White,
            Margin = new Thickness(24),
            CornerRadius = new CornerRadius(16),
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 20, Blur = 25, Spread = -5, Color = Color.FromArgb(16, 0, 0, 0) }),
            Child = new StackPanel
            {
                Margin = new Thickness(32),
                Spacing = 24,
                Children =
                {
                    iconBackground,
                    new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#DC2626"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
                    new TextBlock { Text = message, FontSize = 14, Foreground = Brush.Parse("#64748B"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
                    new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = $"Bestätigung: {requiredText}", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#DC2626") },
                            input
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            ok,
                            cancel
                        }
                    }
                }
            }
        };

        dialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = dialogBorder
        };

        cancel.Click += (_, _) => { tcs.TrySetResult(false); dialog.Close(); };
        // OrdinalIgnoreCase compares without culture rules. A null Text makes Trim return null
        // through the null-conditional operator, and null never equals a non-null requiredText.
        ok.Click += (_, _) => { tcs.TrySetResult(string.Equals(input.Text?.Trim(), requiredText, StringComparison.OrdinalIgnoreCase)); dialog.Close(); };
        // Closing by the title bar counts as not confirmed. After a button click this call is
        // ignored, because that button has already set the result.
        dialog.Closed += (_, _) => tcs.TrySetResult(false);

        if (owner != null)
            await dialog.ShowDialog(owner);
        else
            dialog.Show();

        return await tcs.Task;
    }

    /// <summary>
    /// Looks the name up first as a TextBlock and then as a TextBox. If neither is found, the text
    /// is dropped without error.
    /// </summary>
    private void SetText(string controlName, string text)
    {
        var tb = this.FindControl<TextBlock>(controlName);
        if (tb != null)
        {
            tb.Text = text;
            return;
        }

        var box = this.FindControl<TextBox>(controlName);
        if (box != null)
            box.Text = text;
    }

    /// <summary>
    /// Loads the XAML for this control. Named lookups through FindControl only find controls after
    /// this has run, which is why both constructors call it first.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
