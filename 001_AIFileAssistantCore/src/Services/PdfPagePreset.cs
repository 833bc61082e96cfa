namespace AIFileAssistant.Core.Services;

/// <summary>Page sizing presets for the image→PDF composer.</summary>
public enum PdfPagePreset
{
    /// <summary>
    /// FitImage sizes each page to its image.
    /// </summary>
    FitImage = 0,
    A4,
    Letter,
}

/// <summary>Where the PDF watermark sits.</summary>
public enum PdfWatermarkLayout
{
    Center = 0,
    BottomRight,
    TopLeft,
    Tile,
}
