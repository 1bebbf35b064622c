/*
 * Immutable records describe a printer by name and default flag, with its trays and its paper
 * sizes in millimetres.
 */
using System.Collections.Generic;

namespace Welrivio.Desktop.Shell.Printing;

internal sealed record PrinterInfo(string Name, bool IsDefault, IReadOnlyList<TrayInfo> Trays, IReadOnlyList<PaperSizeInfo> PaperSizes);
internal sealed record TrayInfo(string Name, int RawKind);
internal sealed record PaperSizeInfo(string Name, string Kind, double WidthMm, double HeightMm);
