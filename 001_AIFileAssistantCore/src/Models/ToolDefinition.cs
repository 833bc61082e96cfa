/*
 * Holds the fixed catalogue of home-page tool cards as one static list and answers lookups over
 * it. FindById scans the list with an ordinal case-insensitive match, so "PDF-Compress" finds
 * "pdf-compress", and FirstOrDefault returns null for an unknown id. Most entries rely on the
 * positional defaults: available, Free, empty description, Ready and quota-counted. Entries that
 * need a later flag, such as CountsQuota false, must also spell out every parameter before it. Ids
 * must stay unique, because only the first match would ever be returned.
 */
namespace AIFileAssistant.Core.Models;

/// <summary>
/// 工具实现进度。
/// </summary>
public enum ImplementationState { Ready, CoreFinished, InTesting, Planned, Experimental, Deferred }

/// <summary>
/// 首页工具卡片定义。
/// </summary>
public record ToolDefinition(
    string Id,
    string Title,
    string Subtitle,
    string IconKey,
    ToolCategory Category,
    bool IsAvailable = true,
    ToolAccessLevel AccessLevel = ToolAccessLevel.Free,
    string Description = "",
    ImplementationState State = ImplementationState.Ready,
    string PlannedNote = "",
    bool CountsQuota = true)
{
    /// <summary>首页工具列表（唯一数据源）。</summary>
    public static readonly IReadOnlyList<ToolDefinition> AllTools = new List<ToolDefinition>
    {
        // 1. 高频强刚需 - 文档与 OCR 专区
        new("scan-ocr", "扫描与文字识别", "离线 OCR 提取图片与扫描件文本", "OcrIcon", ToolCategory.Documents),
        new("scan-correct", "批量扫描纠偏", "多图自动锁边、透视拉直与文档增强", "ScanCorrectIcon", ToolCategory.Documents, true, ToolAccessLevel.Premium),
        new("image-to-pdf", "图片转 PDF", "多图拖拽合成标准 PDF 文档", "ImagePdfIcon", ToolCategory.Documents),
        new("pdf-merge-split", "PDF 合并与拆分", "多文档合并或按页码范围拆分", "MergeSplitIcon", ToolCategory.Documents),
        new("pdf-compress", "PDF 压缩优化", "重新采样以减少 PDF 文件体积", "CompressIcon", ToolCategory.Documents),
        new("pdf-page-organizer", "PDF 页面整理", "旋转、重排序与删除指定页面", "PageIcon", ToolCategory.Documents, true, ToolAccessLevel.Premium),
        new("pdf-signature-watermark", "PDF 签名与水印", "添加防伪图章与版权平铺文字水印", "WatermarkIcon", ToolCategory.Documents, true, ToolAccessLevel.Premium),
        new("pdf-password", "PDF 密码安全", "设置打开加密或安全移除已知密码", "LockIcon", ToolCategory.Documents, true, ToolAccessLevel.Premium),

        // 2. 高频强刚需 - 图片与视频美化专区
        new("image-format", "图片格式转换", "JPG、PNG、WEBP、BMP 批量转换（TIFF 暂不支持）", "FormatIcon", ToolCategory.Enhancement),
        new("image-compress", "图片智能压缩", "保留高画质前提下压缩图片体积", "ImageCompressIcon", ToolCategory.Enhancement),
        new("image-resize", "图片裁剪与尺寸", "批量按比例或指定像素等比缩放", "CropIcon", ToolCategory.Enhancement),
        new("image-background-removal", "图片去背景", "智能主体抠图并导出透明通道 PNG", "CutoutIcon", ToolCategory.Enhancement, true, ToolAccessLevel.Premium),
        new("background-replacement", "抠图换背景", "白底、红蓝底证件照与渐变背景替换", "BgReplaceIcon", ToolCategory.Enhancement, true, ToolAccessLevel.Premium),
        new("long-image", "长图拼接", "多张图片横向/纵向无缝拼合长图", "LongPicIcon", ToolCategory.Enhancement),
        new("image-watermark-privacy", "图片水印与隐私清除", "添加水印保护或擦除 EXIF/GPS 元数据", "ShieldIcon", ToolCategory.Enhancement),
        new("privacy-redaction", "截图隐私打码", "敏感区域打码与马赛克覆盖", "EyeSlashIcon", ToolCategory.Enhancement),
        new("smart-erase", "智能消除杂物", "涂抹并智能修复多余水印与路人", "EraseIcon", ToolCategory.Enhancement, true, ToolAccessLevel.Premium),
        new("video-slimming", "视频极速瘦身", "多核压制降低码率，瘦身 60%+", "VideoSlimIcon", ToolCategory.Enhancement, true, ToolAccessLevel.Premium),
        new("video-to-gif", "视频转高质量 GIF", "截取视频片段生成平滑动图", "GifIcon", ToolCategory.Enhancement, true, ToolAccessLevel.Premium),
        new("video-to-audio", "视频提取音频", "抽取视频音轨导出 MP3/WAV/M4A", "AudioIcon", ToolCategory.Enhancement),
        new("app-icon-generator", "应用与网站图标生成", "一键生成 Windows 多尺寸 .ico 与 Favicon", "AppIconToolIcon", ToolCategory.Enhancement),

        // 3. 高频强刚需 - 系统与磁盘清理
        new("win-system-monitor", "Windows 系统全景监控", "实时 CPU 核心率、内存分布、磁盘 I/O 与网络流速", "MonitorIcon", ToolCategory.Organization, true, ToolAccessLevel.Free, "", ImplementationState.Ready, "", false),
        new("win-junk-cleaner", "系统垃圾与缓存清理", "清理临时文件、更新残留、缩略图与浏览器缓存", "TrashIcon", ToolCategory.Organization),
        new("win-app-uninstaller", "应用强力卸载", "卸载软件本体并深度扫描 AppData/注册表残留", "UninstallIcon", ToolCategory.Organization, true, ToolAccessLevel.Premium, "", ImplementationState.Ready, "", false),
        new("win-startup-items", "开机启动项管理", "管理注册表 Run 项与自启程序，提升开机速度", "StartupIcon", ToolCategory.Organization, true, ToolAccessLevel.Free, "", ImplementationState.Ready, "", false),
        new("win-system-tweaks", "Windows 辅助设置与急救箱", "显示扩展名、刷新 DNS、重建图标缓存与防休眠常亮", "TweaksIcon", ToolCategory.Organization, true, ToolAccessLevel.Free, "", ImplementationState.Ready, "", false),
        new("large-file-discovery", "磁盘大文件发现与清理", "极速多线程遍历磁盘，精准发现超大空间占用项", "FolderSearchIcon", ToolCategory.Organization, true, ToolAccessLevel.Free, "", ImplementationState.Ready, "", false),
        new("disk-duplicate-finder", "磁盘重复文件清理", "基于哈希算法快速查找重复多余副本", "DuplicateIcon", ToolCategory.Organization, true, ToolAccessLevel.Premium),
        new("batch-rename", "文件批量重命名", "序列自增、正则表达式、前后缀插入与即时比对", "RenameIcon", ToolCategory.Conversion),
        new("file-hash", "文件哈希校验与比对", "计算 MD5/SHA256/SHA512 并智能比对一致性", "HashIcon", ToolCategory.Conversion),
        new("text-encoding", "文本编码转换", "智能检测 GBK/GB2312 编码并修复为标准 UTF-8", "EncodingIcon", ToolCategory.Conversion),
        new("text-diff", "文本与文档差异比对", "双栏高亮比对两份文本或配置的增删改差异", "DiffIcon", ToolCategory.Conversion),
        new("qr-code", "二维码生成与解析", "生成自定义样式二维码并支持离线识别", "QrCodeIcon", ToolCategory.Conversion),
        new("barcode-generator", "条形码生成器", "生成 Code 128 / EAN 标准一维条码", "BarcodeIcon", ToolCategory.Conversion),
        new("file-splitter-merger", "文件切分与合并", "按自定义大小分卷切分与无损校验合并还原", "SplitIcon", ToolCategory.Conversion),
    };

    /// <summary>
    /// 按 Id 查工具（忽略大小写，找不到返回 null）。
    /// </summary>
    public static ToolDefinition? FindById(string id) =>
        AllTools.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>当前已就绪工具数。</summary>
    public static int ReadyCount => AllTools.Count(t => t.IsReady);

    /// <summary>状态徽章；未就绪的工具显示"建设中"。</summary>
    public string StateBadge => State != ImplementationState.Ready ? "建设中" : "";

    /// <summary>
    /// ReadyCount and StateBadge both depend on this Ready-only test: ReadyCount calls it, and
    /// StateBadge checks the same condition inverted. Any other state counts as not ready,
    /// including CoreFinished and InTesting. For example, an entry set to InTesting gives IsReady
    /// false and shows the "建设中" badge. Every entry in AllTools currently passes Ready, either
    /// explicitly or by default. So ReadyCount equals AllTools.Count and no card shows a badge.
    /// Changing one entry to Planned would lower ReadyCount by one.
    /// </summary>
    public bool IsReady => State == ImplementationState.Ready;
}
