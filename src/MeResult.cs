/*
 * An account snapshot with init-only properties, so its values are fixed once it is created and
 * screens such as the account popup only read them.
 */
using System.Text.Json.Serialization;

namespace TalroVan;

public sealed class MeResult
{
    public string? Email { get; init; }
    public string? Name { get; init; }
    public string? TelegramUsername { get; init; }
    public bool HasTelegram { get; init; }
    public string? SubscriptionUrl { get; init; }
    public string? SubscriptionStatus { get; init; }
    public string? TariffName { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public int? DeviceLimit { get; init; }
    public int DeviceCount { get; init; }
    public string? Announcement { get; init; }

    public string? ReferralCode { get; init; }
    public string? ReferralWebLink { get; init; }
    public int ReferralCount { get; init; }
    public bool ReferralRewardIsPercent { get; init; }
    public double ReferralBalanceRub { get; init; }
    public int ReferralBonusDays { get; init; }

    public string DisplayIdentity =>
        Email ?? (TelegramUsername != null ? "@" + TelegramUsername : null) ?? Name ?? "Аккаунт";
}
