/*
 * Checks that InvoiceReader.LoadFile turns the sample files into an Invoice model and reports bad
 * input. It covers a UBL invoice, a UBL credit note, a CII invoice and a PDF that carries embedded
 * XML. Each test compares parsed values against fixture values that agree with each other
 * arithmetically. The last test writes small bad files to a temporary folder and checks that each
 * one raises InvoiceFormatException with a German message.
 */
using System.Text;

namespace Pelvonor.ERechnung.Viewer.Tests;

public class ReaderTests
{
    [Fact]
    public void Ubl_invoice_is_read_with_lines_totals_payment_and_attachment()
    {
        var li = InvoiceReader.LoadFile(TestApp.Sample("ubl-invoice.xml"));
        var inv = li.Invoice;
        Assert.Equal(("RE-2026-0042", "380", false), (inv.Number, inv.TypeCode, inv.IsCreditNote));
        Assert.Equal("XRechnung 3.0 · UBL", inv.Format);
        Assert.Equal(("Bürotechnik Sommer GmbH", "Bürotechnik Sommer", "DE123456789"), (inv.Seller.Name, inv.Seller.TradingName, inv.Seller.VatId));
        Assert.Equal(("Stadt Musterstadt", "04011000-12345-67"), (inv.Buyer.Name, inv.BuyerReference));
        Assert.Equal(new DateTime(2026, 4, 14), inv.DueDate);
        var l = inv.Lines[1];
        // The second line's figures agree: 2.5 × 80.00 = 200.00, less the 10 % line allowance of
        // 20.00, gives 180.00.
        Assert.Equal(("Wartung Druckerpark", 2.5m, "HUR", 80.00m, 180.00m), (l.Name, l.Quantity, l.UnitCode, l.NetPrice, l.NetAmount));
        Assert.Equal((false, 20.00m, 10m), (l.AllowancesCharges[0].IsCharge, l.AllowancesCharges[0].Amount, l.AllowancesCharges[0].Percent));
        Assert.Equal(new DateTime(2026, 3, 10), l.PeriodStart);
        Assert.Equal(10.00m, Assert.Single(inv.AllowancesCharges).Amount);
        // The VAT base is the line total less the document allowance: 254.70 − 10.00 = 244.70. At
        // 19 % that gives 46.493, which rounds to 46.49.
        Assert.Equal((244.70m, 46.49m), (inv.VatBreakdown[0].TaxableAmount, inv.VatBreakdown[0].TaxAmount));
        // Payable is the taxable amount plus VAT: 244.70 + 46.49 = 291.19.
        Assert.Equal((254.70m, 46.49m, 291.19m), (inv.Totals.LineTotal, inv.Totals.VatTotal, inv.Totals.Payable));
        Assert.Equal(("58", "DE02120300000000202051", "BYLADEM1001"), (inv.Payment.MeansCode, inv.Payment.Iban, inv.Payment.Bic));
        var a = Assert.Single(inv.Attachments);
        Assert.Equal(("stundennachweis.csv", "text/csv"), (a.FileName, a.MimeType));
        // The attachment content is compared after UTF-8 decoding, so Data must already hold the
        // decoded file bytes.
        Assert.Equal("Datum;Techniker;Stunden\n2026-03-10;M. Weber;2,5\n", Encoding.UTF8.GetString(a.Data!));
        Assert.False(li.FromPdf);
        Assert.Equal("ubl-invoice.xml", li.SuggestedXmlFileName);
        // For a plain XML input, XmlBytes equals the file on disk byte for byte.
        Assert.Equal(File.ReadAllBytes(TestApp.Sample("ubl-invoice.xml")), li.XmlBytes);
    }

    [Fact]
    public void Ubl_credit_note_reads_credited_lines_and_due_date_from_payment_means()
    {
        var inv = InvoiceReader.LoadFile(TestApp.Sample("ubl-creditnote.xml")).Invoice;
        Assert.Equal(("GS-2026-0007", "381", true), (inv.Number, inv.TypeCode, inv.IsCreditNote));
        Assert.Equal(new DateTime(2026, 4, 5), inv.DueDate);
        Assert.Equal(("RE-2026-0042", new DateTime(2026, 3, 15)), (inv.PrecedingInvoice, inv.PrecedingInvoiceDate));
        var l = Assert.Single(inv.Lines);
        Assert.Equal(("Tonerkartusche TK-200", 1m, 24.90m), (l.Name, l.Quantity, l.NetAmount));
        // 24.90 plus 19 % gives 29.631, which rounds to 29.63.
        Assert.Equal(29.63m, inv.Totals.Payable);
    }

