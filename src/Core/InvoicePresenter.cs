/*
 * Turns an Invoice into an ordered block list: header, parties, positions, then allowances, VAT,
 * totals, payment, notes, attachments and checks. Header, parties and positions are always added;
 * the other sections are added only when they have content. Local helpers M and Named close over
 * the currency and the showRaw flag. Add, Period, Iban, AllowanceText and Card format single
 * values and drop empty ones, so a field the invoice lacks produces no row.
 */
namespace Pelvonor.ERechnung.Core;

/// <summary>
/// Macht aus einer Rechnung die Blöcke der lesbaren Darstellung (Bildschirm und PDF), mit deutschen
/// Beschriftungen und nur mit dem, was die Rechnung enthält.
/// </summary>
public static class InvoicePresenter
{
    public static List<Block> Build(Invoice inv, List<CheckResult>? checks, bool showRaw)
    {
        var cur = inv.Currency;
        string M(decimal? n) => Fmt.Money(n, cur);
        // Mit showRaw steht der Code neben seinem Namen, z. B. "SEPA-Überweisung (58)".
        string Named(string name, string? code) => showRaw && !string.IsNullOrEmpty(code) && name != code ? $"{name} ({code})" : name;

        var blocks = new List<Block>();

        var meta = new List<(string K, string V)>();
        Add(meta, "Rechnungsdatum", Fmt.Date(inv.IssueDate));
        Add(meta, "Fälligkeitsdatum", Fmt.Date(inv.DueDate));
        Add(meta, "Lieferdatum", Fmt.Date(inv.DeliveryDate));
        Add(meta, "Leistungszeitraum", Period(inv.PeriodStart, inv.PeriodEnd));
        // The buyer reference is labelled Leitweg-ID only when the customization ID names
        // XRechnung.
        Add(meta, inv.IsXRechnung ? "Leitweg-ID" : "Käuferreferenz", inv.BuyerReference);
        Add(meta, "Bestellnummer", inv.OrderReference);
        Add(meta, "Vertrag", inv.ContractReference);
        Add(meta, "Projekt", inv.ProjectReference);
        // The date is appended with "vom" only when present; without a preceding invoice number,
        // nothing is shown even if a date exists.
        Add(meta, "Vorausgegangene Rechnung", inv.PrecedingInvoice is null ? null
            : inv.PrecedingInvoice + (inv.PrecedingInvoiceDate is null ? "" : " vom " + Fmt.Date(inv.PrecedingInvoiceDate)));
        Add(meta, "Währung", cur);
        // The kind comes from the type code, with the credit-note flag as fallback. The badge is
        // the Format text, and a missing number becomes an empty string.
        blocks.Add(new HeaderBlock(Catalogs.InvoiceTypeName(inv.TypeCode, inv.IsCreditNote), inv.Number ?? "", inv.Format, meta));

        var others = new List<PartyCard>();
        if (inv.Payee is not null) others.Add(Card("Zahlungsempfänger", inv.Payee, showRaw));
        if (inv.TaxRepresentative is not null) others.Add(Card("Steuervertreter", inv.TaxRepresentative, showRaw));
        if (inv.DeliveryPlace is not null) others.Add(Card("Lieferanschrift", inv.DeliveryPlace, showRaw));
        // Seller and buyer always get a card, even when empty; payee, tax representative and
        // delivery place appear only when set.
        blocks.Add(new PartiesBlock(new() { Card("Verkäufer", inv.Seller, showRaw), Card("Käufer", inv.Buyer, showRaw) }, others));

        var lineRows = new List<TableRow>();
        for (var i = 0; i < inv.Lines.Count; i++)
        {
            var l = inv.Lines[i];
            // A missing line ID falls back to the 1-based index, so i = 0 gives "1". The tax
            // column shows the rate when present, otherwise the category code.
            var row = new TableRow(new[]
            {
                l.Id ?? (i + 1).ToString(), l.Name ?? "", l.Quantity is { } q ? Fmt.Qty(q) : "",
                Named(Catalogs.UnitName(l.UnitCode), l.UnitCode), M(l.NetPrice),
                l.TaxRate is not null ? Fmt.Percent(l.TaxRate) : l.TaxCategory ?? "", M(l.NetAmount),
            });
            if (!string.IsNullOrWhiteSpace(l.Description)) row.Sub.Add((l.Description, Emph.Normal));
            var ids = new List<string>();
            if (l.SellerItemId is not null) ids.Add("Art.-Nr. " + l.SellerItemId);
            if (l.BuyerItemId is not null) ids.Add("Käufer-Art.-Nr. " + l.BuyerItemId);
            if (l.StandardItemId is not null) ids.Add("GTIN " + l.StandardItemId);
            if (ids.Count > 0) row.Sub.Add((string.Join(" · ", ids), Emph.Muted));
            // The basis is shown only when it differs from 1. For example, basis 100 with unit HUR
            // gives "Preis gilt für 100 Stunde(n)"; TrimEnd removes the trailing space when the
            // unit name is empty.
            if (l.PriceBaseQuantity is { } b && b != 1)
                row.Sub.Add(($"Preis gilt für {Fmt.Qty(b)} {Catalogs.UnitName(l.UnitCode)}".TrimEnd(), Emph.Muted));
            if (Period(l.PeriodStart, l.PeriodEnd) is { } p) row.Sub.Add(("Zeitraum: " + p, Emph.Muted));
            if (!string.IsNullOrWhiteSpace(l.Note)) row.Sub.Add(("Hinweis: " + l.Note, Emph.Muted));
            foreach (var ac in l.AllowancesCharges) row.Sub.Add((AllowanceText(ac, cur), Emph.Normal));
            lineRows.Add(row);
        }
        blocks.Add(new TableBlock("Positionen", new()
        {
            new("Pos.", 0.5), new("Bezeichnung", 3.4), new("Menge", 0.9, Align.End), new("Einheit", 1.6),
            new("Einzelpreis", 1.3, Align.End), new("USt.", 0.7, Align.End), new("Gesamt", 1.4, Align.End),
        }, lineRows));

        // Allowance amounts are negated for display, so an allowance of 10 in EUR shows as "-10,00
        // €" while a charge keeps its sign.
        if (inv.AllowancesCharges.Count > 0)
            blocks.Add(new TableBlock("Nachlässe und Zuschläge", new()
            {
                new("Art", 1.2), new("Grund", 3.2), new("Basis", 1.4, Align.End), new("Satz", 0.8, Align.End),
                new("USt.", 1.2, Align.End), new("Betrag", 1.4, Align.End),
            }, inv.AllowancesCharges.Select(ac => new TableRow(new[]
            {
                ac.IsCharge ? "Zuschlag" : "Nachlass", ac.Reason ?? ac.ReasonCode ?? "", M(ac.BaseAmount), Fmt.Percent(ac.Percent),
                ac.TaxRate is not null ? Fmt.Percent(ac.TaxRate) : ac.TaxCategory ?? "", M(ac.IsCharge ? ac.Amount : -ac.Amount),
            })).ToList()));

        if (inv.VatBreakdown.Count > 0)
            blocks.Add(new TableBlock("Umsatzsteuer", new()
            {
                new("Kategorie", 3.4), new("Satz", 1, Align.End), new("Nettobetrag", 1.6, Align.End), new("Steuerbetrag", 1.6, Align.End),
            }, inv.VatBreakdown.Select(v =>
            {
                var row = new TableRow(new[]
                {
                    Named(Catalogs.VatCategoryName(v.Category), v.Category), Fmt.Percent(v.Rate), M(v.TaxableAmount), M(v.TaxAmount),
                });
                // With an exemption text, the code is added in parentheses under showRaw. Without
                // a text, the bare code is shown; with neither, no sub-line is added.
                var reason = v.ExemptionReason is null ? v.ExemptionReasonCode : Named(v.ExemptionReason, v.ExemptionReasonCode);
                if (reason is not null) row.Sub.Add(("Befreiungsgrund: " + reason, Emph.Muted));
                return row;
            }).ToList()));

        var t = inv.Totals;
        var totals = new List<(string Label, string Value, Emph Style)>();
        // A null value never produces a row. skipZero also drops zeros, and negate flips the sign,
        // so an AllowanceTotal of 25 in EUR shows as "-25,00 €".
        void Total(string label, decimal? v, Emph style = Emph.Normal, bool skipZero = false, bool negate = false)
        {
            if (v is null || skipZero && v == 0) return;
            totals.Add((label, M(negate ? -v : v), style));
        }
        Total("Summe Positionen", t.LineTotal);
        Total("Nachlässe", t.AllowanceTotal, skipZero: true, negate: true);
        Total("Zuschläge", t.ChargeTotal, skipZero: true);
        Total("Gesamt netto", t.NetTotal);
        Total("Umsatzsteuer", t.VatTotal);
        Total("Gesamt brutto", t.GrossTotal, Emph.Strong);
        Total("Bereits gezahlt", t.Prepaid, skipZero: true, negate: true);
        Total("Rundung", t.Rounding, skipZero: true);
        Total("Zahlbetrag", t.Payable, Emph.Accent);
        if (totals.Count > 0) blocks.Add(new TotalsBlock(totals));

        var pay = inv.Payment;
        var pairs = new List<(string Key, string Value)>();
        // A payment-means code is translated and, under showRaw, tagged with the code; the
        // free-text description appears only when there is no code.
        Add(pairs, "Zahlungsart", pay.MeansCode is null ? pay.MeansText : Named(Catalogs.PaymentMeansName(pay.MeansCode), pay.MeansCode));
        Add(pairs, "IBAN", Iban(pay.Iban));
        Add(pairs, "BIC", pay.Bic);
        Add(pairs, "Kontoinhaber", pay.AccountName);
        Add(pairs, "Verwendungszweck", pay.RemittanceInfo);
        Add(pairs, "Mandatsreferenz", pay.MandateId);
        Add(pairs, "Gläubiger-ID", pay.CreditorId);
        Add(pairs, "Belastetes Konto", Iban(pay.DebitedAccount));
        Add(pairs, "Zahlungsbedingungen", pay.Terms);
        string? hint = null;
        // The hint needs a due date and a positive payable amount; a null Payable makes the
        // comparison false. Credit notes get refund wording, codes 49 and 59 get direct-debit
        // wording, and everything else gets a request to pay.
        if (inv.DueDate is not null && t.Payable > 0)
            hint = inv.IsCreditNote ? $"Erstattung bis {Fmt.Date(inv.DueDate)}: {M(t.Payable)}"
                : pay.MeansCode is "49" or "59" ? $"Einzug per Lastschrift zum {Fmt.Date(inv.DueDate)}: {M(t.Payable)}"
                : $"Bitte bis {Fmt.Date(inv.DueDate)} zahlen: {M(t.Payable)}";
        if (pairs.Count > 0 || hint is not null) blocks.Add(new KeyValueBlock("Zahlung", pairs, hint));

        // ToList copies notes and attachments, so the blocks do not share the invoice's lists.
        if (inv.Notes.Count > 0) blocks.Add(new TextSectionBlock("Bemerkungen", inv.Notes.ToList()));
        if (inv.Attachments.Count > 0) blocks.Add(new AttachmentsBlock(inv.Attachments.ToList()));
        if (checks is not null) blocks.Add(new ChecksBlock(checks));
        return blocks;
    }

