// Stand-in for the community's web API (accounts, version check, modpack manifest and files), for
// this machine. Accounts live in memory; the manifest and the files come from a modpack folder.
// Failures are HTTP 200 with "success": false and a German message, as the launcher expects.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace StandIns;

public sealed class ApiStandIn : IAsyncDisposable
{
    private sealed class Account
    {
        public int Id;
        public string Username = "", Email = "", Uuid = "", Password = "";
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    private readonly object _lock = new();
    private readonly List<Account> _accounts = new();
    private readonly Dictionary<string, Account> _tokens = new();
    private readonly Dictionary<string, string> _files = new();
    private int _nextId = 1;
    private string _manifestJson = "";
    private WebApplication _app = null!;

    public string BaseUrl { get; private set; } = "";

    private ApiStandIn()
    {
    }

    /// <summary>
    /// Starts on 127.0.0.1:port (0 = a free port), over https when a certificate is given. The
    /// manifest is computed once here from modpackDir; paths listed in its optional.txt are
    /// required=false, and optional.txt itself is not served.
    /// </summary>
    public static async Task<ApiStandIn> StartAsync(int port, string modpackDir, X509Certificate2? cert,
        string launcherVersion = "1.1.1", bool required = false, string modpackVersion = "1.0.1")
    {
        var api = new ApiStandIn();
        api.BuildManifest(modpackDir, modpackVersion);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l =>
        {
            if (cert != null) l.UseHttps(cert);
        }));
        var app = builder.Build();
        api._app = app;
        api.Map(app, launcherVersion, required, modpackVersion);

        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        api.BaseUrl = $"{(cert != null ? "https" : "http")}://127.0.0.1:{new Uri(address).Port}/";
        return api;
    }

    public Task StopAsync() => _app.StopAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private void BuildManifest(string modpackDir, string modpackVersion)
    {
        var root = Path.GetFullPath(modpackDir);
        var optionalList = Path.Combine(root, "optional.txt");
        var optional = File.Exists(optionalList)
            ? File.ReadAllLines(optionalList).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).ToHashSet()
            : new HashSet<string>();

        var entries = new List<object>();
        foreach (var full in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var rel = Path.GetRelativePath(root, full).Replace('\\', '/');
            if (rel == "optional.txt") continue;

            _files[rel] = full;
            var bytes = File.ReadAllBytes(full);
            entries.Add(new
            {
                path = rel,
                sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
                size = bytes.LongLength,
                required = !optional.Contains(rel),
                @override = false
            });
        }

        _manifestJson = JsonSerializer.Serialize(new
        {
            generated = DateTime.UtcNow,
            modpack_version = modpackVersion,
            minimum_launcher_version = "1.0.0",
            files = entries
        }, Json);
    }

    private void Map(WebApplication app, string launcherVersion, bool required, string modpackVersion)
    {
        // One log line per request: method, path, status and what the handler reported.
        app.Use(async (ctx, next) =>
        {
            await next();
            var outcome = ctx.Items.TryGetValue("outcome", out var o) ? " " + o : "";
            Console.WriteLine($"[api] {ctx.Request.Method} {ctx.Request.Path} -> {ctx.Response.StatusCode}{outcome}");
        });

        app.MapPost("login.php", async (HttpContext ctx) =>
        {
            var body = await ReadBody(ctx.Request);
            string username = Str(body, "username"), password = Str(body, "password");
            lock (_lock)
            {
                var account = FindAccount(username);
                if (account == null || account.Password != password)
                    return Fail(ctx, "Benutzername oder Passwort ist falsch.", "invalid_credentials");
                return Ok(ctx, "Anmeldung erfolgreich.", IssueToken(account), "user " + account.Username);
            }
        });

        app.MapPost("register.php", async (HttpContext ctx) =>
        {
            var body = await ReadBody(ctx.Request);
            string username = Str(body, "username").Trim(), email = Str(body, "email").Trim(), password = Str(body, "password");
            if (username.Length == 0 || email.Length == 0 || password.Length == 0)
                return Fail(ctx, "Bitte Benutzername, E-Mail und Passwort angeben.", "missing_fields");
            lock (_lock)
            {
                if (FindAccount(username) != null)
                    return Fail(ctx, "Der Benutzername ist bereits vergeben.", "username_taken");
                var account = new Account
                {
                    Id = _nextId++,
                    Username = username,
                    Email = email,
                    Uuid = Guid.NewGuid().ToString(),
                    Password = password
                };
                _accounts.Add(account);
                return Ok(ctx, "Registrierung erfolgreich.", IssueToken(account), "user " + username);
            }
        });

        app.MapPost("reset_token.php", (HttpContext ctx) =>
        {
            lock (_lock)
            {
                var token = BearerToken(ctx);
                if (token == null || !_tokens.Remove(token, out var account))
                    return Unauthorized(ctx);
                return Ok(ctx, "Sitzung wurde beendet.", null, "user " + account.Username);
            }
        });

        app.MapPost("change_password.php", async (HttpContext ctx) =>
        {
            var body = await ReadBody(ctx.Request);
            string current = Str(body, "current_password"), next = Str(body, "new_password");
            lock (_lock)
            {
                var account = Caller(ctx);
                if (account == null) return Unauthorized(ctx);
                if (account.Password != current)
                    return Fail(ctx, "Das aktuelle Passwort ist falsch.", "wrong_password");
                if (next.Length == 0)
                    return Fail(ctx, "Das neue Passwort darf nicht leer sein.", "missing_fields");
                account.Password = next;
                return Ok(ctx, "Passwort wurde geändert.", null, "user " + account.Username);
            }
        });

        app.MapPost("delete_account.php", async (HttpContext ctx) =>
        {
            var body = await ReadBody(ctx.Request);
            var password = Str(body, "password");
            lock (_lock)
            {
                var account = Caller(ctx);
                if (account == null) return Unauthorized(ctx);
                if (account.Password != password)
                    return Fail(ctx, "Das Passwort ist falsch.", "wrong_password");
                _accounts.Remove(account);
                foreach (var token in _tokens.Where(t => t.Value == account).Select(t => t.Key).ToList())
                    _tokens.Remove(token);
                return Ok(ctx, "Account wurde gelöscht.", null, "user " + account.Username);
            }
        });

        app.MapPost("versioncheck.php", async (HttpContext ctx) =>
        {
            var body = await ReadBody(ctx.Request);
            var data = new
            {
                launcher_version = launcherVersion,
                modpack_version = modpackVersion,
                required,
                changelog_url = (string?)null,
                download_base_url = BaseUrl + "files/",
                manifest_url = BaseUrl + "manifest.json",
                launcher_feed_url = BaseUrl + "releases"
            };
            return Ok(ctx, "OK", data,
                $"client launcher={Str(body, "launcher_version")} modpack={Str(body, "modpack_version")}; " +
                $"server launcher={launcherVersion} modpack={modpackVersion} required={required}");
        });

        app.MapGet("manifest.json", () => Results.Text(_manifestJson, "application/json"));

        app.MapGet("files/{**path}", (string path) =>
            !path.Split('/').Contains("..") && _files.TryGetValue(path, out var full)
                ? Results.File(full, "application/octet-stream")
                : Results.NotFound());
    }

    private Account? FindAccount(string username)
        => _accounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));

    private object IssueToken(Account account)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = account;
        return new
        {
            token,
            user = new { id = account.Id, username = account.Username, email = account.Email, uuid = account.Uuid }
        };
    }

    private static string? BearerToken(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    private Account? Caller(HttpContext ctx)
        => BearerToken(ctx) is { } token && _tokens.TryGetValue(token, out var account) ? account : null;

    private static async Task<JsonElement> ReadBody(HttpRequest request)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static string Str(JsonElement body, string name)
        => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()!
            : "";

    private static IResult Ok(HttpContext ctx, string message, object? data, string outcome)
    {
        ctx.Items["outcome"] = "success (" + outcome + ")";
        return Results.Json(new { success = true, message, error_code = (string?)null, data }, Json);
    }

    private static IResult Fail(HttpContext ctx, string message, string errorCode)
    {
        ctx.Items["outcome"] = "failed (" + errorCode + ")";
        return Results.Json(new { success = false, message, error_code = errorCode, data = (object?)null }, Json);
    }

    private static IResult Unauthorized(HttpContext ctx)
        => Fail(ctx, "Nicht angemeldet oder Sitzung abgelaufen.", "unauthorized");
}
