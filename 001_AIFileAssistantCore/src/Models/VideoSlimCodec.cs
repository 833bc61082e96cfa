/*
 * Output codec and resolution tier, 540p to 1080p, for VideoSlim output.
 */
namespace AIFileAssistant.Core.Models;

public enum VideoSlimCodec
{
    H264 = 0,
    H265,
}

public enum VideoSlimTier
{
    Compact540P = 0,
    Standard720P,
    High1080P,
}
