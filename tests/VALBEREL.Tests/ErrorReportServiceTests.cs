using VALBEREL.Server;
using VALBEREL.Services;
using Xunit;

namespace VALBEREL.Tests;

[Collection("server")]
public class ErrorReportServiceTests(ServerFixture server)
{
    [Fact]
    public async Task ReportReachesServerOnlyWhenEnabled()
    {
        var id = Guid.NewGuid().ToString("N");
        ErrorReportService.SetEnabled(false);
        ErrorReportService.Report("update", "check_failed", "off " + id, new());
        ErrorReportService.SetEnabled(true);
        ErrorReportService.Report("update", "check_failed", "on " + id, new() { ["current_version"] = "2.0.0", ["has_updater"] = true });

        ErrorReport? report = null;
        for (var i = 0; i < 50 && report == null; i++, await Task.Delay(100))
            report = server.State.ErrorReports.FirstOrDefault(r => r.Message == "on " + id);
        Assert.NotNull(report);
        Assert.Equal(("update", "check_failed", "2.0.0", true),
            (report.Category, report.Code, (string?)report.Context!["current_version"], (bool)report.Context["has_updater"]!));
        Assert.DoesNotContain(server.State.ErrorReports, r => r.Message == "off " + id);
    }
}
