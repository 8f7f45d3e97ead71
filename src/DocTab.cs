using System.Collections.Generic;
using System.IO;
using Avalonia.Controls;

namespace Pelvonor.ERechnung.Viewer;

/// <summary>
/// Ein offenes Dokument im Tab-Strip: die geladene Rechnung, ihr Rendering
/// (Darstellung + XML-Ansicht) und der zuletzt gezeigte Modus.
/// </summary>
public sealed class DocTab
{
    /// <summary>
    /// Must be set at creation, since Title reads it on every access.
    /// </summary>
    public required LoadedInvoice Loaded { get; init; }
    public required List<Block> Blocks { get; init; }
    public required List<CheckResult> Checks { get; init; }

    /// <summary>Gerenderte Rechnungs-Ansicht.</summary>
    public Control? InvoiceControl { get; set; }
    /// <summary>Gerenderte XML-Ansicht.</summary>
    public Control? XmlControl { get; set; }
    /// <summary>Zuletzt gezeigter Modus: true = XML, false = Rechnung.</summary>
    public bool XmlMode { get; set; }

    /// <summary>Anzeigename: Invoice-Nummer, sonst Dateiname.</summary>
    public string Title
    {
        get
        {
            var number = Loaded.Invoice.Number;
            // An empty invoice number counts as missing; the title then drops directory and
            // extension of the source name, so "in/rechnung.xml" shows as "rechnung".
            return string.IsNullOrEmpty(number)
                ? Path.GetFileNameWithoutExtension(Loaded.SourceName)
                : number;
        }
    }
}
