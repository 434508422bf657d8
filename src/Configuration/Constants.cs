/*
 * Gathers, as compile-time string constants, the settings shared across the plugin: a scrape
 * timeout of "10s", the local host name, the WMI namespace root\cimv2, a result key, metric
 * category names, per-category metric names and the label names for metric requests. The nested
 * static classes only group names, so each value is read by fully qualified member access.
 * Changing any string value changes the names that match or are emitted at runtime, not just an
 * identifier.
 */
namespace Agent.Plugins.WinInfo.Configuration
{
    /// <summary>
    /// Known constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Main metrics timeout.
        /// </summary>
        public const string ScrapeTimeout = "10s";

        /// <summary>
        /// "Localhost" name. 
        /// </summary>
        public const string Localhost = "localhost";

        /// <summary>
        /// WMI namespace which is used in connection string.
        /// </summary>
        public const string WmiNamespace = @"root\cimv2";

        public const string ResultMetricsKey = "metrics";

        /// <summary>
        /// Metric categories collection.
        /// </summary>
        public static class MetricCategories
        {
            /// <summary>
            /// Category values are plain case-sensitive strings. LogicalDisk is the only camelCase
            /// value, "logicalDisk", so any exact-match lookup must use that spelling.
            /// </summary>
            public const string Cpu = "cpu";
            public const string Memory = "memory";
            public const string Os = "os";
            public const string Network = "network";
            public const string Disk = "disk";
            public const string LogicalDisk = "logicalDisk";
            public const string Service = "service";
            public const string Process = "process";
        }

        /// <summary>
        /// Metric names constants.
        /// </summary>
        public static class MetricNames
        {
            public static class Windows
            {
                public static class CpuMetrics
                {
                    /// <summary>
                    /// Metric names follow the Prometheus style: lowercase, underscore-separated,
                    /// with a "_total" suffix on counters and "_bytes" on byte quantities.
                    /// </summary>
                    public const string TimeTotal = "windows_cpu_time_total";
                }

                public static class DiskMetrics
                {
                    public const string Info = "windows_diskdrive_info";
                    public const string Status = "windows_diskdrive_status";
                }

                public static class LogicalDiskMetrics
                {
                    /// <summary>
                    /// Both values end in "_bytes", so they are sizes in bytes rather than
                    /// percentages.
                    /// </summary>
                    public const string Size = "windows_logical_disk_size_bytes";
                    public const string Free = "windows_logical_disk_free_bytes";
                    public const string RequestsEnq = "windows_logical_disk_requests_queued";
                    public const string ReadRequestsAvgEnq = "windows_logical_disk_avg_read_requests_queued";
                    public const string WriteRequestsAvgEnq = "windows_logical_disk_avg_write_requests_queued";
                    public const string WriteSecondsTotal = "windows_logical_disk_write_seconds_total";
                    public const string WritesTotal = "windows_logical_disk_writes_total";
                    public const string ReadsTotal = "windows_logical_disk_reads_total";
                }

                public static class MemoryMetrics
                {
                    /// <summary>
                    /// The memory group mixes three prefixes, "windows_os_", "windows_memory_" and
                    /// "windows_cs_". The grouping here is by category, not by name prefix, so
                    /// prefixes must not be unified without renaming the emitted series.
                    /// </summary>
                    public const string PhysicalMemoryFree = "windows_os_physical_memory_free_bytes";
                    public const string VirtualMemory = "windows_os_virtual_memory_bytes";
                    public const string VirtualMemoryFree = "windows_os_virtual_memory_free_bytes";
                    public const string TransitionFaults = "windows_memory_transition_faults_total";
                    public const string TotalPhysicalMemory = "windows_cs_physical_memory_bytes";
                }

                public static class NetworkMetrics
                {
                    public const string PacketsReceivedErrors = "windows_net_packets_received_errors_total";
                    /// <summary>
                    /// Unlike the two error counters, PacketsReceived, PacketsSent and Bytes have
                    /// no "_total" suffix. Adding one would change the series name that consumers
                    /// see.
                    /// </summary>
                    public const string PacketsReceived = "windows_net_packets_received";
                    public const string PacketsOutboundErrors = "windows_net_packets_outbound_errors_total";
                    public const string PacketsSent = "windows_net_packets_sent";
                    public const string Bytes = "windows_net_bytes";
                    public const string BandwidthBytes = "windows_net_current_bandwidth_bytes";
                }

                public static class OsMetrics
                {
                    public const string Info = "windows_os_info";
                }

                public static class ProcessMetrics
                {
                    /// <summary>
                    /// Process metrics use the "proc_" prefix instead of "windows_", although they
                    /// sit under the Windows class.
                    /// </summary>
                    public const string Cpu = "proc_cpu_seconds_total";
                    public const string Memory = "proc_memory_bytes";
                    public const string Count = "proc_num";
                    public const string ThreadsCount = "proc_num_threads";
                    public const string State = "proc_state";
                    public const string ReadBytesTotal = "proc_read_bytes_total";
                    public const string WriteBytesTotal = "proc_write_bytes_total";
                    public const string FilesCount = "proc_open_filedesc";
                    public const string Uptime = "proc_uptime";
                }

                public static class ServiceMetrics
                {
                    /// <summary>
                    /// Three separate names for services, info, start mode and state, each with the
                    /// "windows_service_" prefix.
                    /// </summary>
                    public const string Info = "windows_service_info";
                    public const string StartMode = "windows_service_start_mode";
                    public const string State = "windows_service_state";
                }
                
            }
        }

        /// <summary>
        /// Labels which are mapped from task parameter in key-value dictionary.
        /// </summary>
        public static class MetricsRequestLabels
        {
            /// <summary>
            /// These are label names, not values. ConfigItemComponent and ConfigItemComponentSlot
            /// hold label names too, even though they lack the "LabelName" suffix. Like
            /// "configItemId", they are camelCase, so they differ from the lowercase "instance".
            /// </summary>
            public const string InstanceLabelName = "instance";
            public const string ConfigItemIdLabelName = "configItemId";
            public const string ConfigItemComponent = "configItemComponent";
            public const string ConfigItemComponentSlot = "configItemComponentSlot";
        }
    }
}
