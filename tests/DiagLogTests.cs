/*
 * Checks that DiagLog writes one timestamped line per call, in call order, into a log under the
 * temporary data folder the test points it at.
 */
using System;
using System.IO;
using CalriNor.Services;
using Xunit;

namespace CalriNor.Tests;

public class DiagLogTests
{
    [Fact]
    public void LogAppendsTimestampedLinesInOrder()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        DiagLog.Init();
        DiagLog.Log("first");
        DiagLog.Log("second");
        var lines = File.ReadAllLines(Path.Combine(AppConfig.DataDir, "diag.log"));
        Assert.StartsWith(home, AppConfig.DataDir);
        // Init appends nothing, so only the two logged lines appear.
        Assert.Equal(2, lines.Length);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} first$", lines[0]);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} second$", lines[1]);
    }
}
