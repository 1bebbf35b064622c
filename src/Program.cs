using System.Text.Json;
using Photino.NET;
using Welrivio.Desktop.Shell.Printing;
using Velopack;

namespace Welrivio.Desktop.Shell;

/// <summary>
/// Hosts the single-instance desktop window; printing and icon setup run only on Windows,
/// everything else is cross-platform.
/// </summary>
internal class Program
{
    /// <summary>
    /// Entry point for the Quatavia desktop Photino WebView2 shell; initializes Velopack, loads runtime configuration, and opens the main desktop window.
    /// </summary>
    /// <param name="args">Command-line arguments.</param>
    [STAThread]
    static void Main(string[] args)
    {
        // Velopack must inspect the process before any heavy work, so its install
        // and update hooks complete without spinning up the window.
        VelopackApp.Build().Run();

        // Configuration is loaded before the update probe because the probe needs UpdateUrl from
        // the merged settings.
        var config = LoadConfiguration();

        // Fire-and-forget update probe — exception-tolerant; drift is
        // informational, never blocks the renderer load.
        _ = Task.Run(() => CheckForUpdatesAsync(config.UpdateUrl));

        // Single-instance guard
        // The named mutex is owned by this process only when createdNew is true; a second launch
        // sees false and exits without opening a window.
        using var mutex = new Mutex(true, "QuataviaDesktopShell", out var createdNew);

        if (!createdNew)
        {
            // A second instance returns before the try block, so it never releases a mutex it does
            // not own.
            return;
        }

        try
        {
            // Stamp the URL with a shell=desktop query so the renderer can hide PWA-only
            // chrome (install prompt, browser chrome) without guessing from the UA.
            var shellVersion = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0";
            // An empty or whitespace AppUrl passes through unchanged and gets no marker.
            var targetUrl = AppendShellMarker(config.AppUrl, shellVersion);

            var win = new PhotinoWindow(null)
                .SetTitle(config.Title)
                .SetUseOsDefaultSize(false)
                .SetSize(config.Width, config.Height)
                .SetMinSize(1024, 768)
                .Center()
                .SetResizable(true)

                // Renderer right-click menu (Reload, Inspect etc.) and WebView2 dev
                // tools follow the same flag so F12 behavior matches the context menu.
                .SetContextMenuEnabled(config.EnableDevTools)
                .SetDevToolsEnabled(config.EnableDevTools)

                // Getting camera/microphone permissions in WebView2 without this is a pain.
                .SetGrantBrowserPermissions(true)
                .RegisterWindowCreatedHandler((sender, e) =>
                {
                    Console.WriteLine($"Quatavia Desktop Shell {shellVersion} started — loading {targetUrl}");
                })

                // Return false to allow the window to close
                .RegisterWindowClosingHandler((sender, by) =>
                {
                    // Returning true here would cancel every close attempt and leave the window
                    // open.
                    return false;
                });

            // Windows-only chrome (taskbar icon, native print path).
            if (OperatingSystem.IsWindows())
            {
                // A missing icon file is tolerated; the window keeps the default icon.
                var iconPath = Path.Combine(AppContext.BaseDirectory, "quatavia.ico");
                if (File.Exists(iconPath))
                {
                    win.SetIconFile(iconPath);
                }

                // Bridge the renderer's print requests to the OS print queue.
                PrintJobRunner.UseRenderer(PdfiumRenderer.Render);
                // The renderer must be registered before the bridge is attached, since a print
                // message can arrive as soon as the page loads.
                PrinterBridge.Attach(win);
            }

            win
                .Load(targetUrl)
                .WaitForClose();
        }
        finally
        {
            // Runs only after WaitForClose returns, so the name stays held for the whole life of
            // the window.
            mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Runs on a pool thread; every failure is caught and logged, so nothing reaches Main or the
    /// window.
    /// </summary>
    private static async Task CheckForUpdatesAsync(string? updateUrl)
    {
        // Null or blank UpdateUrl disables updating entirely, which is the default when no config
        // sets it.
        if (string.IsNullOrWhiteSpace(updateUrl))
        {
            return;
        }

        try
        {
            var mgr = new UpdateManager(updateUrl);

            // Don't try to update from a non-installed instance, e.g. when running
            // locally from Visual Studio / dotnet run.
            if (!mgr.IsInstalled)
            {
                return;
            }

            var updates = await mgr.CheckForUpdatesAsync();
            // Null means no newer release, so nothing is downloaded.
            if (updates == null)
            {
                return;
            }

            // Download only; nothing is applied here, so the running session is never restarted.
            await mgr.DownloadUpdatesAsync(updates);

            // Just queue it up for next launch — don't force an immediately apply/restart while the user is using the app.
            Console.WriteLine($"Update {updates.TargetFullRelease.Version} staged; applies on next launch.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Update check failed: {ex.Message}");
        }
    }

    private static string AppendShellMarker(string url, string version)
    {
        if (string.IsNullOrWhiteSpace(url)) return url;
        var separator = url.Contains('?') ? '&' : '?';
        return $"{url}{separator}shell=desktop&shellVersion={Uri.EscapeDataString(version)}";
    }

    private static AppConfiguration LoadConfiguration()
    {
        var baseDir = AppContext.BaseDirectory;

        // 1. Read base appsettings.json (always shipped into the bundle)
        var config = ReadConfigFile(Path.Combine(baseDir, "appsettings.json")) ?? new AppConfiguration();

        // 2. Overlay environment-specific settings (appsettings.Development.json, etc.).
        //    Skipped for Production since the base file already holds production values —
        //    that way installs don't need to ship the Development config.
        var environment = ResolveEnvironment();
        // The comparison ignores case, so "production" also skips the overlay.
        if (!string.Equals(environment, "Production", StringComparison.OrdinalIgnoreCase))
        {
            var envConfigFile = Path.Combine(baseDir, $"appsettings.{environment}.json");
            OverlayConfigFile(config, envConfigFile);
        }

        Console.WriteLine($"Configuration: environment={environment}, AppUrl={config.AppUrl}");
        return config;
    }

    private static string ResolveEnvironment()
    {
        var env = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
            ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        // DOTNET_ENVIRONMENT wins over ASPNETCORE_ENVIRONMENT; a blank value counts as unset and
        // falls back to Production.
        return string.IsNullOrWhiteSpace(env) ? "Production" : env;
    }

    private static AppConfiguration? ReadConfigFile(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(path);
            // Properties missing from the file keep the defaults from AppConfiguration's
            // initializers; a JSON null literal yields null, which the caller replaces with
            // defaults.
            return JsonSerializer.Deserialize<AppConfiguration>(json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading {Path.GetFileName(path)}: {ex.Message}");
            // A malformed base file is logged and treated like a missing one, so the app still
            // starts on built-in defaults.
            return null;
        }
    }

    // Overlays non-null fields from an env-specific JSON onto the base config so
    // appsettings.Development.json can set just the tags it wants to override.
    private static void OverlayConfigFile(AppConfiguration config, string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Property lookup is case-sensitive and uses the C# names, e.g. "AppUrl", not
            // "appUrl".
            if (root.TryGetProperty(nameof(AppConfiguration.Title), out var title)
                && title.ValueKind == JsonValueKind.String)
            {
                config.Title = title.GetString() ?? config.Title;
            }

            if (root.TryGetProperty(nameof(AppConfiguration.AppUrl), out var appUrl)
                && appUrl.ValueKind == JsonValueKind.String)
            {
                config.AppUrl = appUrl.GetString() ?? config.AppUrl;
            }

            // A value that is not a whole number fitting in Int32 is ignored and the current width
            // is kept.
            if (root.TryGetProperty(nameof(AppConfiguration.Width), out var width)
                && width.TryGetInt32(out var w))
            {
                config.Width = w;
            }

            if (root.TryGetProperty(nameof(AppConfiguration.Height), out var height)
                && height.TryGetInt32(out var h))
            {
                config.Height = h;
            }

            if (root.TryGetProperty(nameof(AppConfiguration.EnableDevTools), out var dev)
                && dev.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                config.EnableDevTools = dev.GetBoolean();
            }

            if (root.TryGetProperty(nameof(AppConfiguration.UpdateUrl), out var updateUrl)
                && updateUrl.ValueKind == JsonValueKind.String)
            {
                // Only a string overrides; a JSON null leaves the base UpdateUrl in place rather
                // than clearing it.
                config.UpdateUrl = updateUrl.GetString();
            }
        }
        catch (Exception ex)
        {
            // A parse failure part-way leaves the properties already applied in place, so the
            // config can end up partly overlaid.
            Console.WriteLine($"Error overlaying {Path.GetFileName(path)}: {ex.Message}");
        }
    }
}

/// <summary>
/// Defaults used when appsettings.json is missing, unreadable or omits a property.
/// </summary>
public class AppConfiguration
{
    public string Title { get; set; } = "Quatavia by Elvavio";
    public string AppUrl { get; set; } = "http://localhost:5904";
    public int Width { get; set; } = 1400;
    public int Height { get; set; } = 900;
    public bool EnableDevTools { get; set; }
    public string? UpdateUrl { get; set; }
}
