/*
 * Image output formats, and the GIF or audio targets for video conversion.
 */
namespace AIFileAssistant.Core.Services;

public enum ImageTargetFormat
{
    Jpeg = 0,
    Png,
    Webp,
    Bmp,
}

public enum VideoConvertTarget
{
    Gif = 0,
    Mp3,
    Wav,
    M4a,
}
