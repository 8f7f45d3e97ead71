/*
 * Maps a UBL 2.1 Invoice or CreditNote root onto the Invoice model, reading each field through the
 * XmlPath helpers so absent elements become null instead of errors. Read works from the top down:
 * header fields and parties, notes, payment means, lines with their allowances and charges,
 * document-level allowances and charges, the VAT breakdown, totals and attachments. The credit
 * flag taken from the root name switches the element names for type code, lines and quantity,
 * because CreditNote uses its own names for these. Party, DeliveryPlace and AllowanceCharge are
 * small mappers that Read calls for each matching element.
 */
using System.Xml.Linq;
using static Pelvonor.ERechnung.Core.XmlPath;

namespace Pelvonor.ERechnung.Core;

/// <summary>UBL 2.1 Invoice und CreditNote (XRechnung UBL) in das Modell.</summary>
internal static class UblReader
{
    public static Invoice Read(XElement r)
    {
        // Decided by local name alone; InvoiceReader has already checked the namespace before
        // calling Read.
        var credit = r.Name.LocalName == "CreditNote";
        // Seller and Buyer fall back to an empty Party so Validator can read their fields without
        // null checks, while payee, tax representative and delivery place stay null when absent.
        // DueDate takes the document-level element first, then the due date of the first
        // PaymentMeans.
        var inv = new Invoice
        {
            Syntax = "UBL",
            CustomizationId = Str(r, "cbc:CustomizationID"),
            Number = Str(r, "cbc:ID"),
            TypeCode = Str(r, credit ? "cbc:CreditNoteTypeCode" : "cbc:InvoiceTypeCode"),
            IssueDate = Date(r, "cbc:IssueDate"),
            DueDate = Date(r, "cbc:DueDate") ?? Date(r, "cac:PaymentMeans/cbc:PaymentDueDate"),
            DeliveryDate = Date(r, "cac:Delivery/cbc:ActualDeliveryDate"),
            PeriodStart = Date(r, "cac:InvoicePeriod/cbc:StartDate"),
            PeriodEnd = Date(r, "cac:InvoicePeriod/cbc:EndDate"),
            Currency = Str(r, "cbc:DocumentCurrencyCode"),
            BuyerReference = Str(r, "cbc:BuyerReference"),
            OrderReference = Str(r, "cac:OrderReference/cbc:ID"),
            ContractReference = Str(r, "cac:ContractDocumentReference/cbc:ID"),
            ProjectReference = Str(r, "cac:ProjectReference/cbc:ID"),
            PrecedingInvoice = Str(r, "cac:BillingReference/cac:InvoiceDocumentReference/cbc:ID"),
            PrecedingInvoiceDate = Date(r, "cac:BillingReference/cac:InvoiceDocumentReference/cbc:IssueDate"),
            Seller = Party(El(r, "cac:AccountingSupplierParty/cac:Party")) ?? new(),
            Buyer = Party(El(r, "cac:AccountingCustomerParty/cac:Party")) ?? new(),
            Payee = Party(El(r, "cac:PayeeParty")),
            TaxRepresentative = Party(El(r, "cac:TaxRepresentativeParty")),
            DeliveryPlace = DeliveryPlace(El(r, "cac:Delivery")),
        };
        // An Invoice root with type code 381 is also treated as a credit note, but credit stays
        // false for it, so element names still follow the Invoice schema.
        inv.IsCreditNote = credit || inv.TypeCode == "381";
        // Blank notes are dropped, and the order follows the document.
        inv.Notes.AddRange(All(r, "cbc:Note").Select(Text).OfType<string>());

        // Only the first PaymentMeans is read. Without one, pm is null and every payment field
        // becomes null, but Payment itself is still created.
        var pm = El(r, "cac:PaymentMeans");
        // The creditor ID is searched under the seller before the payee, so a seller SEPA ID wins.
        // Terms joins the notes of all PaymentTerms elements with newlines.
        inv.Payment = new PaymentInfo
        {
            MeansCode = Str(pm, "cbc:PaymentMeansCode"),
            MeansText = Attr(pm, "cbc:PaymentMeansCode", "name"),
            RemittanceInfo = Str(pm, "cbc:PaymentID"),
            Iban = Str(pm, "cac:PayeeFinancialAccount/cbc:ID"),
            AccountName = Str(pm, "cac:PayeeFinancialAccount/cbc:Name"),
            Bic = Str(pm, "cac:PayeeFinancialAccount/cac:FinancialInstitutionBranch/cbc:ID"),
            MandateId = Str(pm, "cac:PaymentMandate/cbc:ID"),
            DebitedAccount = Str(pm, "cac:PaymentMandate/cac:PayerFinancialAccount/cbc:ID"),
            // BT-90 steht beim Verkäufer oder Zahlungsempfänger als Kennung mit schemeID "SEPA".
            CreditorId = All(r, "cac:AccountingSupplierParty/cac:Party/cac:PartyIdentification/cbc:ID")
                .Concat(All(r, "cac:PayeeParty/cac:PartyIdentification/cbc:ID"))
                .Where(x => x.Attribute("schemeID")?.Value == "SEPA").Select(Text).FirstOrDefault(),
            Terms = Join(r, "cac:PaymentTerms/cbc:Note"),
        };

        // Lines keep document order; Validator uses the 1-based position when a line has no ID.
        foreach (var l in All(r, credit ? "cac:CreditNoteLine" : "cac:InvoiceLine"))
        {
            // Quantity and its unitCode are read from the same element, which depends on the
            // document kind.
            var qty = credit ? "cbc:CreditedQuantity" : "cbc:InvoicedQuantity";
            // A missing price base quantity stays null, and Validator then divides by 1.
            var line = new InvoiceLine
            {
                Id = Str(l, "cbc:ID"),
                Name = Str(l, "cac:Item/cbc:Name"),
                Description = Str(l, "cac:Item/cbc:Description"),
                Quantity = Dec(l, qty),
                UnitCode = Attr(l, qty, "unitCode"),
                NetPrice = Dec(l, "cac:Price/cbc:PriceAmount"),
                PriceBaseQuantity = Dec(l, "cac:Price/cbc:BaseQuantity"),
                NetAmount = Dec(l, "cbc:LineExtensionAmount"),
                TaxCategory = Str(l, "cac:Item/cac:ClassifiedTaxCategory/cbc:ID"),
                TaxRate = Dec(l, "cac:Item/cac:ClassifiedTaxCategory/cbc:Percent"),
                SellerItemId = Str(l, "cac:Item/cac:SellersItemIdentification/cbc:ID"),
                BuyerItemId = Str(l, "cac:Item/cac:BuyersItemIdentification/cbc:ID"),
                StandardItemId = Str(l, "cac:Item/cac:StandardItemIdentification/cbc:ID"),
                Note = Join(l, "cbc:Note"),
                PeriodStart = Date(l, "cac:InvoicePeriod/cbc:StartDate"),
                PeriodEnd = Date(l, "cac:InvoicePeriod/cbc:EndDate"),
            };
            // Only allowances and charges that are direct children of the line are read, not those
            // under cac:Price.
            line.AllowancesCharges.AddRange(All(l, "cac:AllowanceCharge").Select(AllowanceCharge));
            inv.Lines.Add(line);
        }
        // Only direct children of the root are read here, so line-level entries are not counted a
        // second time.
        inv.AllowancesCharges.AddRange(All(r, "cac:AllowanceCharge").Select(AllowanceCharge));

        // Subtotals are collected from every TaxTotal element, in document order.
        foreach (var s in All(r, "cac:TaxTotal/cac:TaxSubtotal"))
            inv.VatBreakdown.Add(new VatBreakdown
            {
                Category = Str(s, "cac:TaxCategory/cbc:ID"),
                Rate = Dec(s, "cac:TaxCategory/cbc:Percent"),
                TaxableAmount = Dec(s, "cbc:TaxableAmount"),
                TaxAmount = Dec(s, "cbc:TaxAmount"),
                ExemptionReason = Str(s, "cac:TaxCategory/cbc:TaxExemptionReason"),
                ExemptionReasonCode = Str(s, "cac:TaxCategory/cbc:TaxExemptionReasonCode"),
            });

        // Totals come from the first LegalMonetaryTotal, but VatTotal is read from
        // TaxTotal/TaxAmount, choosing the entry in the document currency when there are several.
        // A missing amount stays null, and Validator then skips the matching sum check.
        var t = El(r, "cac:LegalMonetaryTotal");
        inv.Totals = new Totals
        {
            LineTotal = Dec(t, "cbc:LineExtensionAmount"),
            AllowanceTotal = Dec(t, "cbc:AllowanceTotalAmount"),
            ChargeTotal = Dec(t, "cbc:ChargeTotalAmount"),
            NetTotal = Dec(t, "cbc:TaxExclusiveAmount"),
            VatTotal = Amount(r, "cac:TaxTotal/cbc:TaxAmount", inv.Currency),
            GrossTotal = Dec(t, "cbc:TaxInclusiveAmount"),
            Prepaid = Dec(t, "cbc:PrepaidAmount"),
            Rounding = Dec(t, "cbc:PayableRoundingAmount"),
            Payable = Dec(t, "cbc:PayableAmount"),
        };

        // Code 130 ist die Kennung eines abgerechneten Objekts (BT-18), keine Anlage.
        foreach (var d in All(r, "cac:AdditionalDocumentReference").Where(d => Str(d, "cbc:DocumentTypeCode") != "130"))
        {
            // Only the first binary object of each reference is read; a reference may carry
            // embedded data, an external URI, both or neither.
            var bin = El(d, "cac:Attachment/cbc:EmbeddedDocumentBinaryObject");
            // Content is Base64-decoded here, so an embedded file is held in memory with the
            // invoice; the filename and mimeCode attributes are taken as they stand.
            inv.Attachments.Add(new InvoiceAttachment
            {
                Id = Str(d, "cbc:ID"),
                Description = Str(d, "cbc:DocumentDescription"),
                FileName = bin?.Attribute("filename")?.Value,
                MimeType = bin?.Attribute("mimeCode")?.Value,
                Data = Base64(bin),
                Uri = Str(d, "cac:Attachment/cac:ExternalReference/cbc:URI"),
            });
        }
        // Returned with Format unset; InvoiceReader sets it afterwards.
        return inv;
    }

