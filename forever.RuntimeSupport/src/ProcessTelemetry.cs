/*
 * Samples CPU and memory of the current process and exposes them, with fixed identity values, as a
 * name-to-double metrics map. Call Sample periodically before Metrics. The first successful Sample
 * only sets the CPU baseline, so CPU percent appears from the second one on. A failed sample
 * clears the process figures and restarts the baseline.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace forever.RuntimeSupport;

/// <summary>Samples process CPU and memory figures for diagnostics metrics.</summary>
public sealed class ProcessTelemetry : IDisposable
{
    /// <summary>
    /// Random per process: 52 bits of a new Guid with the low bit forced to 1, so the value is
    /// never zero and is held exactly by the double in Metrics.
    /// </summary>
    public static readonly long InstanceId =
        BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & 0x000F_FFFF_FFFF_FFFFL | 1L;
    /// <summary>
    /// Derived from a SHA-256 of the machine name, so processes on the same machine report the same
    /// value.
    /// </summary>
    public static readonly long NodeId = NodeIdentity();
    public static readonly int ProcessId = Process.GetCurrentProcess().Id;
    public static readonly int LogicalProcessors = Environment.ProcessorCount;
    private readonly Process process = Process.GetCurrentProcess();
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    private double previousSeconds;
    private double previousCpuSeconds;
    private bool hasBaseline;

    public double? CpuPercent { get; private set; }
    public long? WorkingSetBytes { get; private set; }
    public long? PrivateBytes { get; private set; }
    public long? VirtualBytes { get; private set; }
    public long ManagedBytes { get; private set; }
    public double SampleIntervalSeconds { get; private set; }

    public void Sample()
    {
        // A failed sample must never report stale values.
        ManagedBytes = GC.GetTotalMemory(false);
        try
        {
            process.Refresh();
            double seconds = elapsed.Elapsed.TotalSeconds;
            double cpuSeconds = process.TotalProcessorTime.TotalSeconds;
            // Example: CPU time growing by 2 s over 1 s of wall time on 4 logical processors gives
            // 2 / 1 / 4 * 100 = 50 percent.
            SampleIntervalSeconds = hasBaseline ? seconds - previousSeconds : 0d;
            CpuPercent = hasBaseline ? NormalizeCpu(cpuSeconds - previousCpuSeconds,
                SampleIntervalSeconds, LogicalProcessors) : null;
            previousSeconds = seconds;
            previousCpuSeconds = cpuSeconds;
            hasBaseline = true;
            WorkingSetBytes = process.WorkingSet64;
            PrivateBytes = process.PrivateMemorySize64;
            VirtualBytes = process.VirtualMemorySize64;
        }
        catch (Exception exception) when (exception is InvalidOperationException ||
            exception is NotSupportedException || exception is Win32Exception ||
            exception is SecurityException)
        {
            // Clearing hasBaseline makes the next successful sample start a new interval instead
            // of measuring across the failure.
            CpuPercent = null; WorkingSetBytes = null; PrivateBytes = null;
            VirtualBytes = null; SampleIntervalSeconds = 0d; hasBaseline = false;
        }
    }

    public Dictionary<string, double> Metrics()
    {
        Dictionary<string, double> metrics = new Dictionary<string, double>
        {
            ["process_instance"] = InstanceId,
            ["process_node"] = NodeId,
            ["process_pid"] = ProcessId,
            ["process_cpus"] = LogicalProcessors,
            ["process_interval_s"] = SampleIntervalSeconds,
            ["process_managed_bytes"] = ManagedBytes
        };
        // Optional figures are left out rather than sent as zero, so a missing key means the value
        // is unknown.
        if (CpuPercent.HasValue) metrics["process_cpu_percent"] = CpuPercent.Value;
        if (WorkingSetBytes.HasValue) metrics["process_rss_bytes"] = WorkingSetBytes.Value;
        if (PrivateBytes.HasValue) metrics["process_private_bytes"] = PrivateBytes.Value;
        if (VirtualBytes.HasValue) metrics["process_virtual_bytes"] = VirtualBytes.Value;
        return metrics;
    }

    private static long NodeIdentity()
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
            // Fits exactly in a double.
            return BitConverter.ToInt64(digest, 0) & 0x000F_FFFF_FFFF_FFFFL;
        }
    }

    public static double? NormalizeCpu(double cpuSeconds, double wallSeconds, int logicalProcessors)
    {
        // The negated comparison also rejects a NaN CPU time, and results are capped at 100.
        if (!(cpuSeconds >= 0) || !(wallSeconds > 0) || logicalProcessors <= 0) return null;
        return Math.Min(100, cpuSeconds / wallSeconds / logicalProcessors * 100);
    }

    public void Dispose() => process.Dispose();
}