    [Fact]
    public void Cii_invoice_is_read()
    {
        var inv = InvoiceReader.LoadFile(TestApp.Sample("cii-invoice.xml")).Invoice;
        Assert.Equal(("R-CII-1001", "CII", "XRechnung 3.0 · CII"), (inv.Number, inv.Syntax, inv.Format));
        Assert.Equal((new DateTime(2026, 4, 2), new DateTime(2026, 4, 16)), (inv.IssueDate, inv.DueDate));
        Assert.Equal(("Holzbau Lindner GmbH", "DE987654321", "Jens Lindner"), (inv.Seller.Name, inv.Seller.VatId, inv.Seller.ContactName));
        var l = inv.Lines[1];
        Assert.Equal(("Regalboden Eiche 80 cm", "RB-EI-80", 12m, "H87", 222.00m), (l.Name, l.SellerItemId, l.Quantity, l.UnitCode, l.NetAmount));
        Assert.Equal(("S", 19m, 116.28m), (inv.VatBreakdown[0].Category, inv.VatBreakdown[0].Rate, inv.VatBreakdown[0].TaxAmount));
        // A payable of 728.28 less VAT of 116.28 leaves a net of 612.00, and 612.00 × 19 % is
        // 116.28.
        Assert.Equal((116.28m, 728.28m), (inv.Totals.VatTotal, inv.Totals.Payable));
        Assert.Equal(("58", "DE75512108001245126199", "R-CII-1001"), (inv.Payment.MeansCode, inv.Payment.Iban, inv.Payment.RemittanceInfo));
    }

    [Fact]
    public void Pdf_yields_embedded_factur_x_xml()
    {
        var li = InvoiceReader.LoadFile(TestApp.Sample("zugferd.pdf"));
        Assert.True(li.FromPdf);
        // The suggested XML name is taken from the PDF's name with the extension swapped.
        Assert.Equal("zugferd.xml", li.SuggestedXmlFileName);
        Assert.Equal(("ZF-2026-0815", "Factur-X / ZUGFeRD · CII", 728.28m), (li.Invoice.Number, li.Invoice.Format, li.Invoice.Totals.Payable));
        Assert.StartsWith("<?xml", li.XmlText);
        Assert.Contains("<ram:ID>ZF-2026-0815</ram:ID>", li.XmlText);
        // For a PDF source, XmlText and XmlBytes describe the same content in UTF-8.
        Assert.Equal(li.XmlText, Encoding.UTF8.GetString(li.XmlBytes));
    }

    /// <summary>
    /// A well-formed single-page PDF with no attachments. It separates the "no embedded XML" case
    /// from the "cannot read PDF" case.
    /// </summary>
    const string PdfWithoutXml = "%PDF-1.4\n1 0 obj <</Type/Catalog/Pages 2 0 R>> endobj\n2 0 obj <</Type/Pages/Kids[3 0 R]/Count 1>> endobj\n"
        + "3 0 obj <</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]>> endobj\ntrailer <</Root 1 0 R/Size 4>>\n%%EOF\n";

    /// <summary>
    /// Well-formed XML with a non-invoice root and plain text both give "keine E-Rechnung". Only
    /// malformed XML gives the parse-error message.
    /// </summary>
    [Theory]
    [InlineData("order.xml", "<?xml version=\"1.0\"?><Order xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Order-2\"/>", "keine E-Rechnung")]
    [InlineData("notes.txt", "Bitte bis Freitag zahlen.", "keine E-Rechnung")]
    [InlineData("broken.xml", "<Invoice><ID>1</Invoice>", "XML-Datei ist fehlerhaft")]
    [InlineData("plain.pdf", PdfWithoutXml, "keine eingebettete Rechnungs-XML")]
    [InlineData("broken.pdf", "%PDF-1.7\n\u0001\u0002 kaputt", "PDF kann nicht gelesen werden")]
    public void Bad_input_gives_german_message(string name, string content, string expected)
    {
        // A fresh temporary subdirectory keeps the written bad file from clashing with other runs.
        var dir = Directory.CreateTempSubdirectory("reader-tests").FullName;
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, content);
        var e = Assert.Throws<InvoiceFormatException>(() => InvoiceReader.LoadFile(path));
        Assert.Contains(expected, e.Message);
        Directory.Delete(dir, true);
    }
}