    static void Add(List<(string, string)> list, string key, string? value)
    {
        // Values are trimmed and whitespace-only values are dropped, so a key never appears with
        // an empty value.
        if (!string.IsNullOrWhiteSpace(value)) list.Add((key, value.Trim()));
    }

    /// <summary>
    /// Equal dates show once. When one date is missing its Fmt.Date is empty, and Trim removes the
    /// leftover space and dash so only the other date remains.
    /// </summary>
    static string? Period(DateTime? start, DateTime? end)
        => start is null && end is null ? null
            : start == end ? Fmt.Date(start) : $"{Fmt.Date(start)} – {Fmt.Date(end)}".Trim(' ', '–');

    /// <summary>IBAN in Vierergruppen: "DE02 1203 0000 0000 2020 51".</summary>
    static string? Iban(string? iban)
    {
        if (iban is null) return null;
        var s = iban.Replace(" ", "");
        // Spaces are removed first, then (Length + 3) / 4 groups are cut. 22 characters give 6
        // groups, the last with 2 characters; an empty string gives an empty result.
        return string.Join(" ", Enumerable.Range(0, (s.Length + 3) / 4).Select(i => s.Substring(i * 4, Math.Min(4, s.Length - i * 4))));
    }

    static string AllowanceText(AllowanceCharge ac, string? cur)
    {
        var reason = ac.Reason ?? ac.ReasonCode;
        var pct = ac.Percent is null ? "" : $" {Fmt.Percent(ac.Percent)}";
        // For example, an allowance with reason Rabatt, 5 percent and amount 10 in EUR yields
        // "Nachlass Rabatt 5 %: -10,00 €". A missing reason falls back to the reason code.
        return $"{(ac.IsCharge ? "Zuschlag" : "Nachlass")}{(reason is null ? "" : " " + reason)}{pct}: "
               + Fmt.Money(ac.IsCharge ? ac.Amount : -ac.Amount, cur);
    }

