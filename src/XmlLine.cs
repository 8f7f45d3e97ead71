namespace Pelvonor.ERechnung.Viewer;

/// <summary>Eine Zeile des eingebetteten XML mit Token-Liste für die Hervorhebung.</summary>
public sealed record XmlLine(int No, List<(string Text, XmlTok Kind)> Tokens, int Hidden);
