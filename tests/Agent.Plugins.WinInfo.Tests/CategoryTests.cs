/*
 * Checks each metric category on its own: every test runs the local or remote task with one
 * category in its scrape settings. It then compares the returned lines, with timestamps removed by
 * PluginRun, against the values the test machines give. The instance label is the machine's own
 * name, HOST1 for localhost and SRV01 for srv01. Most tests compare whole sequences, so they fix
 * the order of lines as well as their text.
 */
namespace Agent.Plugins.WinInfo.Tests;

/// <summary>
/// One category a test, each run through the local task with only that category configured.
/// </summary>
public class CategoryTests
{
    [Fact]
    public async Task CpuReportsSecondsPerCoreAndModeWithoutTotal()
    {
        // Category options such as configItemComponent become labels placed before instance on
        // every line; of the ten lines, core 0's five modes come first in the order shown, and the
        // _Total counter instance is left out.
        var lines = await PluginRun.Local(
            """{"scrapeConfig": {"scrapeCpu": {"configItemComponent": "cpu", "configItemComponentSlot": "s1"}}}""");

        Assert.Equal(10, lines.Count);
        Assert.DoesNotContain(lines, line => line.Contains("_Total"));
        Assert.Equal(
        [
            """windows_cpu_time_total{core="0", mode="user", configItemComponent="cpu", configItemComponentSlot="s1", instance="HOST1"} 2.5""",
            """windows_cpu_time_total{core="0", mode="privileged", configItemComponent="cpu", configItemComponentSlot="s1", instance="HOST1"} 4""",
            """windows_cpu_time_total{core="0", mode="interrupt", configItemComponent="cpu", configItemComponentSlot="s1", instance="HOST1"} 3""",
            """windows_cpu_time_total{core="0", mode="idle", configItemComponent="cpu", configItemComponentSlot="s1", instance="HOST1"} 2""",
            """windows_cpu_time_total{core="0", mode="dpc", configItemComponent="cpu", configItemComponentSlot="s1", instance="HOST1"} 1""",
        ], lines.Take(5));
    }

    [Fact]
    public async Task MemoryReportsFourMetricsInBytes()
    {
        // An empty category object still switches the category on; the four memory lines carry no
        // label but instance.
        var lines = await PluginRun.Local("""{"scrapeConfig": {"scrapeMemory": {}}}""");

        Assert.Equal(
        [
            """windows_os_physical_memory_free_bytes{instance="HOST1"} 1048576""",
            """windows_os_virtual_memory_free_bytes{instance="HOST1"} 524288""",
            """windows_os_virtual_memory_bytes{instance="HOST1"} 2097152""",
            """windows_cs_physical_memory_bytes{instance="HOST1"} 4096""",
        ], lines);
    }

    [Theory]
    [InlineData("localhost", """product="Windows 10 Pro", version="10.0.19045", domain="WORKGROUP", hostname="HOST1", fqdn="HOST1", instance="HOST1" """)]
    [InlineData("srv01", """product="Windows Server 2022", version="10.0.20348", domain="corp.local", hostname="SRV01", fqdn="SRV01.corp.local", instance="SRV01" """)]
    public async Task OsInfoGivesTheDomainInFqdnOnlyOutsideAWorkgroup(string host, string labels)
    {
        // Remote takes the category object unwrapped and places it under scrapeConfig itself.
        var lines = await PluginRun.Remote(host, """{"scrapeOsInfo": {}}""");

        // Each label string ends with a space so the raw literal does not close straight after a
        // quote, and TrimEnd drops it; HOST1 in WORKGROUP gets its bare hostname as fqdn, while
        // SRV01 in corp.local gets SRV01.corp.local.
        Assert.Equal(["windows_os_info{" + labels.TrimEnd() + "} 1"], lines);
    }

    [Fact]
    public async Task NetworkFiltersAdaptersByNameAndReportsBandwidthInBytes()
    {
        // Include ^Ethernet with exclude 2$ leaves only Ethernet 1, which yields six lines.
        var lines = await PluginRun.Local(
            """{"scrapeConfig": {"scrapeNetwork": {"nicIncludeRegex": "^Ethernet", "nicExcludeRegex": "2$"}}}""");

        Assert.Equal(6, lines.Count);
        Assert.All(lines, line => Assert.Contains("nic=\"Ethernet 1\"", line));
        Assert.Contains("""windows_net_current_bandwidth_bytes{nic="Ethernet 1", instance="HOST1"} 125000000""", lines);

        // No include pattern sets no filter: only the exclude pattern drops an adapter.
        lines = await PluginRun.Local(
            """{"scrapeConfig": {"scrapeNetwork": {"nicIncludeRegex": null, "nicExcludeRegex": "2$"}}}""");
        // Twelve lines at six an adapter make two adapters, Wi-Fi among them.
        Assert.Equal(12, lines.Count);
        Assert.Contains(lines, line => line.Contains("nic=\"Wi-Fi\""));
    }

