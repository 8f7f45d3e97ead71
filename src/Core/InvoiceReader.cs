namespace Pelvonor.ERechnung.Core;

public static class InvoiceReader
{
    public static LoadedInvoice LoadFile(string path) => throw new NotImplementedException();
}
