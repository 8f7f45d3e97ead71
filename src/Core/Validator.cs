/*
 * Runs plausibility checks on a parsed Invoice and returns a list of CheckResult, with passed
 * checks recorded as OK so a caller can show every rule. Check works in a fixed order: required
 * fields and addresses, the chain of total sums, line and VAT-group arithmetic, the seller tax ID
 * for standard rate, due date or terms, a note for fully prepaid invoices, and hints that apply
 * only to XRechnung. A comparison whose stated or computed side is missing is skipped rather than
 * reported, and amounts may differ by up to Cent. Worst reduces a result list to its maximum
 * CheckLevel.
 */
namespace Pelvonor.ERechnung.Core;

/// <summary>
/// Einfache Plausibilitätsprüfung nach EN 16931 / XRechnung: Pflichtangaben und Summen.
/// Keine amtliche Validierung.
/// </summary>
public static class Validator
{
    /// <summary>Erlaubte Rundungsdifferenz.</summary>
    const decimal Cent = 0.01m;

    /// <summary>Ein Ergebnis je Prüfung, bestandene als <see cref="CheckLevel.OK"/>.</summary>
    public static List<CheckResult> Check(Invoice inv)
    {
        var r = new List<CheckResult>();
        var cur = inv.Currency;
        var t = inv.Totals;

        Required(r, "BR-02", "Rechnungsnummer", inv.Number, "Rechnungsnummer (BT-1)");
        Required(r, "BR-03", "Rechnungsdatum", Fmt.Date(inv.IssueDate), "Rechnungsdatum (BT-2)");
        Required(r, "BR-04", "Rechnungsart", inv.TypeCode, "Rechnungsart (BT-3)");
        Required(r, "BR-05", "Währung", cur, "Währung (BT-5)");
        Required(r, "BR-06", "Name des Verkäufers", inv.Seller.Name, "Name des Verkäufers (BT-27)");
        Required(r, "BR-07", "Name des Käufers", inv.Buyer.Name, "Name des Käufers (BT-44)");
        Address(r, "BR-08/BR-09", "Anschrift des Verkäufers", inv.Seller);
        Address(r, "BR-10/BR-11", "Anschrift des Käufers", inv.Buyer);
        // No lines is an Error; the line arithmetic check further down then adds no result.
        r.Add(inv.Lines.Count > 0
            ? new(CheckLevel.OK, "Rechnungspositionen", null, "BR-16")
            : new(CheckLevel.Error, "Rechnungspositionen", "Die Rechnung enthält keine Position.", "BR-16"));

        // A line without a net amount counts as zero, and with no lines the sum is null, so
        // BR-CO-10 is skipped. For example, lines of 100, 50 and one missing amount give 150.
        var lineSum = inv.Lines.Count > 0 ? inv.Lines.Sum(l => l.NetAmount ?? 0) : (decimal?)null;
        Sum(r, "BR-CO-10", "Summe der Positionen", t.LineTotal, lineSum, cur);
        // A missing LineTotal makes the computed value null and skips the check, while missing
        // allowance or charge totals count as zero. For example, 200 − 20 + 5 = 185 passes against
        // a stated 185.00.
        Sum(r, "BR-CO-13", "Gesamtbetrag ohne USt", t.NetTotal,
            t.LineTotal - (t.AllowanceTotal ?? 0) + (t.ChargeTotal ?? 0), cur);
        // Groups without a tax amount count as zero; with no groups the check is skipped.
        var vatSum = inv.VatBreakdown.Count > 0 ? inv.VatBreakdown.Sum(v => v.TaxAmount ?? 0) : (decimal?)null;
        Sum(r, "BR-CO-14", "Umsatzsteuer gesamt", t.VatTotal, vatSum, cur);
        // Each link uses the stated value of the step before, not a recomputed one, so each rule
        // is checked on its own.
        Sum(r, "BR-CO-15", "Gesamtbetrag mit USt", t.GrossTotal, t.NetTotal + (t.VatTotal ?? 0), cur);
        // For example, gross 291.19 with no prepayment or rounding gives 291.19; a stated 291.21
        // differs by 0.02 and is an Error.
        Sum(r, "BR-CO-16", "Zahlbetrag", t.Payable, t.GrossTotal - (t.Prepaid ?? 0) + (t.Rounding ?? 0), cur);

        // Positionen: Menge × Preis / Basismenge − Nachlässe + Zuschläge = Nettobetrag.
        var badLines = new List<string>();
        var checkedLines = 0;
        for (var i = 0; i < inv.Lines.Count; i++)
        {
            var l = inv.Lines[i];
            // A line missing quantity, price or net amount is skipped and not counted.
            if (l.Quantity is not { } q || l.NetPrice is not { } p || l.NetAmount is not { } a) continue;
            checkedLines++;
            // The price is divided by the base quantity only when it is positive; null, zero or a
            // negative value falls back to 1.
            var basis = l.PriceBaseQuantity is > 0 ? l.PriceBaseQuantity.Value : 1;
            // Charges add and allowances subtract. For example, 3 × 40 / 1 with a 10 allowance
            // gives 110.
            var calc = q * p / basis + l.AllowancesCharges.Sum(ac => (ac.IsCharge ? 1 : -1) * (ac.Amount ?? 0));
            // Labelled by the line ID, or by the 1-based position when the ID is missing.
            if (Math.Abs(a - calc) > Cent)
                badLines.Add($"Pos. {l.Id ?? (i + 1).ToString()}: {Diff(a, calc, cur)}");
        }
        // Added only if at least one line could be checked.
        if (checkedLines > 0)
            r.Add(Group("BT-131", "Positionsbeträge (Menge × Preis)", badLines));

        // Steueraufschlüsselung: Bemessungsgrundlage × Satz / 100 = Steuerbetrag.
        var badGroups = new List<string>();
        foreach (var v in inv.VatBreakdown)
        {
            // A group lacking a base or tax amount is skipped, and a missing rate counts as 0.
            if (v.TaxableAmount is not { } b || v.TaxAmount is not { } tax) continue;
            // For example, 200 × 19 / 100 = 38, so a stated 38.01 passes and 38.05 fails.
            var calc = b * (v.Rate ?? 0) / 100;
            if (Math.Abs(tax - calc) > Cent)
                badGroups.Add($"{v.Category} {Fmt.Percent(v.Rate ?? 0)}: {Diff(tax, calc, cur)}");
        }
        // Unlike the line check, this result is added whenever a group exists, even if every group
        // was skipped.
        if (inv.VatBreakdown.Count > 0)
            r.Add(Group("BR-CO-17", "Steuerbeträge je Steuersatz", badGroups));

        // Triggered by category S on any line or VAT group; the tax representative's VAT ID also
        // satisfies the check.
        if (inv.Lines.Any(l => l.TaxCategory == "S") || inv.VatBreakdown.Any(v => v.Category == "S"))
            r.Add(Has(inv.Seller.VatId) || Has(inv.Seller.TaxNumber) || Has(inv.TaxRepresentative?.VatId)
                ? new(CheckLevel.OK, "USt-IdNr. oder Steuernummer des Verkäufers", null, "BR-S-02")
                : new(CheckLevel.Error, "USt-IdNr. oder Steuernummer des Verkäufers",
                    "Bei Normalsatz (Kategorie S) fehlt die USt-IdNr. bzw. Steuernummer des Verkäufers.", "BR-S-02"));

        // With a null Payable the comparison is false, so no result is added.
        if (t.Payable > 0)
            r.Add(inv.DueDate is not null || Has(inv.Payment.Terms)
                ? new(CheckLevel.OK, "Fälligkeit oder Zahlungsbedingungen", null, "BR-CO-25")
                : new(CheckLevel.Warning, "Fälligkeit oder Zahlungsbedingungen",
                    $"Zahlbetrag {Fmt.Money(t.Payable, cur)}, aber weder Fälligkeitsdatum noch Zahlungsbedingungen.", "BR-CO-25"));

        // Added only when the payable amount is exactly zero and something was prepaid; it is
        // built without a rule argument.
        if (t.Payable == 0 && t.Prepaid > 0)
            r.Add(new(CheckLevel.Info, "Rechnung ist bereits vollständig bezahlt",
                $"Vorausgezahlt {Fmt.Money(t.Prepaid, cur)}, Zahlbetrag {Fmt.Money(0, cur)}."));

        // These checks run only for XRechnung and give Warnings, never Errors.
        if (inv.IsXRechnung)
        {
            Hint(r, "BR-DE-15", "Leitweg-ID (Käuferreferenz)", Has(inv.BuyerReference),
                "Die Käuferreferenz (BT-10) fehlt; XRechnung verlangt sie, bei Behörden die Leitweg-ID.");
            Hint(r, "BR-DE-1", "Zahlungsanweisungen", Has(inv.Payment.MeansCode),
                "Die Zahlungsart (BT-81) fehlt.");
            var s = inv.Seller;
            // Lists the missing contact parts in a fixed order. For example, with only a phone
            // number present the message names "Name, E-Mail".
            var missing = new[] { (s.ContactName, "Name"), (s.ContactPhone, "Telefon"), (s.ContactEmail, "E-Mail") }
                .Where(x => !Has(x.Item1)).Select(x => x.Item2).ToList();
            Hint(r, "BR-DE-2", "Kontaktdaten des Verkäufers", missing.Count == 0,
                "Es fehlt beim Verkäuferkontakt: " + string.Join(", ", missing) + ".");
        }
        return r;
    }

