using System.Diagnostics;

namespace Welrivio.Desktop.Shell.Tests;

/// <summary>
/// The built program in a folder of its own: a copy of its output files, so that a test lays its
/// own settings files beside it, started as a process whose standard input is the page.
/// </summary>
internal sealed class ShellProcess : IDisposable
{
    private readonly List<Process> _started = new();

    public string Dir { get; } = Directory.CreateTempSubdirectory("shell-test-").FullName;

    public ShellProcess(string appSettings)
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
        {
            File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
        }
        // The program only reads the platform-specific assemblies (over 500 MB), so the copy links to them.
        Directory.CreateSymbolicLink(Path.Combine(Dir, "runtimes"), Path.Combine(AppContext.BaseDirectory, "runtimes"));
        File.WriteAllText(Path.Combine(Dir, "appsettings.json"), appSettings);
    }

    public Process Start(string? dotnetEnvironment = null, string? aspnetcoreEnvironment = null)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Dir, "Welrivio.Desktop.Shell.dll")}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        psi.Environment.Remove("DOTNET_ENVIRONMENT");
        psi.Environment.Remove("ASPNETCORE_ENVIRONMENT");
        if (dotnetEnvironment is not null) psi.Environment["DOTNET_ENVIRONMENT"] = dotnetEnvironment;
        if (aspnetcoreEnvironment is not null) psi.Environment["ASPNETCORE_ENVIRONMENT"] = aspnetcoreEnvironment;
        var process = Process.Start(psi)!;
        _started.Add(process);
        return process;
    }

    /// <summary>Starts the program, closes its input at once (the window closes) and returns all it printed.</summary>
    public string Run(string? dotnetEnvironment = null, string? aspnetcoreEnvironment = null)
    {
        var process = Start(dotnetEnvironment, aspnetcoreEnvironment);
        process.StandardInput.Close();
        return ReadToExit(process);
    }

    /// <summary>Reads the program's output until a line holds <paramref name="text"/>; false at its end or after 60 s.</summary>
    public static async Task<bool> ReadUntil(Process process, string text)
    {
        var found = Task.Run(() =>
        {
            string? line;
            while ((line = process.StandardOutput.ReadLine()) is not null)
            {
                if (line.Contains(text)) return true;
            }
            return false;
        });
        return await Task.WhenAny(found, Task.Delay(TimeSpan.FromSeconds(60))) == found && found.Result;
    }

    public static string ReadToExit(Process process)
    {
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(30_000), "the program did not exit");
        return output.Result;
    }

    public void Dispose()
    {
        foreach (var process in _started)
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            process.Dispose();
        }
        Directory.Delete(Dir, recursive: true);
    }
}