    static Party? Party(XElement? p)
    {
        // An absent party gives null; Read replaces that with an empty Party only for seller and
        // buyer.
        if (p == null) return null;
        // Name prefers the registration name, and TradingName is kept only when both names exist
        // and differ. For example, registration "A GmbH" with trading name "A" gives Name "A GmbH"
        // and TradingName "A"; trading name "A" alone gives Name "A" and TradingName null.
        var reg = Str(p, "cac:PartyLegalEntity/cbc:RegistrationName");
        var trading = Str(p, "cac:PartyName/cbc:Name");
        // Tax schemes are split by their TaxScheme ID. The first with "VAT" gives VatId; the first
        // with any other or a missing ID gives TaxNumber.
        var schemes = All(p, "cac:PartyTaxScheme").ToList();
        return new Party
        {
            Name = reg ?? trading,
            TradingName = reg != null && trading != reg ? trading : null,
            Street = Str(p, "cac:PostalAddress/cbc:StreetName"),
            AdditionalStreet = Str(p, "cac:PostalAddress/cbc:AdditionalStreetName"),
            PostalCode = Str(p, "cac:PostalAddress/cbc:PostalZone"),
            City = Str(p, "cac:PostalAddress/cbc:CityName"),
            CountryCode = Str(p, "cac:PostalAddress/cac:Country/cbc:IdentificationCode"),
            VatId = schemes.Where(s => Str(s, "cac:TaxScheme/cbc:ID") == "VAT").Select(s => Str(s, "cbc:CompanyID")).FirstOrDefault(),
            TaxNumber = schemes.Where(s => Str(s, "cac:TaxScheme/cbc:ID") != "VAT").Select(s => Str(s, "cbc:CompanyID")).FirstOrDefault(),
            RegistrationId = Str(p, "cac:PartyLegalEntity/cbc:CompanyID"),
            ContactName = Str(p, "cac:Contact/cbc:Name"),
            ContactPhone = Str(p, "cac:Contact/cbc:Telephone"),
            ContactEmail = Str(p, "cac:Contact/cbc:ElectronicMail"),
            ElectronicAddress = Str(p, "cbc:EndpointID"),
            ElectronicAddressScheme = Attr(p, "cbc:EndpointID", "schemeID"),
        };
    }

