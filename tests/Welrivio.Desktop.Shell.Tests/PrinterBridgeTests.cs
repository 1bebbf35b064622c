/*
 * Each test sends the print bridge one command and reads back its reply, with the window played on
 * the console. Exchange serializes the command as one line of standard input. WaitForClose hands
 * that line to the bridge's message handler and closes at the end of input, and the one JSON line
 * written to standard output is taken as the reply. The tests cover the printer list, a real print
 * to the PDF queue with the spooled file checked, failure replies, shell information and an
 * unknown command.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Photino.NET;
using Welrivio.Desktop.Shell.Printing;

namespace Welrivio.Desktop.Shell.Tests;

// Jobs 5-8: the print bridge joined as Program joins it on Windows, here on libgdiplus and CUPS
// with the cups-pdf queue "PDF". The window stand-in takes the page's messages from standard
// input and writes the replies to standard output, so these redirect the console.
public class PrinterBridgeTests
{
    private static readonly string TwoPagePdf =
        Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "two-pages.pdf")));

    private static JsonElement Exchange(object message)
    {
        var window = new PhotinoWindow(null);
        PrintJobRunner.UseRenderer(PdfiumRenderer.Render);
        PrinterBridge.Attach(window);

        var (stdin, stdout) = (Console.In, Console.Out);
        var output = new StringWriter();
        // JsonSerializer writes unindented JSON by default, so the whole command is one ReadLine
        // and reaches the handlers as a single message; the reader then ends, which runs the
        // closing handlers.
        Console.SetIn(new StringReader(JsonSerializer.Serialize(message)));
        Console.SetOut(output);
        try
        {
            window.WaitForClose();
        }
        finally
        {
            // Restoring the real console in finally keeps a failing exchange from leaving later
            // tests writing into this StringWriter.
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }

        // The output also holds the "[window] ..." line, which starts with '[', so only lines
        // opening with '{' are replies; Assert.Single fails if the bridge answered zero or several
        // times.
        var reply = Assert.Single(output.ToString().Split('\n'), line => line.StartsWith('{'));
        return JsonDocument.Parse(reply).RootElement;
    }

    [Fact]
    public void PrinterList_ListsDefaultPdfQueueWithA4()
    {
        var reply = Exchange(new { id = "l1", cmd = "printer.list" });

        Assert.Equal("l1", reply.GetProperty("id").GetString());
        Assert.True(reply.GetProperty("ok").GetBoolean());
        var pdf = Assert.Single(reply.GetProperty("data").EnumerateArray(), p => p.GetProperty("name").GetString() == "PDF");
        Assert.True(pdf.GetProperty("isDefault").GetBoolean());
        // A 0.5 mm tolerance lets the reported A4 size differ slightly from 210 x 297 through
        // rounding and still match.
        Assert.Contains(pdf.GetProperty("paperSizes").EnumerateArray(), s =>
            s.GetProperty("name").GetString() == "A4"
            && Math.Abs(s.GetProperty("widthMm").GetDouble() - 210) <= 0.5
            && Math.Abs(s.GetProperty("heightMm").GetDouble() - 297) <= 0.5);
    }

    [Fact]
    public void PrinterPrint_SpoolsEveryPage()
    {
        // cups-pdf writes each job it prints as a PDF under $HOME/PDF.
        var spoolDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        // Files already in the folder are remembered, so a PDF from an earlier run is not mistaken
        // for this job's output.
        var earlier = Directory.Exists(spoolDir) ? Directory.GetFiles(spoolDir) : [];

        var reply = Exchange(new { id = "p1", cmd = "printer.print", pdfBase64 = TwoPagePdf, printerName = "PDF", paperSizeName = "A4", copies = 1 });

        Assert.Equal("p1", reply.GetProperty("id").GetString());
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        Assert.Equal(2, reply.GetProperty("data").GetProperty("pageCount").GetInt32());
        string? spooled = null;
        // Polls at most 60 times, 500 ms apart, about 30 s in all. A file is accepted only once it
        // ends in %%EOF, so a PDF still being written is skipped.
        for (var wait = 0; wait < 60 && spooled is null; wait++)
        {
            Thread.Sleep(500);
            spooled = Directory.Exists(spoolDir)
                ? Directory.GetFiles(spoolDir).Except(earlier).Select(File.ReadAllText).FirstOrDefault(pdf => pdf.TrimEnd().EndsWith("%%EOF"))
                : null;
        }
        Assert.NotNull(spooled);
        // The lookahead counts page objects but not the /Pages tree node, so the two-page input
        // must come out as exactly 2 matches.
        Assert.Equal(2, Regex.Matches(spooled, @"/Type\s*/Page(?!s)").Count);
    }

    [Theory]
    [InlineData(false, "PDF", "PDF data is empty.")]
    [InlineData(true, "Nope", "Printer 'Nope' is not valid.")]
    public void PrinterPrint_FailureComesBackAsError(bool withPdf, string printerName, string error)
    {
        // Case one sends an empty pdfBase64 to the existing queue; case two sends the real PDF to
        // the unknown printer "Nope". Neither gives a paper size or copies.
        var reply = Exchange(new { id = "p2", cmd = "printer.print", pdfBase64 = withPdf ? TwoPagePdf : "", printerName });

        Assert.Equal("p2", reply.GetProperty("id").GetString());
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(error, reply.GetProperty("error").GetString());
    }

    [Fact]
    public void ShellInfo_ReportsMachineUserOsAndAppVersion()
    {
        var reply = Exchange(new { id = "s1", cmd = "shell.info" });

        Assert.True(reply.GetProperty("ok").GetBoolean());
        var data = reply.GetProperty("data");
        Assert.Equal(Environment.MachineName, data.GetProperty("machineName").GetString());
        Assert.Equal(Environment.UserName, data.GetProperty("userName").GetString());
        Assert.Equal(Environment.OSVersion.VersionString, data.GetProperty("osVersion").GetString());
        Assert.Equal(typeof(PrinterBridge).Assembly.GetName().Version!.ToString(), data.GetProperty("appVersion").GetString());
    }

    [Fact]
    public void UnknownCommand_RepliesErrorWithSameId()
    {
        var reply = Exchange(new { id = "u1", cmd = "printer.scan" });

        Assert.Equal("u1", reply.GetProperty("id").GetString());
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("Unknown command: printer.scan", reply.GetProperty("error").GetString());
    }
}
