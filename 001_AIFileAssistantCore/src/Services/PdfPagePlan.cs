/*
 * Records for a PDF page plan, an operation outcome and basic document metadata;
 * PdfOperationResult's factories fill the outcome fields consistently.
 */
namespace AIFileAssistant.Core.Services;

/// <summary>要导出的“一页”PDF：来源 PDF 里的 1 起始页号 + 额外顺时针旋转角度</summary>
public record PdfPagePlan(int SourceIndex, int Rotation = 0);

/// <summary>PDF 通用操作结果</summary>
public record PdfOperationResult(bool Success, string? OutputPath, int PageCount, string Error = "")
{
    /// <summary>
    /// Success pairs the path and page count with an empty Error.
    /// </summary>
    public static PdfOperationResult Ok(string path, int pages) => new(true, path, pages, string.Empty);
    /// <summary>
    /// Failure leaves OutputPath null and PageCount zero, so only Error carries information.
    /// </summary>
    public static PdfOperationResult Fail(string error) => new(false, null, 0, error);
}

/// <summary>PDF 单文件元数据与分析结果</summary>
public record PdfDocumentInfo(
    int PageCount,
    double FirstPageWidthPt,
    double FirstPageHeightPt,
    bool IsEncrypted);
