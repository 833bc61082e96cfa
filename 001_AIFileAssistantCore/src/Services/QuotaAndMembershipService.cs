namespace AIFileAssistant.Core.Services;

/// <summary>
/// 会员状态的全局共享入口：界面切换 PRO 时写入，未设置前为免费版。
/// </summary>
public sealed class QuotaAndMembershipService
{
    /// <summary>全程序共用的唯一实例。</summary>
    public static QuotaAndMembershipService Instance { get; } = new();

    /// <summary>是否为 PRO 会员；默认 false。</summary>
    public bool IsVip { get; set; }
}