    static PartyCard Card(string title, Party p, bool showRaw)
    {
        var lines = new List<(string Text, Emph Style)>();
        void Line(string? s, Emph e = Emph.Normal) { if (!string.IsNullOrWhiteSpace(s)) lines.Add((s.Trim(), e)); }
        Line(p.DisplayName, Emph.Strong);
        // The trading name gets its own line only when a legal name exists and differs from it;
        // otherwise DisplayName already shows the trading name.
        if (p.Name is not null && p.TradingName != p.Name) Line(p.TradingName);
        Line(p.Street);
        Line(p.AdditionalStreet);
        // With postal code and city both missing the text is a single space, which Line drops;
        // with one missing, Trim removes the extra space.
        Line($"{p.PostalCode} {p.City}");
        Line(p.CountryCode, Emph.Muted);

        var details = new List<(string Key, string Value)>();
        Add(details, "USt-IdNr.", p.VatId);
        Add(details, "Steuernummer", p.TaxNumber);
        Add(details, "Registernummer", p.RegistrationId);
        Add(details, "Kontakt", p.ContactName);
        Add(details, "Telefon", p.ContactPhone);
        Add(details, "E-Mail", p.ContactEmail);
        // Das Schema steht bei der Beschriftung, damit die Adresse selbst nicht mitten im Wort umbricht.
        Add(details, showRaw && p.ElectronicAddressScheme is not null ? $"Elektronische Adresse ({p.ElectronicAddressScheme})"
            : "Elektronische Adresse", p.ElectronicAddress);
        return new PartyCard(title, lines, details);
    }
}