    [Fact]
    public async Task DiskReportsInfoAndOneHotStatusForFilteredDrives()
    {
        // An empty include pattern lets every drive name through, and exclude 1$ drops names
        // ending in 1, leaving PHYSICALDRIVE0.
        var lines = await PluginRun.Local(
            """{"scrapeConfig": {"scrapeDisk": {"nameIncludeRegex": "", "nameExcludeRegex": "1$"}}}""");

        // Status is one-hot over five values in a fixed order: only the drive's own status, here
        // Degraded, gets 1 and the others get 0.
        Assert.Equal(
        [
            """windows_diskdrive_info{caption="Disk A", device_id="PHYSICALDRIVE0", model="Model A", name="PHYSICALDRIVE0", instance="HOST1"} 1""",
            """windows_diskdrive_status{status="OK", name="PHYSICALDRIVE0", instance="HOST1"} 0""",
            """windows_diskdrive_status{status="Error", name="PHYSICALDRIVE0", instance="HOST1"} 0""",
            """windows_diskdrive_status{status="Degraded", name="PHYSICALDRIVE0", instance="HOST1"} 1""",
            """windows_diskdrive_status{status="Pred Fail", name="PHYSICALDRIVE0", instance="HOST1"} 0""",
            """windows_diskdrive_status{status="Unknown", name="PHYSICALDRIVE0", instance="HOST1"} 0""",
        ], lines);
    }

    [Fact]
    public async Task LogicalDiskJoinsVolumesWithTheirPerfRowsByName()
    {
        // The name and type patterns leave only C:, whose size and free space come first, followed
        // by its six performance counters matched to the volume by name.
        var lines = await PluginRun.Local(
            """{"scrapeConfig": {"scrapeLogicalDisk": {"nameIncludeRegex": "^[CD]:", "typeIncludeRegex": "", "typeExcludeRegex": "FAT"}}}""");

        Assert.Equal(
        [
            """windows_logical_disk_size_bytes{volume="C:", instance="HOST1"} 104857600""",
            """windows_logical_disk_free_bytes{volume="C:", instance="HOST1"} 41943040""",
            """windows_logical_disk_requests_queued{volume="C:", instance="HOST1"} 3""",
            """windows_logical_disk_avg_read_requests_queued{volume="C:", instance="HOST1"} 0.5""",
            """windows_logical_disk_avg_write_requests_queued{volume="C:", instance="HOST1"} 1.5""",
            """windows_logical_disk_write_seconds_total{volume="C:", instance="HOST1"} 5""",
            """windows_logical_disk_writes_total{volume="C:", instance="HOST1"} 22""",
            """windows_logical_disk_reads_total{volume="C:", instance="HOST1"} 11""",
        ], lines);
    }

    [Fact]
    public async Task ServiceReportsEscapedInfoAndOneHotStateAndStartMode()
    {
        var lines = await PluginRun.Local("""{"scrapeConfig": {"scrapeServices": {"nameIncludeRegex": " ", "nameExcludeRegex": "Spooler"}}}""");

        // One service remains: one info line, eight state lines and five start-mode lines, with
        // exactly one state and one start mode set to 1.
        Assert.Equal(1 + 8 + 5, lines.Count);
        // Label values escape backslash and double quote, so the raw literal holds NT
        // AUTHORITY\\LocalService and Windows \"Update\" exactly as they are written to the line.
        Assert.Equal("""windows_service_info{pid="1432", user="NT AUTHORITY\\LocalService", dispname="Windows \"Update\"", name="wuauserv", instance="HOST1"} 1""", lines[0]);
        Assert.Equal("""windows_service_state{state="running", name="wuauserv", instance="HOST1"} 1""",
            Assert.Single(lines, line => line.StartsWith("windows_service_state") && line.EndsWith("} 1")));
        Assert.Equal("""windows_service_start_mode{start_mode="auto", name="wuauserv", instance="HOST1"} 1""",
            Assert.Single(lines, line => line.StartsWith("windows_service_start_mode") && line.EndsWith("} 1")));
    }

    [Fact]
    public async Task ProcessCountsCommandLineMatchesAndReportsPerfForEveryInstanceOfTheName()
    {
        // The configured name app.exe with cmdLine --worker feeds proc_state and proc_num, where 2
        // counts only processes whose command line matches.
        var lines = await PluginRun.Local(
            """{"scrapeConfig": {"scrapeProcesses": {"configs": [{"name": "app.exe", "cmdLine": "--worker"}]}}}""");

        // Performance lines are named by counter instance without .exe, app and app#1; memory and
        // thread counts list both instances, while proc_cpu_seconds_total, proc_open_filedesc and
        // proc_uptime list only app.
        Assert.Equal(
        [
            """proc_state{name="app.exe", state="Running", instance="HOST1"} 3""",
            """proc_state{name="app.exe", state="Suspended", instance="HOST1"} 5""",
            """proc_num{name="app.exe", instance="HOST1"} 2""",
            """proc_cpu_seconds_total{name="app", instance="HOST1"} 1.5""",
            """proc_memory_bytes{name="app", instance="HOST1"} 100""",
            """proc_memory_bytes{name="app#1", instance="HOST1"} 200""",
            """proc_num_threads{name="app", instance="HOST1"} 4""",
            """proc_num_threads{name="app#1", instance="HOST1"} 2""",
            """proc_open_filedesc{name="app", instance="HOST1"} 9""",
            """proc_uptime{name="app", instance="HOST1"} 60""",
        ], lines);
    }
}
