using QuameTro.Launcher.Core.Settings;
using QuameTro.Launcher.Core.Update;
using StandIns;
using static LorvoRia.Tests.TestEnvironment;

namespace LorvoRia.Tests;

/// <summary>
/// App's Startup runs LauncherUpdateBootstrap before the login window opens; it must go on to the
/// login window (false) unless Velopack restarts the launcher.
/// </summary>
public class StartupTests
{
    [Fact]
    public async Task SameVersion_ChecksAtTheApi_AndContinuesToLogin()
    {
        ResetSettings();

        Assert.False(await LauncherUpdateBootstrap.RunAsync());

        Assert.Contains("Version-Check Ergebnis: Launcher 1.1.1 -> 1.1.1 (avail=False, required=False)", ReadLog());
        // The check hands the stand-in's download and manifest addresses to the settings.
        Assert.Equal(Api.BaseUrl + "manifest.json", SettingsManager.Current.ManifestUrl);
    }

    [Fact]
    public async Task NewerVersion_RequiredTriesVelopack_OptionalFollowsAutoUpdate()
    {
        await using var required = await ApiStandIn.StartAsync(0, ModpackDir, Certificate, launcherVersion: "1.2.0", required: true);
        ResetSettings(required);

        Assert.False(await LauncherUpdateBootstrap.RunAsync());
        var log = ReadLog();
        Assert.Contains($"Velopack feed not found at '{required.BaseUrl}releases/linux-x64/'", log);
        Assert.Contains("Skipping launcher self-update (app not running from a Velopack install).", log);

        await using var optional = await ApiStandIn.StartAsync(0, ModpackDir, Certificate, launcherVersion: "1.2.0");
        // An optional update with AutoUpdate off is only logged. ResetSettings does not touch
        // AutoUpdate, so it is set back to true afterwards.
        ResetSettings(optional).AutoUpdate = false;

        Assert.False(await LauncherUpdateBootstrap.RunAsync());
        Assert.Contains("Launcher update available (not required). AutoUpdate disabled.", ReadLog());
        SettingsManager.Current.AutoUpdate = true;
    }

    [Fact]
    public async Task ApiDown_IsLogged_AndContinuesToLogin()
    {
        var s = ResetSettings();
        await using (var gone = await ApiStandIn.StartAsync(0, ModpackDir, Certificate))
            s.ApiBaseUrl = gone.BaseUrl;

        Assert.False(await LauncherUpdateBootstrap.RunAsync());
        Assert.Contains("LauncherUpdateBootstrap error: System.Exception: Die Version-API ist derzeit nicht erreichbar.", ReadLog());
    }
}