    /// <summary>Die höchste Stufe, OK für keine Ergebnisse.</summary>
    public static CheckLevel Worst(IEnumerable<CheckResult> checks)
        => checks.Select(c => c.Level).DefaultIfEmpty(CheckLevel.OK).Max();

    static bool Has(string? s) => !string.IsNullOrWhiteSpace(s);

    static void Required(List<CheckResult> r, string rule, string title, string? value, string field)
        => r.Add(Has(value)
            ? new(CheckLevel.OK, title, null, rule)
            : new(CheckLevel.Error, title, field + " fehlt.", rule));

    static void Address(List<CheckResult> r, string rule, string title, Party p)
    {
        // A country code alone is enough for OK. If other address parts exist, the message names
        // only the missing country code; otherwise the whole address is reported missing.
        if (Has(p.CountryCode)) r.Add(new(CheckLevel.OK, title, null, rule));
        else if (Has(p.Street) || Has(p.PostalCode) || Has(p.City))
            r.Add(new(CheckLevel.Error, title, "Der Ländercode der Anschrift fehlt.", rule));
        else r.Add(new(CheckLevel.Error, title, "Die Postanschrift mit Ländercode fehlt.", rule));
    }

    /// <summary>Vergleicht Angabe und Rechenwert; fehlt eines von beiden, entfällt die Prüfung.</summary>
    static void Sum(List<CheckResult> r, string rule, string title, decimal? given, decimal? calc, string? cur)
    {
        // The tolerance is inclusive, so a difference of exactly one cent passes.
        if (given is not { } g || calc is not { } c) return;
        r.Add(Math.Abs(g - c) <= Cent
            ? new(CheckLevel.OK, title, null, rule)
            : new(CheckLevel.Error, title, Diff(g, c, cur), rule));
    }

    static CheckResult Group(string rule, string title, List<string> bad) => bad.Count == 0
        ? new(CheckLevel.OK, title, null, rule)
        : new(CheckLevel.Error, title, string.Join("; ", bad), rule);

    static void Hint(List<CheckResult> r, string rule, string title, bool ok, string detail)
        => r.Add(ok ? new(CheckLevel.OK, title, null, rule) : new(CheckLevel.Warning, title, detail, rule));

    /// <summary>
    /// Only the computed value is rounded to cents, half away from zero, and only for display; the
    /// comparison used the unrounded value. For example, 37.995 shows as 38.00.
    /// </summary>
    static string Diff(decimal given, decimal calc, string? cur)
        => $"Angegeben {Fmt.Money(given, cur)}, berechnet {Fmt.Money(Math.Round(calc, 2, MidpointRounding.AwayFromZero), cur)}";
}
