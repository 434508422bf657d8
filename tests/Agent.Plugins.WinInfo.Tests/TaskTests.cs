/*
 * Runs both tasks end to end through PluginRun: default categories and task labels when no scrape
 * settings are given, the remote host and its required settings, and validation of variables. It
 * also covers how scrapeTimeout text is read and bounds a run, and a category that yields nothing
 * while the others still report. Failures come out of the strategy's Run as exceptions and are
 * checked by type and message.
 */
using Agent.Plugins.WinInfo.Extentions;
using FluentValidation;

namespace Agent.Plugins.WinInfo.Tests;

/// <summary>
/// Both tasks as a whole: defaults, the remote host, validation, the scrape timeout and a failing
/// category.
/// </summary>
public class TaskTests
{
    [Fact]
    public async Task LocalRunWithoutScrapeConfigReportsDefaultCategoriesWithTaskLabels()
    {
        // Lines is called directly, so timestamps and line endings stay; each line must carry
        // instance, then the task's labels, then configItemId, with 7 written as configItemId="7",
        // and end with a value, a timestamp and a line break.
        var lines = await PluginRun.Lines(new PluginTaskBootstrapLocalWinInfo(),
            """{"configItemId": 7, "labels": {"env": "test"}}""");

        Assert.All(lines, line =>
            Assert.Matches(@"^\w+\{.*instance=""HOST1"", env=""test"", configItemId=""7""\} [-\d.E]+ \d+\r?\n$", line));
        var names = lines.Select(line => line[..line.IndexOf('{')]).ToHashSet();
        foreach (var prefix in new[] { "windows_cpu_", "windows_os_physical_memory", "windows_os_info", "windows_net_", "windows_diskdrive_", "windows_logical_disk_" })
            Assert.Contains(names, name => name.StartsWith(prefix));
        // Services and processes are not among the categories scraped by default.
        Assert.DoesNotContain(names, name => name.StartsWith("windows_service_") || name.StartsWith("proc_"));
    }

    [Fact]
    public async Task RemoteRunReadsTheConfiguredHostAndRefusesIncompleteSettings()
    {
        var lines = await PluginRun.Remote("srv01", """{"scrapeCpu": {}}""");
        Assert.NotEmpty(lines);
        Assert.All(lines, line => Assert.Contains("instance=\"SRV01\"", line));

        var remote = new PluginTaskBootstrapRemoteWinInfo();
        // A password is required alongside the username, an empty variables object fails with its
        // own message, and a host with no reachable machine throws.
        var noPassword = await Assert.ThrowsAsync<ValidationException>(() =>
            PluginRun.Lines(remote, """{"wmiConfig": {"host": "srv01", "username": "monitor"}}"""));
        Assert.Contains("You should configure settings for connection to remote WMI.", noPassword.Message);
        var noConfig = await Assert.ThrowsAsync<ValidationException>(() => PluginRun.Lines(remote, "{}"));
        Assert.Equal("WMI connection settings is empty.", noConfig.Message);
        await Assert.ThrowsAnyAsync<Exception>(() => PluginRun.Remote("unknown-host", """{"scrapeCpu": {}}"""));
    }

    [Fact]
    public async Task TaskVariablesAreValidated()
    {
        var noCategory = await Assert.ThrowsAsync<ValidationException>(() => PluginRun.Local("""{"scrapeConfig": {}}"""));
        Assert.Contains("Specify at least one metrics category.", noCategory.Message);
        // A configItemId that is not a number fails with a Json.NET exception.
        await Assert.ThrowsAnyAsync<Newtonsoft.Json.JsonException>(() => PluginRun.Local("""{"configItemId": "abc"}"""));
    }

    /// <summary>
    /// A bare number counts as seconds, m as minutes and ms as milliseconds: 5m gives 5 × 60 000 =
    /// 300 000 ms, while a space before the unit yields null.
    /// </summary>
    [Theory]
    [InlineData("5ms", 5d)]
    [InlineData("5m", 300_000d)]
    [InlineData("5", 5_000d)]
    [InlineData("5 s", null)]
    public void ScrapeTimeoutTextReadsItsUnit(string text, double? milliseconds) =>
        Assert.Equal(milliseconds is null ? null : TimeSpan.FromMilliseconds(milliseconds.Value), text.ToTimeSpan());

    [Theory]
    [InlineData("0ms", false)]
    [InlineData("never", true)]
    public async Task ScrapeTimeoutBoundsTheRun(string scrapeTimeout, bool expectLines)
    {
        // A zero timeout ends the run with no lines, while text that is not a duration, such as
        // never, does not cut the run short.
        var lines = await PluginRun.Local($$"""{"scrapeTimeout": "{{scrapeTimeout}}", "scrapeConfig": {"scrapeCpu": {} } }""");
        Assert.Equal(expectLines, lines.Count > 0);
    }

    [Fact]
    public async Task ACategoryWhoseClassIsMissingLeavesTheOtherCategories()
    {
        // On srv01 the disk drive category yields no lines, yet the run does not throw and the CPU
        // lines still come.
        var lines = await PluginRun.Remote("srv01", """{"scrapeCpu": {}, "scrapeDisk": {}}""");
        Assert.Contains(lines, line => line.StartsWith("windows_cpu_time_total"));
        Assert.DoesNotContain(lines, line => line.StartsWith("windows_diskdrive"));
    }
}
