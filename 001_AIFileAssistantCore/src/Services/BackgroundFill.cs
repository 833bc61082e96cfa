/*
 * Background behind an image; explicit values keep stored numbers fixed.
 */
namespace AIFileAssistant.Core.Services;

public enum BackgroundFill
{
    Transparent = 0,
    White = 1,
    Red = 2,
    Blue = 3,
    SoftBlueGradient = 4,
}
