/*
 * Each test copies the built program into its own folder with its own settings and starts it as a
 * separate process. Most tests close its input at once, so the window closes and the printed lines
 * can be checked. Those lines show the window's title, size and flags, the URL with shell markers
 * appended, the fallback after a settings error, the environment overlay files, and the refusal of
 * a second instance.
 */
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welrivio.Desktop.Shell.Tests;

// Jobs 1-3: start, settings with the environment overlay, one instance at a time. The named mutex
// is machine-wide, so nothing in this assembly runs in parallel.
public class ShellStartTests
{
    private const string Settings =
        """{ "Title": "Shell Test", "AppUrl": "http://localhost:5904/app?tenant=7", "Width": 1280, "Height": 720 }""";

    /// <summary>
    /// Read from the dll's metadata, so it matches the version the program appends to the URL.
    /// </summary>
    private static readonly string Version =
        AssemblyName.GetAssemblyName(Path.Combine(AppContext.BaseDirectory, "Welrivio.Desktop.Shell.dll")).Version!.ToString();

    [Fact]
    public void Start_OpensWindowWithSettingsOnMarkedUrl()
    {
        using var shell = new ShellProcess(Settings);

        var output = shell.Run();

        // The program sets minSize 1024x768 itself, since Settings does not hold it.
        Assert.Contains("[window] title=\"Shell Test\" size=1280x720 minSize=1024x768 resizable=True contextMenu=False devTools=False", output);
        // The configured URL already has a query, so the markers join it with '&'; the trailing \n
        // checks that nothing follows them.
        Assert.Contains($"url=http://localhost:5904/app?tenant=7&shell=desktop&shellVersion={Version}\n", output);
        Assert.Contains($"Quatavia Desktop Shell {Version} started", output);
    }

    [Fact]
    public void Start_MalformedSettings_ReportedAndDefaultsUsed()
    {
        using var shell = new ShellProcess("{ \"Title\": ");

        var output = shell.Run();

        Assert.Contains("Error loading appsettings.json", output);
        Assert.Contains("[window] title=\"Quatavia by Elvavio\" size=1400x900", output);
        // The default URL has no query, so here the markers start with '?'.
        Assert.Contains($"url=http://localhost:5904?shell=desktop&shellVersion={Version}\n", output);
    }

    /// <summary>
    /// In the third case DOTNET_ENVIRONMENT wins over ASPNETCORE_ENVIRONMENT. Although
    /// appsettings.production.json exists, the test expects that it is not applied.
    /// </summary>
    [Theory]
    [InlineData("Staging", null, "Staging", true)]
    [InlineData(null, "Staging", "Staging", true)]
    [InlineData("production", "Staging", "production", false)]
    public void Settings_EnvironmentOverlay(string? dotnetEnv, string? aspnetcoreEnv, string environment, bool overlaid)
    {
        using var shell = new ShellProcess(Settings);
        foreach (var name in new[] { "Staging", "production" })
        {
            File.WriteAllText(Path.Combine(shell.Dir, $"appsettings.{name}.json"), """{ "Title": "Overlaid", "Width": 1600 }""");
        }

        var output = shell.Run(dotnetEnv, aspnetcoreEnv);

        Assert.Contains($"Configuration: environment={environment}, AppUrl=http://localhost:5904/app?tenant=7", output);
        // The overlay sets only Title and Width, so Height stays 720 from the base file and AppUrl
        // is unchanged.
        Assert.Contains(overlaid ? "title=\"Overlaid\" size=1600x720" : "title=\"Shell Test\" size=1280x720", output);
    }

    [Fact]
    public async Task OneInstance_SecondStartExitsWhileFirstIsOpen()
    {
        using var shell = new ShellProcess(Settings);
        var first = shell.Start();
        // Waiting for the started line ensures the first instance holds its claim before the
        // second one starts.
        Assert.True(await ShellProcess.ReadUntil(first, " started"), "the first instance did not start");

        var second = shell.Start();
        var secondOutput = ShellProcess.ReadToExit(second);

        Assert.DoesNotContain("started", secondOutput);
        Assert.DoesNotContain("[window]", secondOutput);
        // Closing its input closes the first window, and a clean exit must give code 0.
        first.StandardInput.Close();
        ShellProcess.ReadToExit(first);
        Assert.Equal(0, first.ExitCode);
    }
}
