namespace Pelvonor.ERechnung.Core;

/// <summary>Deutsche Namen zu den Codelisten, die die Darstellung braucht; unbekannte Codes bleiben wie sie sind.</summary>
public static class Catalogs
{
    /// <summary>Rechnungsart (UNTDID 1001); unbekannte Codes werden zu "Gutschrift" bzw. "Rechnung".</summary>
    public static string InvoiceTypeName(string? code, bool isCreditNote) => code?.Trim() switch
    {
        "380" => "Rechnung",
        "381" => "Gutschrift",
        "384" => "Rechnungskorrektur",
        "389" => "Gutschrift (Selbstfakturierung)",
        "261" => "Gutschriftskorrektur (Selbstfakturierung)",
        "326" => "Teilrechnung",
        "386" => "Vorauszahlungsrechnung",
        "875" => "Abschlagsrechnung (Bauleistung)",
        "876" => "Teilschlussrechnung (Bauleistung)",
        "877" => "Schlussrechnung (Bauleistung)",
        "751" => "Rechnungsinformation",
        _ => isCreditNote ? "Gutschrift" : "Rechnung",
    };

    /// <summary>Mengeneinheit (UN/ECE Rec 20).</summary>
    public static string UnitName(string? code) => code switch
    {
        "H87" or "C62" or "EA" => "Stück",
        "HUR" => "Stunde(n)",
        "MIN" => "Minute(n)",
        "DAY" => "Tag(e)",
        "WEE" => "Woche(n)",
        "MON" => "Monat(e)",
        "ANN" => "Jahr(e)",
        "KGM" => "kg",
        "GRM" => "g",
        "TNE" => "t",
        "MTR" => "m",
        "KMT" => "km",
        "MTK" => "m²",
        "MTQ" => "m³",
        "LTR" => "l",
        "KWH" => "kWh",
        "LS" => "pauschal",
        "SET" => "Satz",
        "XPP" => "Packung",
        "P1" => "%",
        _ => code ?? "",
    };

    /// <summary>Zahlungsart (UNTDID 4461).</summary>
    public static string PaymentMeansName(string? code) => code switch
    {
        "1" => "Nicht definiert",
        "10" => "Bargeld",
        "20" => "Scheck",
        "30" => "Überweisung",
        "31" => "Überweisung",
        "42" => "Zahlung auf Bankkonto",
        "48" => "Kartenzahlung",
        "49" => "Lastschrift",
        "54" => "Kreditkarte",
        "55" => "Debitkarte",
        "57" => "Dauerauftrag",
        "58" => "SEPA-Überweisung",
        "59" => "SEPA-Lastschrift",
        "97" => "Verrechnung",
        "ZZZ" => "Gesondert vereinbart",
        _ => code ?? "",
    };

    /// <summary>Umsatzsteuerkategorie (UNTDID 5305).</summary>
    public static string VatCategoryName(string? code) => code switch
    {
        "S" => "Steuerpflichtig",
        "Z" => "Nullsatz",
        "E" => "Steuerbefreit",
        "AE" => "Umkehrung der Steuerschuldnerschaft",
        "K" => "Innergemeinschaftliche Lieferung",
        "G" => "Ausfuhr",
        "O" => "Nicht steuerbar",
        "L" => "IGIC (Kanarische Inseln)",
        "M" => "IPSI (Ceuta und Melilla)",
        _ => code ?? "",
    };
}
