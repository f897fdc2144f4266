/*
 * Holds bilingual message templates and the catalog that carries them, together with premium
 * status, cache expiry and how entitlement was resolved. Each template returns its French or
 * Arabic text according to a flag. A factory builds a free catalog that holds one general
 * template.
 */
namespace PribeVo.App.Services;

public sealed record PribeVoCommunicationTemplate(
    string Code,
    string Category,
    string NameFrench,
    string NameArabic,
    string BodyFrench,
    string BodyArabic,
    bool IsPremium,
    bool IsLocked,
    int Version)
{
    /// <summary>
    /// A true flag returns the Arabic text and a false flag returns the French text, with no
    /// fallback to the other language.
    /// </summary>
    public string Name(bool arabic) => arabic ? NameArabic : NameFrench;
    public string Body(bool arabic) => arabic ? BodyArabic : BodyFrench;
}

public sealed record PribeVoCommunicationCatalog(
    bool PremiumEnabled,
    DateTime? PremiumExpiresOnUtc,
    DateTime CacheValidUntilUtc,
    IReadOnlyList<PribeVoCommunicationTemplate> Templates,
    bool IsOffline = false,
    PribeVoEntitlementResolution Resolution = PribeVoEntitlementResolution.Resolved,
    bool IsStale = false)
{
    /// <summary>
    /// These checks compare against one exact enum value each, so any other resolution makes both
    /// false.
    /// </summary>
    public bool IsResolved => Resolution == PribeVoEntitlementResolution.Resolved;
    public bool IsRateLimited => Resolution == PribeVoEntitlementResolution.RateLimited;

    /// <summary>
    /// Builds a non-premium catalog with no expiry, cached for 15 minutes from now, holding one
    /// unlocked version-1 template.
    /// </summary>
    public static PribeVoCommunicationCatalog FreeFallback(bool offline = true, PribeVoEntitlementResolution resolution = PribeVoEntitlementResolution.TemporarilyUnavailable)
        => new(false, null, DateTime.UtcNow.AddMinutes(15), new[]
        {
            new PribeVoCommunicationTemplate(
                "general-contact",
                "general",
                "Contact général",
                "اتصال عام",
                "Bonjour {candidate}, c'est {school}. Merci de nous contacter concernant votre dossier {dossier}.",
                "السلام عليكم {candidate}، معكم {school}. يرجى التواصل معنا بخصوص ملفكم {dossier}.",
                false,
                false,
                1)
        }, offline, resolution);
}

public sealed record PribeVoTemplateSuggestionResult(bool Success, string Message);
