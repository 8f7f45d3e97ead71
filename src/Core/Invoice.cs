namespace Pelvonor.ERechnung.Core;

/// <summary>
/// Eine E-Rechnung in einem Modell für UBL und CII (Begriffe nach EN 16931). Beträge sind
/// <c>null</c>, wo die Rechnung sie nicht enthält.
/// </summary>
public sealed class Invoice
{
    public string? Number { get; set; }
    /// <summary>Rechnungsart (UNTDID 1001), z. B. 380 Rechnung, 381 Gutschrift.</summary>
    public string? TypeCode { get; set; }
    /// <summary>Wurzel CreditNote oder Art 381.</summary>
    public bool IsCreditNote { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? DueDate { get; set; }
    public DateTime? DeliveryDate { get; set; }
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
    public string? Currency { get; set; }
    /// <summary>Käuferreferenz, bei XRechnung die Leitweg-ID.</summary>
    public string? BuyerReference { get; set; }
    public string? OrderReference { get; set; }
    public string? ContractReference { get; set; }
    public string? ProjectReference { get; set; }
    public string? PrecedingInvoice { get; set; }
    public DateTime? PrecedingInvoiceDate { get; set; }
    public List<string> Notes { get; } = new();
    /// <summary>Spezifikationskennung (BT-24).</summary>
    public string? CustomizationId { get; set; }
    /// <summary>"UBL" oder "CII".</summary>
    public string? Syntax { get; set; }
    /// <summary>Kurzer Formattext für den Kopf, z. B. "XRechnung 3.0 · UBL".</summary>
    public string? Format { get; set; }

    public Party Seller { get; set; } = new();
    public Party Buyer { get; set; } = new();
    public Party? Payee { get; set; }
    public Party? TaxRepresentative { get; set; }
    /// <summary>Lieferort: Name und Anschrift.</summary>
    public Party? DeliveryPlace { get; set; }

    public PaymentInfo Payment { get; set; } = new();
    public List<InvoiceLine> Lines { get; } = new();
    /// <summary>Nachlässe und Zuschläge auf Dokumentebene.</summary>
    public List<AllowanceCharge> AllowancesCharges { get; } = new();
    public List<VatBreakdown> VatBreakdown { get; } = new();
    public Totals Totals { get; set; } = new();
    public List<InvoiceAttachment> Attachments { get; } = new();

    /// <summary>True, wenn die Spezifikationskennung eine XRechnung nennt.</summary>
    public bool IsXRechnung => CustomizationId?.Contains("xrechnung", StringComparison.OrdinalIgnoreCase) == true;
}

public sealed class Party
{
    public string? Name { get; set; }
    public string? TradingName { get; set; }
    public string DisplayName => Name ?? TradingName ?? "";
    public string? Street { get; set; }
    public string? AdditionalStreet { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public string? CountryCode { get; set; }
    public string? VatId { get; set; }
    public string? TaxNumber { get; set; }
    public string? RegistrationId { get; set; }
    public string? ContactName { get; set; }
    public string? ContactPhone { get; set; }
    public string? ContactEmail { get; set; }
    public string? ElectronicAddress { get; set; }
    public string? ElectronicAddressScheme { get; set; }
}

public sealed class PaymentInfo
{
    /// <summary>Zahlungsart (UNTDID 4461), z. B. 58 SEPA-Überweisung.</summary>
    public string? MeansCode { get; set; }
    public string? MeansText { get; set; }
    public string? RemittanceInfo { get; set; }
    public string? Iban { get; set; }
    public string? Bic { get; set; }
    public string? AccountName { get; set; }
    public string? MandateId { get; set; }
    public string? CreditorId { get; set; }
    public string? DebitedAccount { get; set; }
    public string? Terms { get; set; }
}

public sealed class InvoiceLine
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public decimal? Quantity { get; set; }
    /// <summary>Einheit (UN/ECE Rec 20), z. B. H87, HUR.</summary>
    public string? UnitCode { get; set; }
    public decimal? NetPrice { get; set; }
    /// <summary>Basismenge des Preises; der Preis gilt für diese Menge.</summary>
    public decimal? PriceBaseQuantity { get; set; }
    public decimal? NetAmount { get; set; }
    public string? TaxCategory { get; set; }
    public decimal? TaxRate { get; set; }
    public string? SellerItemId { get; set; }
    public string? BuyerItemId { get; set; }
    public string? StandardItemId { get; set; }
    public string? Note { get; set; }
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
    public List<AllowanceCharge> AllowancesCharges { get; } = new();
}

public sealed class AllowanceCharge
{
    /// <summary>True für einen Zuschlag, false für einen Nachlass.</summary>
    public bool IsCharge { get; set; }
    public decimal? Amount { get; set; }
    public decimal? BaseAmount { get; set; }
    public decimal? Percent { get; set; }
    public string? Reason { get; set; }
    public string? ReasonCode { get; set; }
    public string? TaxCategory { get; set; }
    public decimal? TaxRate { get; set; }
}

public sealed class VatBreakdown
{
    /// <summary>Steuerkategorie (UNTDID 5305), z. B. S, Z, E, AE.</summary>
    public string? Category { get; set; }
    public decimal? Rate { get; set; }
    public decimal? TaxableAmount { get; set; }
    public decimal? TaxAmount { get; set; }
    public string? ExemptionReason { get; set; }
    public string? ExemptionReasonCode { get; set; }
}

public sealed class Totals
{
    /// <summary>Summe der Positionsnettobeträge (BT-106).</summary>
    public decimal? LineTotal { get; set; }
    public decimal? AllowanceTotal { get; set; }
    public decimal? ChargeTotal { get; set; }
    /// <summary>Gesamtbetrag ohne Umsatzsteuer (BT-109).</summary>
    public decimal? NetTotal { get; set; }
    /// <summary>Umsatzsteuer gesamt (BT-110).</summary>
    public decimal? VatTotal { get; set; }
    /// <summary>Gesamtbetrag mit Umsatzsteuer (BT-112).</summary>
    public decimal? GrossTotal { get; set; }
    public decimal? Prepaid { get; set; }
    public decimal? Rounding { get; set; }
    /// <summary>Zahlbetrag (BT-115).</summary>
    public decimal? Payable { get; set; }
}

/// <summary>Eine Anlage der Rechnung: eingebettet (Data) oder als Verweis (Uri).</summary>
public sealed class InvoiceAttachment
{
    public string? Id { get; set; }
    public string? Description { get; set; }
    public string? FileName { get; set; }
    public string? MimeType { get; set; }
    public byte[]? Data { get; set; }
    public string? Uri { get; set; }

    /// <summary>Dateiname, sonst Kennung mit einer Endung zum MIME-Typ.</summary>
    public string SuggestedFileName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(FileName)) return FileName;
            string ext = MimeType?.ToLowerInvariant() switch
            {
                "application/pdf" => ".pdf",
                "image/png" => ".png",
                "image/jpeg" => ".jpg",
                "text/csv" => ".csv",
                "application/xml" or "text/xml" => ".xml",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" => ".xlsx",
                "application/vnd.oasis.opendocument.spreadsheet" => ".ods",
                _ => ".bin",
            };
            return (string.IsNullOrWhiteSpace(Id) ? "Anlage" : Id) + ext;
        }
    }
}
