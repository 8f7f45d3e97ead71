namespace Pelvonor.ERechnung.Viewer
{
    /// <summary>
    /// Token categories for colouring raw XML source; default(XmlTok) is Text.
    /// </summary>
    public enum XmlTok
    {
        Text,      // element text content
        Tag,       // <elementName, </elementName, />
        Attr,      // attribute name
        Value,     // attribute value (incl. quotes)
        Comment,   // <!-- ... -->
        Punct,     // < > </ > =
    }
}
