/*
 * Watermark placement (corner, center or tiled) and ways to pick a resize target.
 */
namespace AIFileAssistant.Core.Services;

public enum WatermarkPosition
{
    TopLeft = 0,
    TopRight,
    BottomLeft,
    BottomRight,
    Center,
    Tile,
}

public enum ImageResizeMode
{
    Percent = 0,
    Width,
    Height,
    LongEdge,
}
