namespace Pelvonor.ERechnung.Core;

public static class Fmt
{
    public static string Qty(decimal n) => throw new NotImplementedException();
}