    /// <summary>Lieferort aus cac:Delivery: Name des Empfängers und Anschrift; null ohne beides.</summary>
    static Party? DeliveryPlace(XElement? d)
    {
        // Str and El accept a null element, so a missing cac:Delivery or address leaves these
        // values and the address fields null.
        var a = El(d, "cac:DeliveryLocation/cac:Address");
        var name = Str(d, "cac:DeliveryParty/cac:PartyName/cbc:Name");
        // Null only when there is neither an address nor a recipient name; with just a name, the
        // address fields stay null.
        if (a == null && name == null) return null;
        return new Party
        {
            Name = name,
            Street = Str(a, "cbc:StreetName"),
            AdditionalStreet = Str(a, "cbc:AdditionalStreetName"),
            PostalCode = Str(a, "cbc:PostalZone"),
            City = Str(a, "cbc:CityName"),
            CountryCode = Str(a, "cac:Country/cbc:IdentificationCode"),
        };
    }

    /// <summary>
    /// ChargeIndicator is compared case-insensitively with "true"; any other value, or a missing
    /// indicator, makes the entry an allowance. Validator uses IsCharge to choose the sign.
    /// </summary>
    static AllowanceCharge AllowanceCharge(XElement a) => new()
    {
        IsCharge = Str(a, "cbc:ChargeIndicator")?.ToLowerInvariant() == "true",
        Amount = Dec(a, "cbc:Amount"),
        BaseAmount = Dec(a, "cbc:BaseAmount"),
        Percent = Dec(a, "cbc:MultiplierFactorNumeric"),
        Reason = Str(a, "cbc:AllowanceChargeReason"),
        ReasonCode = Str(a, "cbc:AllowanceChargeReasonCode"),
        TaxCategory = Str(a, "cac:TaxCategory/cbc:ID"),
        TaxRate = Dec(a, "cac:TaxCategory/cbc:Percent"),
    };
}
