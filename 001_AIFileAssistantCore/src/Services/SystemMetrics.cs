/*
 * Takes whole-machine snapshots on Windows through kernel32, returning null on other systems or
 * when a call fails. CPU usage needs two samples from TryReadCpuSample, passed to ComputeCpuUsage
 * as older then newer; the class keeps no state between calls, so the caller must hold the
 * previous sample. TryReadMemory reads total and used physical memory in one call.
 */
using System.Runtime.InteropServices;

namespace AIFileAssistant.Core.Services;

// 零分配的 CPU 时间快照
public readonly record struct CpuTimeSample(ulong Idle, ulong Kernel, ulong User);

// 系统级快照（CPU/内存）。
public static class SystemMetrics
{
    // GetSystemTimes: all times are expressed using a 100-nanosecond time interval
    private struct FileTime
    {
        public uint Low;
        public uint High;
    }

    /// <summary>
    /// Declared as a class so it is passed by reference; [In, Out] copies the filled fields back
    /// after the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private class MemoryStatusEx
    {
        /// <summary>
        /// GlobalMemoryStatusEx requires dwLength to be set to the structure size before the call.
        /// </summary>
        public uint dwLength = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FileTime idleTime, out FileTime kernelTime, out FileTime userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx buffer);

    // Win32：FILETIME 是 64 位整型拆成低/高 32 位。Kernel+User 是 CPU 总时间，Idle 是空闲窗口。
    // 两次快照之间 (总Δ - 空闲Δ) / 总Δ 就是整机 CPU 占用率。
    public static double ComputeCpuUsage(CpuTimeSample previous, CpuTimeSample current)
    {
        // A counter that goes backwards between samples gives a delta of 0 instead of wrapping
        // around as a ulong.
        ulong idle = current.Idle >= previous.Idle ? current.Idle - previous.Idle : 0;
        ulong kernel = current.Kernel >= previous.Kernel ? current.Kernel - previous.Kernel : 0;
        ulong user = current.User >= previous.User ? current.User - previous.User : 0;

        // Kernel time from GetSystemTimes includes idle time. For example, idle 600, kernel 800
        // and user 200 give total 1000, busy 400 and 40.0%.
        ulong total = kernel + user;
        if (total == 0)
        {
            return 0;
        }

        ulong busy = total > idle ? total - idle : 0;
        double percent = busy * 100.0 / total;
        return Math.Round(Math.Clamp(percent, 0, 100), 1);
    }

    // 返回 (总物理内存, 已用物理内存)
    public static (long TotalBytes, long UsedBytes)? TryReadMemory()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            MemoryStatusEx status = new();
            if (!GlobalMemoryStatusEx(status))
            {
                return null;
            }

            long total = (long)status.ullTotalPhys;
            long available = (long)status.ullAvailPhys;

            // Used memory is clamped so it is never negative.
            return (total, Math.Max(0, total - available));
        }
        catch
        {
            return null;
        }
    }

    public static CpuTimeSample? TryReadCpuSample()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            FileTime idle, kernel, user;
            if (!GetSystemTimes(out idle, out kernel, out user))
            {
                return null;
            }

            return new CpuTimeSample(ToUInt64(idle), ToUInt64(kernel), ToUInt64(user));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// For example, High 1 and Low 5 combine to 4294967301.
    /// </summary>
    private static ulong ToUInt64(FileTime time) => ((ulong)time.High << 32) | time.Low;
}
