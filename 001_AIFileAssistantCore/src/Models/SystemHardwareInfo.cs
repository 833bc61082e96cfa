namespace AIFileAssistant.Core.Models;

/// <summary>
/// 系统硬件数据模型，包含机器名、操作系统版本、处理器、内存与架构等参数。
/// </summary>
public record SystemHardwareInfo(
    string MachineName,
    string OsVersion,
    string CpuName,
    int CoreCount,
    long TotalPhysicalMemoryBytes,
    string Architecture
);
