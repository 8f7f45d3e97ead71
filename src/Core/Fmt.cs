using System.Globalization;

namespace Pelvonor.ERechnung.Core;

/// <summary>Deutsche Schreibweise für Mengen, Beträge, Daten und Prozentsätze, unabhängig von der Systemkultur.</summary>
public static class Fmt
{
    static readonly CultureInfo De = new("de-DE");

    /// <summary>Menge mit Tausenderpunkt und ohne Nullen am Ende: 1234 -> "1.234", 2.50 -> "2,5".</summary>
    public static string Qty(decimal n) => n.ToString("#,##0.##########", De);

    /// <summary>
    /// Betrag mit mindestens zwei und höchstens vier Nachkommastellen (Einzelpreise haben oft mehr als zwei):
    /// "1.234,50 €" für EUR, sonst der Währungscode dahinter; null gibt "".
    /// </summary>
    public static string Money(decimal? n, string? currency)
    {
        if (n is null) return "";
        var s = n.Value.ToString("#,##0.00##", De);
        return string.IsNullOrEmpty(currency) ? s : s + (currency == "EUR" ? " €" : " " + currency);
    }

    public static string Date(DateTime? d) => d?.ToString("dd.MM.yyyy", De) ?? "";

    public static string Percent(decimal? p) => p is null ? "" : Qty(p.Value) + " %";
}
