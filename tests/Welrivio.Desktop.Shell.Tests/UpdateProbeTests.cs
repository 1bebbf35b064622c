using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Welrivio.Desktop.Shell.Tests;

// Job 4: the update probe runs only in an app that Velopack installed, so this packs the published
// program as 1.0.0 and 1.0.1 into a feed folder with the vpk tool (in .tools, see README), starts
// the 1.0.0 AppImage and expects it to stage 1.0.1.
public class UpdateProbeTests
{
    private const string AppId = "Welrivio.Desktop.Shell";
    private const string VelopackState = "/var/tmp/velopack/" + AppId;

    [Fact]
    public async Task InstalledRelease_StagesNewerReleaseFromUpdateUrl()
    {
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "src", AppId + ".csproj"))) repo = Path.GetDirectoryName(repo)!;
        var vpk = Path.Combine(repo, ".tools", "vpk");
        Assert.True(File.Exists(vpk), $"vpk 1.2.161 is not installed in {Path.GetDirectoryName(vpk)}");

        var work = Directory.CreateTempSubdirectory("update-test-").FullName;
        var (published, feed, installed) = (Path.Combine(work, "pub"), Path.Combine(work, "feed"), Path.Combine(work, "1.0.0.AppImage"));
        // A release staged earlier would be applied at the next start.
        if (Directory.Exists(VelopackState)) Directory.Delete(VelopackState, recursive: true);
        try
        {
            Run("dotnet", "publish", Path.Combine(repo, "src"), "-c", "Release", "-r", "linux-x64",
                "--self-contained", "false", "-p:PhotinoStandIn=true", "-o", published);
            var settingsPath = Path.Combine(published, "appsettings.json");
            var settings = JsonNode.Parse(File.ReadAllText(settingsPath))!;
            settings["UpdateUrl"] = feed;
            File.WriteAllText(settingsPath, settings.ToJsonString());
            foreach (var version in new[] { "1.0.0", "1.0.1" })
            {
                Run(vpk, "pack", "-u", AppId, "-e", AppId, "-r", "linux-x64", "-v", version,
                    "-p", published, "-o", feed, "--skip-updates");
                // The next pack overwrites the AppImage.
                if (version == "1.0.0") File.Move(Path.Combine(feed, AppId + ".AppImage"), installed);
            }

            var app = new ProcessStartInfo(installed) { RedirectStandardInput = true, RedirectStandardOutput = true };
            // No FUSE here: the AppImage extracts itself, into this test's folder.
            app.Environment["APPIMAGE_EXTRACT_AND_RUN"] = "1";
            app.Environment["TMPDIR"] = work;
            using var process = Process.Start(app)!;
            try
            {
                // The probe runs in the background, so the window stays open until it reports.
                Assert.True(await ShellProcess.ReadUntil(process, "Update 1.0.1 staged; applies on next launch."));
            }
            finally
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(30_000)) process.Kill(entireProcessTree: true);
            }
            Assert.True(File.Exists(Path.Combine(VelopackState, "packages", $"{AppId}-1.0.1-linux-full.nupkg")));
        }
        finally
        {
            if (Directory.Exists(VelopackState)) Directory.Delete(VelopackState, recursive: true);
            Directory.Delete(work, recursive: true);
        }
    }

    private static void Run(string file, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{file} {string.Join(' ', arguments)} failed:\n{output}{error.Result}");
    }
}
