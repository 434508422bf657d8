/*
 * Turns WMI process objects into WindowsProcessInfo values, one per non-null object. Win32_Process
 * objects supply the execution state and the command line.
 * Win32_PerfFormattedData_PerfProc_Process objects supply the CPU, memory, thread, I/O, handle and
 * elapsed-time counters. Name is read from both classes, and joining the two views of one process
 * is left to the caller.
 */
using WmiLight;

namespace Agent.Plugins.WinInfo.Parsers;

internal class WinProcessParser
{
    public static IEnumerable<WindowsProcessInfo> Parse(IEnumerable<WmiObject> instances)
    {
        var parsed = new List<WindowsProcessInfo>(instances.Count());

        foreach (var instance in instances)
        {
            if (instance is not null)
            {
                parsed.Add(new WindowsProcessInfo(instance));
            }
        }

        return parsed;
    }

    public readonly struct WindowsProcessInfo
    {
        public string? Name { get; }

        public string? CommandLine { get; }

        public ushort ExecutionState { get; }

        public ulong PercentProcessorTime { get; }

        public ulong WorkingSetPrivate { get; }

        public uint ThreadCount { get; }

        public ulong IOReadBytesPerSec { get; }

        public ulong IOWriteBytesPerSec { get; }

        public uint HandleCount { get; }

        public ulong ElapsedTime { get; }

        public WindowsProcessInfo(WmiObject instance)
        {
            // The counters are not nullable, so a field that this object's class does not supply
            // reads as 0, just like a real zero reading; only CommandLine and Name can be null.
            CommandLine = null;
            ExecutionState = 0;
            PercentProcessorTime = 0;
            WorkingSetPrivate = 0;
            ThreadCount = 0;
            IOReadBytesPerSec = 0;
            IOWriteBytesPerSec = 0;
            HandleCount = 0;
            ElapsedTime = 0;

            // Name has no fallback, so it may be null. The two classes also name the same process
            // differently, for example "notepad.exe" from Win32_Process and "notepad" from the
            // performance class.
            Name = instance.GetPropertyValue<string>("Name");

            if (instance.Class == "Win32_Process")
            {
                ExecutionState = instance.GetPropertyValue<ushort>("ExecutionState");
                CommandLine = instance.GetPropertyValue<string>("CommandLine");
            }

            if (instance.Class == "Win32_PerfFormattedData_PerfProc_Process")
            {
                PercentProcessorTime = instance.GetPropertyValue<ulong>("PercentProcessorTime");
                WorkingSetPrivate = instance.GetPropertyValue<ulong>("WorkingSetPrivate");
                ThreadCount = instance.GetPropertyValue<uint>("ThreadCount");
                IOReadBytesPerSec = instance.GetPropertyValue<ulong>("IOReadBytesPerSec");
                IOWriteBytesPerSec = instance.GetPropertyValue<ulong>("IOWriteBytesPerSec");
                HandleCount = instance.GetPropertyValue<uint>("HandleCount");
                ElapsedTime = instance.GetPropertyValue<ulong>("ElapsedTime");
            }
        }
    }
}
