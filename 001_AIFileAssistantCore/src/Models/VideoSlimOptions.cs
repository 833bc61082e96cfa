/*
 * Bundles the named parameters of one quality tier with the per-run choices of tier, codec, an
 * optional CRF override and audio removal.
 */
namespace AIFileAssistant.Core.Models;

/// <summary>视频极速瘦身画质档位参数。CRF 数值越低画质越高。</summary>
public record VideoSlimTierProfile(
    VideoSlimTier Tier,
    string Title,
    int MaxHeight,
    int Crf,
    long MaxRateBps,
    long BufSizeBps,
    long AudioBitrateBps);

/// <summary>视频瘦身参数：画质档位 + 编码器偏好 + 可选 CRF 覆盖。</summary>
public record VideoSlimOptions
{
    /// <summary>
    /// Property initializers apply whenever an object initializer omits them. So new
    /// VideoSlimOptions() gives Standard720P with H264, no CRF override and audio kept.
    /// </summary>
    public VideoSlimTier Tier { get; init; } = VideoSlimTier.Standard720P;
    public VideoSlimCodec Codec { get; init; } = VideoSlimCodec.H264;
    /// <summary>覆盖档位默认 CRF；null 表示使用档位默认值。</summary>
    public int? CrfOverride { get; init; }
    /// <summary>删除音轨（静音压制，进一步降体积）。</summary>
    public bool RemoveAudio { get; init; } = false;
}
