/*
 * Maps a CII invoice tree onto the Invoice model. It finds the header document, agreement,
 * delivery and settlement sections once, then reads each field by a prefixed path relative to one
 * of them. Lines, document-level allowances and charges, VAT breakdown rows and attachments are
 * appended to the model's lists in document order. Party and AllowanceCharge build the nested
 * objects used by both the header and the lines. The only derived value is the credit-note flag.
 */
using System.Xml.Linq;
using static Pelvonor.ERechnung.Core.XmlPath;

namespace Pelvonor.ERechnung.Core;

/// <summary>UN/CEFACT CrossIndustryInvoice D16B (XRechnung CII, ZUGFeRD 2 / Factur-X) in das Modell.</summary>
internal static class CiiReader
{
    /// <summary>
    /// Date leaf shared by most date paths; the preceding invoice date uses qdt:DateTimeString
    /// instead, so that path spells it out.
    /// </summary>
    const string Dt = "udt:DateTimeString";

    /// <summary>
    /// Expects r to be the CII root element. The section elements found below anchor every later
    /// relative path, and the payment terms element inside set supplies the due date and the
    /// mandate.
    /// </summary>
    public static Invoice Read(XElement r)
    {
        var doc = El(r, "rsm:ExchangedDocument");
        var tx = El(r, "rsm:SupplyChainTradeTransaction");
        var agr = El(tx, "ram:ApplicableHeaderTradeAgreement");
        var dlv = El(tx, "ram:ApplicableHeaderTradeDelivery");
        var set = El(tx, "ram:ApplicableHeaderTradeSettlement");
        var terms = El(set, "ram:SpecifiedTradePaymentTerms");
        var inv = new Invoice
        {
            Syntax = "CII",
            CustomizationId = Str(r, "rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID"),
            Number = Str(doc, "ram:ID"),
            TypeCode = Str(doc, "ram:TypeCode"),
            IssueDate = Date(doc, "ram:IssueDateTime/" + Dt),
            DueDate = Date(terms, "ram:DueDateDateTime/" + Dt),
            DeliveryDate = Date(dlv, "ram:ActualDeliverySupplyChainEvent/ram:OccurrenceDateTime/" + Dt),
            PeriodStart = Date(set, "ram:BillingSpecifiedPeriod/ram:StartDateTime/" + Dt),
            PeriodEnd = Date(set, "ram:BillingSpecifiedPeriod/ram:EndDateTime/" + Dt),
            Currency = Str(set, "ram:InvoiceCurrencyCode"),
            BuyerReference = Str(agr, "ram:BuyerReference"),
            OrderReference = Str(agr, "ram:BuyerOrderReferencedDocument/ram:IssuerAssignedID"),
            ContractReference = Str(agr, "ram:ContractReferencedDocument/ram:IssuerAssignedID"),
            ProjectReference = Str(agr, "ram:SpecifiedProcuringProject/ram:ID"),
            PrecedingInvoice = Str(set, "ram:InvoiceReferencedDocument/ram:IssuerAssignedID"),
            PrecedingInvoiceDate = Date(set, "ram:InvoiceReferencedDocument/ram:FormattedIssueDateTime/qdt:DateTimeString"),
            Seller = Party(El(agr, "ram:SellerTradeParty")) ?? new(),
            Buyer = Party(El(agr, "ram:BuyerTradeParty")) ?? new(),
            Payee = Party(El(set, "ram:PayeeTradeParty")),
            TaxRepresentative = Party(El(agr, "ram:SellerTaxRepresentativeTradeParty")),
            DeliveryPlace = Party(El(dlv, "ram:ShipToTradeParty")),
        };
        // Only type code 381 sets the credit-note flag; other credit types such as 261 or 389
        // leave it false.
        inv.IsCreditNote = inv.TypeCode == "381";
        // OfType<string> drops entries whose Text result is null, so Notes holds only strings.
        inv.Notes.AddRange(All(doc, "ram:IncludedNote/ram:Content").Select(Text).OfType<string>());

        var pm = El(set, "ram:SpecifiedTradeSettlementPaymentMeans");
        // The IBAN falls back to the proprietary account ID when the IBANID lookup yields null.
        // Mandate ID comes from the terms element, while creditor ID and payment reference are
        // read from the settlement section itself.
        inv.Payment = new PaymentInfo
        {
            MeansCode = Str(pm, "ram:TypeCode"),
            MeansText = Str(pm, "ram:Information"),
            RemittanceInfo = Str(set, "ram:PaymentReference"),
            Iban = Str(pm, "ram:PayeePartyCreditorFinancialAccount/ram:IBANID")
                ?? Str(pm, "ram:PayeePartyCreditorFinancialAccount/ram:ProprietaryID"),
            AccountName = Str(pm, "ram:PayeePartyCreditorFinancialAccount/ram:AccountName"),
            Bic = Str(pm, "ram:PayeeSpecifiedCreditorFinancialInstitution/ram:BICID"),
            MandateId = Str(terms, "ram:DirectDebitMandateID"),
            CreditorId = Str(set, "ram:CreditorReferenceID"),
            DebitedAccount = Str(pm, "ram:PayerPartyDebtorFinancialAccount/ram:IBANID"),
            Terms = Join(set, "ram:SpecifiedTradePaymentTerms/ram:Description"),
        };

        // One InvoiceLine per IncludedSupplyChainTradeLineItem, in document order.
        foreach (var l in All(tx, "ram:IncludedSupplyChainTradeLineItem"))
        {
            var prod = El(l, "ram:SpecifiedTradeProduct");
            var price = El(l, "ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice");
            var ls = El(l, "ram:SpecifiedLineTradeSettlement");
            // Quantity and unit come from the same BilledQuantity element, the unit as its
            // unitCode attribute. The price basis quantity is kept separately because the net
            // price applies to that quantity.
            var line = new InvoiceLine
            {
                Id = Str(l, "ram:AssociatedDocumentLineDocument/ram:LineID"),
                Name = Str(prod, "ram:Name"),
                Description = Str(prod, "ram:Description"),
                Quantity = Dec(l, "ram:SpecifiedLineTradeDelivery/ram:BilledQuantity"),
                UnitCode = Attr(l, "ram:SpecifiedLineTradeDelivery/ram:BilledQuantity", "unitCode"),
                NetPrice = Dec(price, "ram:ChargeAmount"),
                PriceBaseQuantity = Dec(price, "ram:BasisQuantity"),
                NetAmount = Dec(ls, "ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount"),
                TaxCategory = Str(ls, "ram:ApplicableTradeTax/ram:CategoryCode"),
                TaxRate = Dec(ls, "ram:ApplicableTradeTax/ram:RateApplicablePercent"),
                SellerItemId = Str(prod, "ram:SellerAssignedID"),
                BuyerItemId = Str(prod, "ram:BuyerAssignedID"),
                StandardItemId = Str(prod, "ram:GlobalID"),
                Note = Join(l, "ram:AssociatedDocumentLineDocument/ram:IncludedNote/ram:Content"),
                PeriodStart = Date(ls, "ram:BillingSpecifiedPeriod/ram:StartDateTime/" + Dt),
                PeriodEnd = Date(ls, "ram:BillingSpecifiedPeriod/ram:EndDateTime/" + Dt),
            };
            // Line allowances and charges sit under the line settlement and are converted by the
            // same helper as the document-level ones.
            line.AllowancesCharges.AddRange(All(ls, "ram:SpecifiedTradeAllowanceCharge").Select(AllowanceCharge));
            inv.Lines.Add(line);
        }
        // Document-level entries come from the header settlement, so they stay apart from the line
        // entries above.
        inv.AllowancesCharges.AddRange(All(set, "ram:SpecifiedTradeAllowanceCharge").Select(AllowanceCharge));

        // Each ApplicableTradeTax under the header settlement becomes one breakdown row; the line
        // taxes were read per line above.
        foreach (var t in All(set, "ram:ApplicableTradeTax"))
            inv.VatBreakdown.Add(new VatBreakdown
            {
                Category = Str(t, "ram:CategoryCode"),
                Rate = Dec(t, "ram:RateApplicablePercent"),
                TaxableAmount = Dec(t, "ram:BasisAmount"),
                TaxAmount = Dec(t, "ram:CalculatedAmount"),
                ExemptionReason = Str(t, "ram:ExemptionReason"),
                ExemptionReasonCode = Str(t, "ram:ExemptionReasonCode"),
            });

        var sum = El(set, "ram:SpecifiedTradeSettlementHeaderMonetarySummation");
        // VatTotal is the only total read through Amount, which receives the inv.Currency set in
        // the initializer; the other totals use Dec.
        inv.Totals = new Totals
        {
            LineTotal = Dec(sum, "ram:LineTotalAmount"),
            AllowanceTotal = Dec(sum, "ram:AllowanceTotalAmount"),
            ChargeTotal = Dec(sum, "ram:ChargeTotalAmount"),
            NetTotal = Dec(sum, "ram:TaxBasisTotalAmount"),
            VatTotal = Amount(sum, "ram:TaxTotalAmount", inv.Currency),
            GrossTotal = Dec(sum, "ram:GrandTotalAmount"),
            Prepaid = Dec(sum, "ram:TotalPrepaidAmount"),
            Rounding = Dec(sum, "ram:RoundingAmount"),
            Payable = Dec(sum, "ram:DuePayableAmount"),
        };

        // Code 50 (Ausschreibung, BT-17) und 130 (abgerechnetes Objekt, BT-18) sind Kennungen, keine Anlagen.
        foreach (var d in All(agr, "ram:AdditionalReferencedDocument").Where(d => Str(d, "ram:TypeCode") is not ("50" or "130")))
        {
            // FileName and MimeType are attributes of the binary object, so a reference without
            // embedded content leaves them null and may still carry a URIID.
            var bin = El(d, "ram:AttachmentBinaryObject");
            inv.Attachments.Add(new InvoiceAttachment
            {
                Id = Str(d, "ram:IssuerAssignedID"),
                Description = Str(d, "ram:Name"),
                FileName = bin?.Attribute("filename")?.Value,
                MimeType = bin?.Attribute("mimeCode")?.Value,
                Data = Base64(bin),
                Uri = Str(d, "ram:URIID"),
            });
        }
        return inv;
    }

