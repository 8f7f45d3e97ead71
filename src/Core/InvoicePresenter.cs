namespace Pelvonor.ERechnung.Core;

public static class InvoicePresenter
{
    public static List<Block> Build(Invoice inv, List<CheckResult>? checks, bool showRaw) => throw new NotImplementedException();
}
