using System.Collections.Generic;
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

    [Fact]
    public void OperationPresentationSelfTestsPass()
    {
        var failed = new List<string>();
        int count = OperationPresentationTests.Run((ok, label) => { if (!ok) failed.Add(label); });
        Assert.Empty(failed);
        Assert.True(count > 10);
    }
}
