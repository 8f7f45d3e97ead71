namespace Pelvonor.ERechnung.Core;

public static class Catalogs
{
    public static string InvoiceTypeName(string? code, bool isCreditNote) => throw new NotImplementedException();
}
