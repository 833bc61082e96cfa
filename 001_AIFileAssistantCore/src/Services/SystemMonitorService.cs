/*
 * Collects machine-wide resource readings for display: fixed hardware facts, a point-in-time
 * snapshot of CPU, memory, system-disk and network usage, a list of the largest processes by
 * working set, and process termination. CPU and network figures are rates. Each call compares the
 * current counters with a baseline that the previous call left in static fields, then replaces
 * that baseline. The first call therefore reports CPU as unavailable and network speed as zero.
 * The baselines are static, so every instance shares them. Per-process CPU works the same way
 * through a PID-keyed dictionary that GetTopProcesses prunes on each pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 本地系统监控服务：采集 CPU / 内存 / 磁盘 / 网络实时数据，扫描 Top 进程，执行结束进程。
/// 采样基于 System.Diagnostics、GC、DriveInfo 与 NetworkInterface。
/// </summary>
public class SystemMonitorService
{
    /// <summary>
    /// Network byte totals from the previous snapshot. They stay zero until the first successful
    /// read, and that zero is what suppresses a rate on that first read.
    /// </summary>
    private static long _lastBytesSent;
    private static long _lastBytesReceived;
    /// <summary>
    /// CPU counter sample from the previous snapshot, read and replaced only under CpuGate; null
    /// until the first successful sample.
    /// </summary>
    private static CpuTimeSample? _lastCpuSample;
    private static DateTime _lastNetworkSample = DateTime.UtcNow;
    private static readonly object CpuGate = new();
    /// <summary>
    /// Serializes reading the network counters and replacing their baseline in the same way.
    /// </summary>
    private static readonly object NetworkGate = new();
    /// <summary>
    /// Per-PID baseline of total processor time and the moment it was taken, which GetTopProcesses
    /// uses to turn cumulative CPU time into a percentage between two calls. It is a concurrent
    /// dictionary, so simultaneous calls can update it without a lock.
    /// </summary>
    private static readonly ConcurrentDictionary<int, (TimeSpan cpuTime, DateTime sampleTime)> ProcessCpuSamples = new();

    /// <summary>
    /// The CPU name is the PROCESSOR_IDENTIFIER variable, or the text "CPU" when that is unset,
    /// with the logical core count appended.
    /// </summary>
    public SystemHardwareInfo FetchHardwareInfo()
    {
        var logicalCores = Environment.ProcessorCount;
        var osDesc = RuntimeInformation.OSDescription;
        var cpuIdent = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "CPU";
        var cpuName = $"{cpuIdent} ({logicalCores} 核心)";

        // 优先尝试读取物理内存，失败时退化到 GC 总可用量
        var mem = SystemMetrics.TryReadMemory();
        var total = mem?.TotalBytes ?? GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // Clamps a negative value from either source to zero, so negative memory is never
        // reported.
        if (total <= 0)
        {
            total = 0;
        }

        return new SystemHardwareInfo(
            MachineName: Environment.MachineName,
            OsVersion: osDesc,
            CpuName: cpuName,
            CoreCount: logicalCores,
            TotalPhysicalMemoryBytes: total,
            Architecture: RuntimeInformation.OSArchitecture.ToString()
        );
    }

    /// <summary>
    /// Runs the blocking reads on the thread pool. Each section is independent: a missing reading
    /// leaves that section at zero while the others still report.
    /// </summary>
    public async Task<SystemResourceSnapshot> FetchSnapshotAsync()
    {
        return await Task.Run(() =>
        {
            // ----------------- CPU -----------------
            var cpuPercent = 0.0;
            var cpuAvailable = false;
            // A percentage needs two samples. The first successful call only stores a baseline and
            // returns 0 with CpuAvailable false. Later calls measure the interval since the
            // previous call.
            var sample = SystemMetrics.TryReadCpuSample();
            if (sample != null)
            {
                // Comparing and replacing the baseline under one lock keeps two concurrent
                // snapshots from both measuring against the same old sample.
                lock (CpuGate)
                {
                    if (_lastCpuSample != null)
                    {
                        cpuPercent = SystemMetrics.ComputeCpuUsage(_lastCpuSample.Value, sample.Value);
                        cpuAvailable = true;
                    }
                    _lastCpuSample = sample;
                }
            }

            // ----------------- 内存 -----------------
            var memory = SystemMetrics.TryReadMemory();
            long totalMem = memory?.TotalBytes ?? 0;
            long usedMem = memory?.UsedBytes ?? 0;
            double memPercent = totalMem > 0
                ? ((double)usedMem / totalMem) * 100.0
                : 0;

            // ----------------- 系统盘 -----------------
            long totalDisk = 0;
            long usedDisk = 0;
            double diskPercent = 0;
            try
            {
                var drives = DriveInfo.GetDrives().Where(d => d.IsReady).ToArray();
                var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // The system drive letter is the first character of the Windows folder path. When
                // that path is empty, C is assumed. If no ready drive matches, the first ready
                // drive is used.
                var systemDriveLetter = string.IsNullOrEmpty(windowsDir) ? "C" : windowsDir.Substring(0, 1);

                var systemDrive = drives.FirstOrDefault(d =>
                    string.Equals(d.Name.Substring(0, 1), systemDriveLetter, StringComparison.OrdinalIgnoreCase))
                                  ?? drives.FirstOrDefault();

                if (systemDrive != null)
                {
                    totalDisk = systemDrive.TotalSize;
                    usedDisk = systemDrive.TotalSize - systemDrive.TotalFreeSpace;
                }
            }
            catch { }
            // A zero total size gives 0% instead of a division by zero.
            diskPercent = totalDisk > 0 ? ((double)usedDisk / totalDisk) * 100.0 : 0;

            // ----------------- 网络（实时速率） -----------------
            long netSend = 0;
            long netRecv = 0;
            lock (NetworkGate)
            {
                try
                {
                    long currentSent = 0;
                    long currentReceived = 0;

                    // Sums IPv4 counters over every interface that is up, excluding loopback, so
                    // the speeds cover all active adapters together.
                    var nics = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(ni =>
                            ni.OperationalStatus == OperationalStatus.Up &&
                            ni.NetworkInterfaceType != NetworkInterfaceType.Loopback);

                    foreach (var ni in nics)
                    {
                        var stats = ni.GetIPv4Statistics();
                        currentSent += stats.BytesSent;
                        currentReceived += stats.BytesReceived;
                    }

                    var now = DateTime.UtcNow;
                    var secondsPassed = (now - _lastNetworkSample).TotalSeconds;

                    // A rate is reported only when a baseline exists and it is more than 0.3 s
                    // old; otherwise the speeds stay 0, but the baseline is still refreshed.
                    // Example: 3,000,000 more bytes received over 2 s gives 1,500,000 B/s.
                    if (secondsPassed > 0.3 && _lastBytesSent > 0)
                    {
                        // Math.Max drops negative rates, which appear when the summed counters
                        // shrink, for instance when an adapter stops being up between calls.
                        netSend = (long)Math.Max(0, (currentSent - _lastBytesSent) / secondsPassed);
                        netRecv = (long)Math.Max(0, (currentReceived - _lastBytesReceived) / secondsPassed);
                    }

                    _lastBytesSent = currentSent;
                    _lastBytesReceived = currentReceived;
                    _lastNetworkSample = now;
                }
                catch { }
            }

            // Percentages are rounded to one decimal. Timestamp is local time, while the sampling
            // intervals above use UTC.
            return new SystemResourceSnapshot(
                CpuUsagePercent: Math.Round(cpuPercent, 1),
                MemoryUsedBytes: usedMem,
                MemoryTotalBytes: totalMem,
                MemoryUsagePercent: Math.Round(memPercent, 1),
                DiskUsedBytes: usedDisk,
                DiskTotalBytes: totalDisk,
                DiskUsagePercent: Math.Round(diskPercent, 1),
                NetworkUploadSpeedBps: netSend,
                NetworkDownloadSpeedBps: netRecv,
                Timestamp: DateTime.Now,
                CpuAvailable: cpuAvailable
            );
        });
    }

    /// <summary>
    /// Returns at most count processes, largest working set first; the CPU figure is not the sort
    /// key. Any failure while enumerating returns an empty list.
    /// </summary>
    public IReadOnlyList<ProcessResourceInfo> GetTopProcesses(int count = 10)
    {
        try
        {
            var now = DateTime.UtcNow;
            var list = new List<ProcessResourceInfo>();
            var seen = new HashSet<int>();

            foreach (var p in Process.GetProcesses())
            {
                // The PID is recorded before any property access, so a process whose details
                // cannot be read does not have its existing baseline pruned.
                seen.Add(p.Id);
                try
                {
                    // CPU 使用率指标 (已使用采样差值计算)
                    var cpuUsage = 0.0;
                    // A process seen for the first time gets 0. After that, usage is the processor
                    // time gained, divided by the elapsed wall time and by the core count.
                    // Example: 200 ms of CPU over 1 s on 4 cores gives 200 / 1000 / 4 × 100 = 5%.
                    if (ProcessCpuSamples.TryGetValue(p.Id, out var prev))
                    {
                        var cpuDelta = p.TotalProcessorTime - prev.cpuTime;
                        var timeDelta = (now - prev.sampleTime).TotalSeconds;
                        if (timeDelta > 0.05 && cpuDelta.TotalMilliseconds > 0)
                        {
                            // 归一化到 0 ~ 100%（按核心数）
                            cpuUsage = Math.Round(Math.Clamp(
                                (cpuDelta.TotalMilliseconds / (timeDelta * 1000.0)) / Environment.ProcessorCount * 100.0,
                                0,
                                100), 1);
                        }
                    }
                    // The baseline is replaced on every pass, so the next call measures only the
                    // time since this one.
                    ProcessCpuSamples[p.Id] = (p.TotalProcessorTime, now);

                    // 描述 / 厂商信息
                    var desc = "";
                    var vendor = "";
                    string? path = null;
                    try
                    {
                        // MainModule can throw for protected processes; that only blanks the
                        // description, vendor and path, and the process is still listed.
                        var module = p.MainModule;
                        desc = module?.FileVersionInfo?.FileDescription ?? "";
                        vendor = module?.FileVersionInfo?.CompanyName ?? "";
                        path = module?.FileName;
                    }
                    catch { }

                    list.Add(new ProcessResourceInfo(
                        p.Id,
                        p.ProcessName,
                        p.WorkingSet64,
                        cpuUsage,
                        desc,
                        vendor,
                        path));
                }
                catch
                {
                    // 访问受限的进程，跳过
                }
                finally
                {
                    // Each Process object from GetProcesses is disposed, whether or not it was
                    // listed.
                    p.Dispose();
                }
            }

            // 清除已不存在的 PID
            foreach (var pid in ProcessCpuSamples.Keys.Where(pid => !seen.Contains(pid)).ToList())
            {
                // Removes baselines for PIDs absent from this pass, so exited processes do not
                // accumulate and a PID reused later starts without an old baseline.
                ProcessCpuSamples.TryRemove(pid, out _);
            }

            return list
                .OrderByDescending(p => p.WorkingSetBytes)
                .Take(count)
                .ToList();
        }
        catch
        {
            return Array.Empty<ProcessResourceInfo>();
        }
    }

    /// <summary>
    /// Kills the process together with all its descendants. Any exception, such as an unknown PID
    /// or denied access, returns false.
    /// </summary>
    public bool TerminateProcess(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.Kill(entireProcessTree: true);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
