namespace Pelvonor.ERechnung.Core;

/// <summary>Eine geladene Rechnung mit ihrer Quelle und der XML genau so, wie sie gelesen wurde.</summary>
public sealed class LoadedInvoice
{
    public required Invoice Invoice { get; init; }
    /// <summary>Dateiname der Quelle.</summary>
    public required string SourceName { get; init; }
    /// <summary>Vollständiger Pfad der Quelle.</summary>
    public string? SourcePath { get; init; }
    /// <summary>Die XML byte-genau, wie gelesen bzw. im PDF eingebettet.</summary>
    public required byte[] XmlBytes { get; init; }
    public required string XmlText { get; init; }
    public bool FromPdf { get; init; }
    /// <summary>XML: der eigene Dateiname; PDF: der Name des PDFs mit .xml.</summary>
    public string SuggestedXmlFileName
        => FromPdf ? Path.GetFileNameWithoutExtension(SourceName) + ".xml" : SourceName;
}

/// <summary>Die Datei ist keine lesbare E-Rechnung; die Meldung ist für den Anwender (deutsch).</summary>
public sealed class InvoiceFormatException : Exception
{
    public InvoiceFormatException(string message, Exception? inner = null) : base(message, inner) { }
}
