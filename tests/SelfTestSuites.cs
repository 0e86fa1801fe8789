using IxdaDor;
using Xunit;

public class SelfTestSuites
{
    [Fact]
    public void ParserAndPolicySelfTestsPass()
    {
        var report = SelfTests.Run();
        Assert.Contains(", FAIL: 0", report);
    }
}
