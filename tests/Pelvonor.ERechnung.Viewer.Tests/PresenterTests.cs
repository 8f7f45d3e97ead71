/*
 * Viewer tests: they load sample invoices with InvoiceReader.LoadFile, pass them to
 * InvoicePresenter.Build and check the returned display blocks. Other tests render PDFs with
 * PdfRenderer and read them back with PdfPig to check pages and text. The PDF tests are
 * AvaloniaFact tests, run through Avalonia's headless xUnit support. The German number formatting
 * and the invoice type names are checked directly with fixed inputs.
 */
using Avalonia.Headless.XUnit;
using UglyToad.PdfPig;

namespace Pelvonor.ERechnung.Viewer.Tests;

public class PresenterTests
{
    static Invoice Load(string name) => InvoiceReader.LoadFile(TestApp.Sample(name)).Invoice;
    static Invoice Ubl() => Load("ubl-invoice.xml");

    [Fact]
    public void Build_shows_number_seller_lines_and_payable()
    {
        // A null second argument means no check results and so no ChecksBlock; an empty list still
        // adds one, as the last block.
        var blocks = InvoicePresenter.Build(Ubl(), null, false);
        Assert.Equal("RE-2026-0042", blocks.OfType<HeaderBlock>().Single().Number);
        Assert.StartsWith("Bürotechnik Sommer", blocks.OfType<PartiesBlock>().Single().Main[0].Lines[0].Text);
        var lines = blocks.OfType<TableBlock>().Single(t => t.Title == "Positionen");
        Assert.Equal("Tonerkartusche TK-200", lines.Rows[0].Cells[1]);
        // The second row's Sub entries carry the line-level allowance text together with its
        // emphasis.
        Assert.Contains(("Nachlass Rahmenvertragsrabatt 10 %: -20,00 €", Emph.Normal), lines.Rows[1].Sub);
        Assert.Equal(("Zahlbetrag", "291,19 €", Emph.Accent), blocks.OfType<TotalsBlock>().Single().Rows[^1]);
        Assert.DoesNotContain(blocks, b => b is ChecksBlock);
        Assert.IsType<ChecksBlock>(InvoicePresenter.Build(Ubl(), new(), false)[^1]);
    }

    [Fact]
    public void ShowRaw_puts_codes_beside_names()
    {
        var inv = Ubl();
        // These local helpers rebuild the blocks with only the raw flag changed, so any difference
        // in the cell comes from that flag.
        string Means(bool raw) => InvoicePresenter.Build(inv, null, raw).OfType<KeyValueBlock>().Single().Pairs[0].Value;
        string Unit(bool raw) => InvoicePresenter.Build(inv, null, raw).OfType<TableBlock>().First().Rows[1].Cells[3];
        Assert.Equal("SEPA-Überweisung (58)", Means(true));
        Assert.Equal("SEPA-Überweisung", Means(false));
        Assert.Equal("Stunde(n) (HUR)", Unit(true));
        Assert.Equal("Stunde(n)", Unit(false));
    }

    [Theory]
    [InlineData("ubl-invoice.xml", "Bitte bis 14.04.2026 zahlen: 291,19 €")]
    [InlineData("ubl-creditnote.xml", "Erstattung bis 05.04.2026: 29,63 €")]
    public void Payment_hint_asks_to_pay_only_on_invoices(string sample, string hint)
        => Assert.Equal(hint, InvoicePresenter.Build(Load(sample), null, false).OfType<KeyValueBlock>().Single().Hint);

    [Fact]
    public void Fmt_writes_german_numbers()
    {
        // German style: a dot groups thousands, a comma marks decimals, and trailing zeros of
        // quantities are dropped.
        Assert.Equal("1.234", Fmt.Qty(1234));
        Assert.Equal("2,5", Fmt.Qty(2.50m));
        Assert.Equal("1.234,50 €", Fmt.Money(1234.5m, "EUR"));
        // Money keeps more than two decimals when they are present and puts a currency code after
        // the amount.
        Assert.Equal("0,1234 USD", Fmt.Money(0.1234m, "USD"));
    }

    /// <summary>
    /// Renders into memory and reopens the result with PdfPig; the caller disposes the returned
    /// document.
    /// </summary>
    static PdfDocument Pdf(Invoice inv)
    {
        var ms = new MemoryStream();
        using (var r = new PdfRenderer(inv)) r.SavePdf(ms, "Test");
        // Rewound so that PdfPig reads the written PDF from its start.
        ms.Position = 0;
        return PdfDocument.Open(ms);
    }

    [AvaloniaFact]
    public void Pdf_holds_the_number_on_one_page()
    {
        using var pdf = Pdf(Load("ubl-creditnote.xml"));
        Assert.Equal(1, pdf.NumberOfPages);
        Assert.Contains("GS-2026-0007", pdf.GetPage(1).Text);
    }

    [AvaloniaFact]
    public void Long_invoice_continues_with_table_header()
    {
        var inv = Ubl();
        // Adds lines with IDs 4 to 80 to the sample's lines so the table has to continue on a
        // second page.
        for (var i = 4; i <= 80; i++)
            inv.Lines.Add(new InvoiceLine { Id = i.ToString(), Name = "Leistung " + i, Quantity = 1, UnitCode = "H87", NetPrice = 10, NetAmount = 10, TaxRate = 19 });
        using var pdf = Pdf(inv);
        // Page 2 must show the continuation label and repeat the table header.
        Assert.True(pdf.NumberOfPages > 1);
        var page2 = pdf.GetPage(2).Text;
        Assert.Contains("Fortsetzung", page2);
        Assert.Contains("Bezeichnung", page2);
    }

    /// <summary>
    /// Known codes map to their names whatever the credit flag is; an unknown or null code falls
    /// back to Rechnung or Gutschrift according to the flag.
    /// </summary>
    [Theory]
    [InlineData("380", false, "Rechnung")]
    [InlineData("381", false, "Gutschrift")]
    [InlineData("384", false, "Rechnungskorrektur")]
    [InlineData("389", false, "Gutschrift (Selbstfakturierung)")]
    [InlineData("877", false, "Schlussrechnung (Bauleistung)")]
    [InlineData("999", false, "Rechnung")]
    [InlineData("999", true, "Gutschrift")]
    [InlineData(null, true, "Gutschrift")]
    public void InvoiceTypeName_knows_codes_and_falls_back(string? code, bool credit, string name)
        => Assert.Equal(name, Catalogs.InvoiceTypeName(code, credit));
}
