namespace Pelvonor.ERechnung.Core;

public static class Validator
{
    public static List<CheckResult> Check(Invoice inv) => throw new NotImplementedException();
    public static CheckLevel Worst(IEnumerable<CheckResult> checks) => throw new NotImplementedException();
}