    /// <summary>
    /// Returns null when no party element is given. The caller turns that into an empty Party for
    /// seller and buyer, but keeps null for payee, tax representative and delivery place.
    /// </summary>
    static Party? Party(XElement? p)
    {
        if (p == null) return null;
        // The registrations are listed once so TaxId can search them by schemeID. The first VA
        // entry becomes the VAT ID and the first FC entry the tax number; other schemes are
        // ignored.
        var tax = All(p, "ram:SpecifiedTaxRegistration/ram:ID").ToList();
        string? TaxId(string scheme) => tax.Where(x => x.Attribute("schemeID")?.Value == scheme).Select(Text).FirstOrDefault();
        // ContactName falls back to the department name when no person name is read.
        var c = El(p, "ram:DefinedTradeContact");
        return new Party
        {
            Name = Str(p, "ram:Name"),
            TradingName = Str(p, "ram:SpecifiedLegalOrganization/ram:TradingBusinessName"),
            Street = Str(p, "ram:PostalTradeAddress/ram:LineOne"),
            AdditionalStreet = Str(p, "ram:PostalTradeAddress/ram:LineTwo"),
            PostalCode = Str(p, "ram:PostalTradeAddress/ram:PostcodeCode"),
            City = Str(p, "ram:PostalTradeAddress/ram:CityName"),
            CountryCode = Str(p, "ram:PostalTradeAddress/ram:CountryID"),
            VatId = TaxId("VA"),
            TaxNumber = TaxId("FC"),
            RegistrationId = Str(p, "ram:SpecifiedLegalOrganization/ram:ID"),
            ContactName = Str(c, "ram:PersonName") ?? Str(c, "ram:DepartmentName"),
            ContactPhone = Str(c, "ram:TelephoneUniversalCommunication/ram:CompleteNumber"),
            ContactEmail = Str(c, "ram:EmailURIUniversalCommunication/ram:URIID"),
            ElectronicAddress = Str(p, "ram:URIUniversalCommunication/ram:URIID"),
            ElectronicAddressScheme = Attr(p, "ram:URIUniversalCommunication/ram:URIID", "schemeID"),
        };
    }

    /// <summary>
    /// The indicator counts as a charge only when its lowercased text is "true"; any other text, or
    /// a missing indicator, yields an allowance.
    /// </summary>
    static AllowanceCharge AllowanceCharge(XElement a) => new()
    {
        IsCharge = Str(a, "ram:ChargeIndicator/udt:Indicator")?.ToLowerInvariant() == "true",
        Amount = Dec(a, "ram:ActualAmount"),
        BaseAmount = Dec(a, "ram:BasisAmount"),
        Percent = Dec(a, "ram:CalculationPercent"),
        Reason = Str(a, "ram:Reason"),
        ReasonCode = Str(a, "ram:ReasonCode"),
        TaxCategory = Str(a, "ram:CategoryTradeTax/ram:CategoryCode"),
        TaxRate = Dec(a, "ram:CategoryTradeTax/ram:RateApplicablePercent"),
    };
}
