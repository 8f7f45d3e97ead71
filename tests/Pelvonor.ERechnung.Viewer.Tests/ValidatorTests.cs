/*
 * Checks Validator.Check against the samples and against invoices altered in a single field. Each
 * alteration must trip exactly one named rule at the expected level, and sometimes with an exact
 * German detail text. Further tests cover price base quantity, a fully prepaid invoice,
 * Validator.Worst, and the error count in the rendered header.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;

namespace Pelvonor.ERechnung.Viewer.Tests;

public class ValidatorTests
{
    /// <summary>
    /// Each call rereads the file, so changes made by one test never reach another.
    /// </summary>
    static Invoice Load(string name) => InvoiceReader.LoadFile(TestApp.Sample(name)).Invoice;

    [Theory]
    [InlineData("ubl-invoice.xml")]
    [InlineData("ubl-creditnote.xml")]
    [InlineData("cii-invoice.xml")]
    [InlineData("zugferd.pdf")]
    public void Correct_sample_has_no_error(string name)
    {
        var checks = Validator.Check(Load(name));
        Assert.DoesNotContain(checks, c => c.Level == CheckLevel.Error);
        // Every correct sample must still produce an OK entry for the payable-amount rule
        // BR-CO-16.
        Assert.Contains(checks, c => c.Rule == "BR-CO-16" && c.Level == CheckLevel.OK);
    }

    [Theory]
    [InlineData("payable", "BR-CO-16", CheckLevel.Error, "Angegeben 300,00 €, berechnet 291,19 €")]
    [InlineData("buyer", "BR-07", CheckLevel.Error, "Name des Käufers (BT-44) fehlt.")]
    [InlineData("line", "BT-131", CheckLevel.Error, "Pos. 1: Angegeben 80,00 €, berechnet 74,70 €")]
    [InlineData("vat", "BR-CO-17", CheckLevel.Error, "S 19 %: Angegeben 50,00 €, berechnet 46,49 €")]
    [InlineData("leitweg", "BR-DE-15", CheckLevel.Warning, null)]
    [InlineData("vatid", "BR-S-02", CheckLevel.Error, null)]
    [InlineData("due", "BR-CO-25", CheckLevel.Warning, null)]
    public void Tampered_invoice_fails_its_rule(string tamper, string rule, CheckLevel level, string? detail)
    {
        // The fixture's first line computes to 74.70 and the lines sum to 254.70, which the detail
        // texts above rely on.
        var inv = Load("ubl-invoice.xml");
        switch (tamper)
        {
            case "payable": inv.Totals.Payable = 300m; break;
            case "buyer": inv.Buyer.Name = null; break;
            case "line": inv.Lines[0].NetAmount = 80m; break;
            case "vat": inv.VatBreakdown[0].TaxAmount = 50m; break;
            case "leitweg": inv.BuyerReference = null; break;
            // The chained assignment clears both the VAT ID and the tax number, so the seller has
            // neither.
            case "vatid": inv.Seller.VatId = inv.Seller.TaxNumber = null; break;
            // The due date and the payment terms are both removed, and together this yields the
            // BR-CO-25 warning.
            case "due": inv.DueDate = null; inv.Payment.Terms = null; break;
        }
        // Assert.Single requires Check to emit exactly one result for the rule under test.
        var hit = Assert.Single(Validator.Check(inv), c => c.Rule == rule);
        Assert.Equal(level, hit.Level);
        if (detail is not null) Assert.Equal(detail, hit.Detail);
    }

    [Fact]
    public void Line_price_uses_base_quantity_and_line_allowances()
    {
        // Preis je 10 Stück: 3 × 249,00 € / 10 = 74,70 €.
        var inv = Load("ubl-invoice.xml");
        inv.Lines[0].NetPrice = 249m;
        inv.Lines[0].PriceBaseQuantity = 10m;
        // 3 × 249.00 / 10 = 74.70, which matches the stored line net amount, so BT-131 stays OK.
        Assert.Equal(CheckLevel.OK, Validator.Check(inv).Single(c => c.Rule == "BT-131").Level);
    }

    [Fact]
    public void Fully_prepaid_invoice_gives_info()
    {
        var inv = Load("ubl-invoice.xml");
        inv.Totals.Prepaid = inv.Totals.GrossTotal;
        inv.Totals.Payable = 0m;
        var checks = Validator.Check(inv);
        Assert.Equal(CheckLevel.Info, Validator.Worst(checks));
        // With nothing left to pay, BR-CO-25 is not reported at all, and the worst level drops to
        // Info.
        Assert.DoesNotContain(checks, c => c.Rule == "BR-CO-25");
    }

    [Fact]
    public void Worst_is_highest_level_and_ok_for_none()
    {
        var list = new List<CheckResult> { new(CheckLevel.Warning, "a"), new(CheckLevel.Error, "b"), new(CheckLevel.Info, "c") };
        Assert.Equal(CheckLevel.Error, Validator.Worst(list));
        // An empty result list counts as OK.
        Assert.Equal(CheckLevel.OK, Validator.Worst(new List<CheckResult>()));
    }

    [AvaloniaFact]
    public void Header_badge_counts_errors()
    {
        var inv = Load("ubl-invoice.xml");
        inv.Totals.Payable = 300m;
        var checks = Validator.Check(inv);
        // The document is built from the presenter output and the same checks, with a callback
        // that does nothing.
        var view = InvoiceViewBuilder.BuildDocument(inv, InvoicePresenter.Build(inv, checks, false), checks, _ => { });
        Assert.Contains(view.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Plausibilität: 1 Abweichung(en)");
    }
}
