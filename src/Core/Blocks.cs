/*
 * Records that describe the readable invoice as a list of sections. Each Block subtype is one
 * section, and its fields hold text the presenter has already formatted. The enums set column
 * alignment and line emphasis.
 */
namespace Pelvonor.ERechnung.Core;

/// <summary>Ausrichtung einer Tabellenspalte.</summary>
public enum Align { Start, Center, End }

/// <summary>Betonung einer Textzeile.</summary>
public enum Emph { Normal, Strong, Muted, Accent }

/// <summary>Ein Abschnitt der lesbaren Darstellung; Bildschirm und PDF zeichnen dieselben Blöcke.</summary>
public abstract record Block;

public sealed record HeaderBlock(string Kind, string Number, string? Badge, List<(string K, string V)> Meta) : Block;

public sealed record PartyCard(string Title, List<(string Text, Emph Style)> Lines, List<(string Key, string Value)> Details);

public sealed record PartiesBlock(List<PartyCard> Main, List<PartyCard> Others) : Block;

public sealed record TableColumn(string Header, double Weight, Align Align = Align.Start);

/// <summary>
/// The presenter builds one cell per column of the owning TableBlock. It fills Sub after
/// construction with Sub.Add, so Sub is a mutable list behind an init-only setter.
/// </summary>
public sealed record TableRow(string[] Cells, bool Bold = false, bool Indent = false)
{
    /// <summary>Unterzeilen unter der Zeile (Beschreibung, Kennungen, Zeitraum …).</summary>
    public List<(string Text, Emph Style)> Sub { get; init; } = new();
}

public sealed record TableBlock(string Title, List<TableColumn> Cols, List<TableRow> Rows, string? Footnote = null) : Block;

public sealed record KeyValueBlock(string Title, List<(string Key, string Value)> Pairs, string? Hint = null) : Block;

public sealed record TextSectionBlock(string Title, List<string> Paragraphs) : Block;

/// <summary>
/// The presenter gives the gross row Strong and the payable row Accent; all other rows are Normal.
/// </summary>
public sealed record TotalsBlock(List<(string Label, string Value, Emph Style)> Rows) : Block;

public sealed record AttachmentsBlock(List<InvoiceAttachment> Items) : Block;

public sealed record ChecksBlock(List<CheckResult> Results) : Block;
