namespace Pelvonor.ERechnung.Core;

/// <summary>Stufe eines Prüfergebnisses, aufsteigend nach Schwere.</summary>
public enum CheckLevel { OK, Info, Warning, Error }

public sealed record CheckResult(CheckLevel Level, string Title, string? Detail = null, string? Rule = null);
