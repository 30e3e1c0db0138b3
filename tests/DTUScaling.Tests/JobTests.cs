using System.Diagnostics;
using Xunit;

namespace DTUScaling.Tests;

/// <summary>
/// Each test runs the built DTUScaling.exe under mono through stubs/start.sh, against the stand-ins
/// and in a fresh folder, at a faked date and hour; it reads what the program printed, the stand-in's
/// log with the tier it holds at the end, and the drafts saved.
/// </summary>
public class JobTests
{
    private static string Run(string tier, string date, string? aadPassword = null)
    {
        var top = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(top, "DTUScaling.slnx")))
            top = Path.GetDirectoryName(top)!;
        var start = new ProcessStartInfo("bash", [Path.Combine(top, "stubs", "start.sh"), tier, date])
        {
            RedirectStandardOutput = true,
        };
        start.Environment["TZ"] = "UTC";
        start.Environment["LC_ALL"] = "C";
        if (aadPassword != null)
            start.Environment["AAD_PASSWORD"] = aadPassword;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Theory]
    [InlineData("2026-12-14 10:00:00", "12/14/2026")] // Monday
    [InlineData("2026-12-19 02:30:00", "12/19/2026")] // Saturday, hour 2
    public void S4IsLoweredToS3OnAnyDayAndHour(string date, string day)
    {
        var output = Run("S4", date);
        Assert.Contains("OpDb: S4 -> S3", output);
        Assert.Contains("OpDb is at S3", output);
        Assert.Contains("To: scaling.alerts@mail.example\r\nCC: dba.one@company.example;dba.two@company.example\r\n"
            + "Subject: DTU Scaling to S3 " + day, output);
    }

    [Fact]
    public void S3IsRaisedToS4OnAWeekdayOutsideHourTwo()
    {
        var output = Run("S3", "2026-12-16 14:00:00"); // Wednesday
        Assert.Contains("OpDb: S3 -> S4", output);
        Assert.Contains("OpDb is at S4", output);
        Assert.Contains("Subject: DTU Scaling to S4 12/16/2026", output);
    }

    [Theory]
    [InlineData("2026-12-19 10:00:00")] // Saturday
    [InlineData("2026-12-20 10:00:00")] // Sunday
    [InlineData("2026-12-14 02:30:00")] // Monday, hour 2
    public void S3IsLeftAloneAtTheWeekendAndInHourTwo(string date)
    {
        var output = Run("S3", date);
        Assert.Contains("Access token acquired.", output);
        Assert.DoesNotContain("->", output);
        Assert.Contains("OpDb is at S3", output);
        Assert.DoesNotContain("Subject:", output);
    }

    [Fact]
    public void ARefusedSignInEndsTheRunBeforeAnyChange()
    {
        var output = Run("S4", "2026-12-14 10:00:00", aadPassword: "another password");
        Assert.Contains("sign-in refused for scaling.user@tenant.example", output);
        Assert.DoesNotContain("Access token acquired.", output);
        Assert.Contains("OpDb is at S4", output);
        Assert.DoesNotContain("Subject:", output);
    }
}
