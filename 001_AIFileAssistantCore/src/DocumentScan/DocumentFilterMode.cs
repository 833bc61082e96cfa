namespace AIFileAssistant.Core.DocumentScan;

/// <summary>Post-warp enhancement applied to a scanned document.</summary>
public enum DocumentFilterMode
{
    /// <summary>No enhancement — the corrected original.</summary>
    Original = 0,
    /// <summary>Contrast-enhanced rendering.</summary>
    Enhanced,
    /// <summary>Black-and-white rendering.</summary>
    BlackAndWhite,
    /// <summary>Grayscale rendering.</summary>
    Grayscale,
}

/// <summary>Scan workflow shape: single document or page-by-page.</summary>
public enum ScanMode
{
    /// <summary>
    /// Zero is the default for an uninitialised value.
    /// </summary>
    Document = 0,
    Page,
}
