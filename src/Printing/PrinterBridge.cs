/*
 * Listens for JSON messages from the web page, routes each one by its "cmd" field to printer
 * listing, PDF printing or host info, and replies to the sending window with the same "id".
 * Replies use an envelope that carries either data or an error. Any exception raised while parsing
 * or handling a message is only logged, so the page gets no reply for that id.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Photino.NET;

namespace Welrivio.Desktop.Shell.Printing;

/// <summary>
/// JS↔.NET bridge on the Photino main window — handles printer.list, printer.print
/// and shell.info.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PrinterBridge
{
    /// <summary>
    /// CamelCase naming covers both the envelope and nested data such as the printer records, so
    /// PascalCase properties reach JavaScript as pageCount, isDefault-style names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static void Attach(PhotinoWindow window)
    {
        window.RegisterWebMessageReceivedHandler((sender, raw) =>
        {
            // Blank messages are dropped without any reply.
            if (string.IsNullOrWhiteSpace(raw)) return;
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                // Non-object JSON such as an array is ignored because there is no id to echo back.
                if (root.ValueKind != JsonValueKind.Object) return;

                // A missing or null id becomes "" and is still echoed; a numeric id makes
                // GetString throw, which lands in the catch and sends nothing.
                var id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                var cmd = root.TryGetProperty("cmd", out var cmdEl) ? cmdEl.GetString() ?? "" : "";

                switch (cmd)
                {
                    case "printer.list":
                    {
                        var printers = PrinterCatalog.Enumerate();
                        Respond((PhotinoWindow)sender!, id, ok: true, printers);
                        break;
                    }
                    case "printer.print":
                    {
                        var req = ParsePrintRequest(root);
                        // On failure only result.Error is returned, under ok:false.
                        var result = PrintJobRunner.Run(req);
                        if (result.Success)
                        {
                            Respond((PhotinoWindow)sender!, id, ok: true, new
                            {
                                pageCount = result.PageCount,
                                warning = result.Warning
                            });
                        }
                        else
                        {
                            Respond((PhotinoWindow)sender!, id, ok: false, error: result.Error);
                        }
                        break;
                    }
                    case "shell.info":
                    {
                        Respond((PhotinoWindow)sender!, id, ok: true, new
                        {
                            machineName = Environment.MachineName,
                            userName = Environment.UserName,
                            osVersion = Environment.OSVersion.VersionString,
                            appVersion = typeof(PrinterBridge).Assembly.GetName().Version?.ToString()
                        });
                        break;
                    }
                    default:
                    {
                        // A missing cmd also gets a reply here, for example "Unknown command: "
                        // with an empty name.
                        Respond((PhotinoWindow)sender!, id, ok: false, error: $"Unknown command: {cmd}");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON, bad base64 and wrongly typed fields all end here, and the
                // caller's request stays unanswered.
                Console.Error.WriteLine($"PrinterBridge: {ex.Message}");
            }
        });
    }

    private static PrintJobRequest ParsePrintRequest(JsonElement root)
    {
        // pdfBase64 and printerName are required, because GetProperty throws when either is
        // absent.
        var b64 = root.GetProperty("pdfBase64").GetString() ?? "";
        var bytes = Convert.FromBase64String(b64);
        // Optional fields fall back to defaults: landscape becomes false and copies becomes 1,
        // while a non-numeric copies value throws.
        return new PrintJobRequest(
            bytes,
            root.GetProperty("printerName").GetString() ?? "",
            root.TryGetProperty("trayName", out var tray) ? tray.GetString() : null,
            root.TryGetProperty("paperSizeName", out var paper) ? paper.GetString() : null,
            root.TryGetProperty("landscape", out var land) && land.GetBoolean(),
            root.TryGetProperty("copies", out var copies) ? copies.GetInt32() : 1);
    }

    private static void Respond(
        PhotinoWindow window, string id, bool ok, object? data = null, string? error = null)
    {
        // Exactly one of data or error is written, for example
        // {"id":"7","ok":false,"error":"..."}.
        var envelope = ok
            ? JsonSerializer.Serialize(new { id, ok = true, data }, JsonOpts)
            : JsonSerializer.Serialize(new { id, ok = false, error }, JsonOpts);
        window.SendWebMessage(envelope);
    }
}
