/*
 * Reads one invoice file into a LoadedInvoice: the bytes are read once, a file that begins with
 * the PDF signature has its embedded XML taken out with PdfPig, and the XML bytes are then decoded
 * to text and parsed. Parse chooses UblReader or CiiReader by the full name of the root element.
 * FormatText runs after Parse because it needs the customization ID and syntax that the reader
 * fills in. Errors the user can cause reach the caller as InvoiceFormatException with a German
 * message. XmlPath holds the shared prefix table and null-tolerant lookups that the readers use
 * for paths such as cac:Party/cbc:Name.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using UglyToad.PdfPig;

namespace Pelvonor.ERechnung.Core;

/// <summary>Liest eine E-Rechnung: XRechnung UBL/CII als XML oder ZUGFeRD/Factur-X als PDF.</summary>
public static class InvoiceReader
{
    /// <summary>
    /// Shared message for both rejections in Parse: text that does not start with '&lt;', and
    /// well-formed XML whose root matches neither syntax.
    /// </summary>
    const string NotInvoice = "Die Datei ist keine E-Rechnung (weder XRechnung UBL/CII noch ZUGFeRD/Factur-X).";

    /// <summary>Bevorzugte Namen der eingebetteten XML im PDF (ohne Beachtung der Groß-/Kleinschreibung).</summary>
    static readonly string[] PreferredNames = { "factur-x.xml", "zugferd-invoice.xml", "xrechnung.xml" };

    /// <summary>
    /// Parse compares full XNames against these, so a root with the right local name in another
    /// namespace is rejected.
    /// </summary>
    static readonly XNamespace UblInvoice = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    static readonly XNamespace UblCreditNote = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
    static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";

    public static LoadedInvoice LoadFile(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Detection uses only the leading %PDF bytes and ignores the file extension.
        var fromPdf = bytes.AsSpan().StartsWith("%PDF"u8);
        // XmlBytes keeps exactly these bytes: the embedded attachment for a PDF, and the file
        // itself otherwise.
        var xml = fromPdf ? ExtractXml(bytes) : bytes;
        // The text is decoded separately for display, but parsing works on the bytes again, so the
        // encoding named in the XML declaration applies there.
        var text = Decode(xml);
        var inv = Parse(xml, text);
        // Set after Parse because the label depends on CustomizationId and Syntax, which the
        // reader fills in.
        inv.Format = FormatText(inv, fromPdf);
        return new LoadedInvoice
        {
            Invoice = inv,
            SourceName = Path.GetFileName(path),
            SourcePath = Path.GetFullPath(path),
            XmlBytes = xml,
            XmlText = text,
            FromPdf = fromPdf,
        };
    }

    static byte[] ExtractXml(byte[] pdf)
    {
        try
        {
            using var doc = PdfDocument.Open(pdf);
            // An empty list replaces a false result, so a PDF without attachments reaches the "no
            // embedded XML" error instead of a null list.
            if (!doc.Advanced.TryGetEmbeddedFiles(out var files)) files = [];
            var xmls = files.Where(f => f.FileSpecification.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList();
            // Choice order: the first name in PreferredNames order that matches exactly, ignoring
            // case, and otherwise the first .xml attachment in document order. For example, if
            // both xrechnung.xml and factur-x.xml are attached, factur-x.xml wins.
            var file = PreferredNames
                .Select(n => xmls.FirstOrDefault(f => string.Equals(f.FileSpecification, n, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(f => f != null) ?? xmls.FirstOrDefault();
            if (file == null)
                throw new InvoiceFormatException("Das PDF enthält keine eingebettete Rechnungs-XML (kein ZUGFeRD / Factur-X).");
            return file.Bytes.ToArray();
        }
        catch (Exception e) when (e is not InvoiceFormatException)
        {
            // Any PdfPig failure becomes a user message with the library text appended; the filter
            // keeps the "no XML" exception from being wrapped a second time.
            throw new InvoiceFormatException("Das PDF kann nicht gelesen werden: " + e.Message, e);
        }
    }

    /// <summary>Text der XML: BOM beachten, sonst UTF-8.</summary>
    static string Decode(byte[] xml)
    {
        // A BOM selects its own encoding and is stripped; without one the bytes are read as UTF-8.
        using var r = new StreamReader(new MemoryStream(xml), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return r.ReadToEnd();
    }

    static Invoice Parse(byte[] xml, string text)
    {
        // A cheap check on the decoded text, so input that is not XML gets the "not an e-invoice"
        // message rather than an XML parse error; TrimStart allows leading whitespace.
        if (!text.TrimStart().StartsWith('<')) throw new InvoiceFormatException(NotInvoice);
        XDocument doc;
        try
        {
            using var ms = new MemoryStream(xml);
            // Loading from the bytes lets the XML reader use the declared encoding instead of the
            // UTF-8 guess in Decode.
            doc = XDocument.Load(ms);
        }
        catch (XmlException e)
        {
            throw new InvoiceFormatException("Die XML-Datei ist fehlerhaft: " + e.Message, e);
        }
        var root = doc.Root!;
        if (root.Name == UblInvoice + "Invoice" || root.Name == UblCreditNote + "CreditNote") return UblReader.Read(root);
        if (root.Name == Rsm + "CrossIndustryInvoice") return CiiReader.Read(root);
        throw new InvoiceFormatException(NotInvoice);
    }

    /// <summary>Kurzer Formattext für den Kopf, z. B. "XRechnung 3.0 · UBL".</summary>
    static string FormatText(Invoice inv, bool fromPdf)
    {
        // A missing ID becomes empty, so every Has test fails and only the PDF flag can still
        // choose a name.
        var id = inv.CustomizationId ?? "";
        bool Has(string s) => id.Contains(s, StringComparison.OrdinalIgnoreCase);
        // Captures a dotted version after "xrechnung_"; for example, "xrechnung_3.0" gives group 1
        // "3.0".
        var version = Regex.Match(id, @"xrechnung_(\d+(\.\d+)*)", RegexOptions.IgnoreCase);
        // Precedence: an XRechnung ID beats the PDF flag, so XRechnung XML inside a PDF still
        // shows as XRechnung. Next come the PDF flag or a factur-x or zugferd ID, then an en16931
        // ID. Anything else shows only the syntax.
        string? name = Has("xrechnung") ? (version.Success ? "XRechnung " + version.Groups[1].Value : "XRechnung")
            : fromPdf || Has("factur-x") || Has("zugferd") ? "Factur-X / ZUGFeRD"
            : Has("en16931") ? "EN 16931"
            : null;
        // Gives "name · syntax" or the syntax alone, for example "EN 16931 · UBL" or "UBL".
        return name == null ? inv.Syntax! : name + " · " + inv.Syntax;
    }
}

/// <summary>Kleine Helfer für Pfade wie "cac:Party/cbc:Name" in UBL und CII.</summary>
internal static class XmlPath
{
    /// <summary>
    /// Fixed prefix table for path steps; any prefix not listed here makes Name throw
    /// KeyNotFoundException, so every path string must use one of these six prefixes.
    /// </summary>
    static readonly Dictionary<string, XNamespace> Ns = new()
    {
        ["cac"] = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
        ["cbc"] = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
        ["rsm"] = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100",
        ["ram"] = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100",
        ["udt"] = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100",
        ["qdt"] = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100",
    };

    static XName Name(string step)
    {
        // Each step needs a colon: the part before it is looked up in Ns and the rest becomes the
        // local name. For example, "cbc:ID" becomes ID in the CommonBasicComponents-2 namespace.
        var i = step.IndexOf(':');
        return Ns[step[..i]] + step[(i + 1)..];
    }

    /// <summary>Alle Elemente auf dem Pfad (jeder Schritt über alle Treffer des vorigen).</summary>
    public static IEnumerable<XElement> All(XElement? e, string path)
    {
        // A null start element gives an empty sequence, so every helper below returns null instead
        // of throwing when a parent element is absent.
        IEnumerable<XElement> cur = e == null ? [] : [e];
        foreach (var step in path.Split('/'))
        {
            var n = Name(step);
            // Each step follows only direct children, never deeper descendants; "cac:A/cbc:B"
            // collects B under every A child, in document order.
            cur = cur.SelectMany(x => x.Elements(n));
        }
        return cur;
    }

    /// <summary>
    /// Only the first match in document order counts; later duplicates are ignored.
    /// </summary>
    public static XElement? El(XElement? e, string path) => All(e, path).FirstOrDefault();

    /// <summary>Getrimmter Text oder null, wenn leer oder nicht vorhanden.</summary>
    public static string? Str(XElement? e, string path) => Text(El(e, path));

    /// <summary>
    /// Value joins all descendant text, and whitespace-only content counts as absent.
    /// </summary>
    public static string? Text(XElement? e) => string.IsNullOrWhiteSpace(e?.Value) ? null : e.Value.Trim();

    public static string? Attr(XElement? e, string path, string attr)
    {
        // The attribute is looked up without a namespace on the first matching element, and a
        // blank value becomes null.
        var v = El(e, path)?.Attribute(attr)?.Value.Trim();
        return string.IsNullOrEmpty(v) ? null : v;
    }

    /// <summary>
    /// Uses invariant culture with NumberStyles.Float, so "1234.50" and "1.2E3" parse, while a
    /// comma decimal or a thousands separator gives null.
    /// </summary>
    public static decimal? Dec(XElement? e, string path)
        => decimal.TryParse(Str(e, path), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>Datum als yyyy-MM-dd (UBL) oder yyyyMMdd (CII, Format 102).</summary>
    public static DateTime? Date(XElement? e, string path)
        => DateTime.TryParseExact(Str(e, path), ["yyyy-MM-dd", "yyyyMMdd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;

    /// <summary>Alle nicht leeren Texte auf dem Pfad, durch Zeilenumbrüche verbunden; null, wenn keiner.</summary>
    public static string? Join(XElement? e, string path)
    {
        // Blank texts are dropped before joining. For example, notes "a", " " and "b" give "a\nb".
        var parts = All(e, path).Select(Text).OfType<string>().ToList();
        return parts.Count == 0 ? null : string.Join("\n", parts);
    }

    /// <summary>Betrag in der Rechnungswährung, sonst der erste (Steuerbetrag kann zweimal vorkommen).</summary>
    public static decimal? Amount(XElement? e, string path, string? currency)
    {
        // The list is materialised because it is searched twice: first for a match and then as a
        // fallback.
        var all = All(e, path).ToList();
        // An element whose currencyID equals the currency is preferred, otherwise the first
        // element is used. With a null currency, the first element without a currencyID attribute
        // matches.
        var hit = all.FirstOrDefault(x => x.Attribute("currencyID")?.Value == currency) ?? all.FirstOrDefault();
        return decimal.TryParse(Text(hit), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// Blank content gives null; any other text goes to Convert.FromBase64String, which throws
    /// FormatException if the text is not valid Base64.
    /// </summary>
    public static byte[]? Base64(XElement? e) => Text(e) is { } s ? Convert.FromBase64String(s) : null;
}
