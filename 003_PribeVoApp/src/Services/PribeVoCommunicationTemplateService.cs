/*
 * Fetches the communication template catalog from the license server and submits template
 * suggestions. Both are POST requests that carry the activation key, the machine code, a fresh
 * nonce and a device session header. GetCatalogAsync first reads an encrypted per-user cache and
 * returns it while its validity window lasts; otherwise it asks the server and writes a successful
 * result back to the cache. Missing credentials, rate limiting, a bad status, an empty payload or
 * a non-cancellation exception all fall back through UsableCacheOrFree to the cached catalog
 * marked offline, or to the built-in free catalog.
 */
using PribeVo.Core.Services;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Wellalia.Licensing;

namespace PribeVo.App.Services;

/// <summary>
/// Signed lookup and submission client for communication templates, backed by an encrypted per-user cache.
/// </summary>
public sealed class PribeVoCommunicationTemplateService
{
    private const string DeviceSessionHeader = "X-Wellalia-Device-Session";

    /// <summary>
    /// Shared by all instances. When the 15-second timeout fires, the caller's token is not
    /// cancelled, so the exception filters below catch it as an ordinary failure.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The entropy must be identical when writing and reading. Changing the label makes existing
    /// cache files fail to decrypt, and ReadCache then returns null.
    /// </summary>
    private static readonly byte[] CacheEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("PribeVo.CommunicationTemplates.Cache.v2"));

    private static readonly string CacheFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "CommunicationTemplateCache");

    private readonly WellaliaLocalLicenseService _licenseService;

    public PribeVoCommunicationTemplateService(WellaliaLocalLicenseService licenseService)
    {
        _licenseService = licenseService;
    }

    public async Task<PribeVoCommunicationCatalog> GetCatalogAsync(bool forceRefresh = false, CancellationToken token = default)
    {
        var key = await _licenseService.ReadInstalledActivationKeyAsync(token);
        // Null when the key or machine code is blank. In that case ReadCache yields null and
        // WriteCache does nothing.
        var cachePath = BuildCachePath(key, _licenseService.MachineCode);
        var cached = ReadCache(cachePath);

        // A still-valid cache skips the network entirely unless forceRefresh is set. This includes
        // a cache that ReadCache has already downgraded because premium expired.
        if (!forceRefresh && cached is not null && cached.CacheValidUntilUtc > DateTime.UtcNow)
        {
            return cached;
        }

        try
        {
            // The same forceRefresh flag is also passed to the session lookup.
            var session = await _licenseService.GetDeviceSessionTokenAsync(forceRefresh, token);
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(session))
            {
                return UsableCacheOrFree(cached);
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint("catalog"));
            request.Headers.TryAddWithoutValidation(DeviceSessionHeader, session);
            // The nonce is a new GUID in "N" format (32 hex digits, no hyphens), sent with the
            // current UTC time.
            request.Content = JsonContent.Create(new CatalogRequest(
                "PRIBEVO",
                key,
                _licenseService.MachineCode,
                DateTime.UtcNow,
                Guid.NewGuid().ToString("N")));

            using var response = await Http.SendAsync(request, token);
            if (response.StatusCode is HttpStatusCode.TooManyRequests)
            {
                // Only HTTP 429 reports RateLimited. Every other failure reports
                // TemporarilyUnavailable.
                return UsableCacheOrFree(cached, PribeVoEntitlementResolution.RateLimited);
            }

            if (!response.IsSuccessStatusCode)
            {
                return UsableCacheOrFree(cached);
            }

            var payload = await response.Content.ReadFromJsonAsync<CatalogResponse>(JsonOptions, token);
            // An unresolved or empty template list is never cached; the previous cache is kept
            // instead.
            if (payload is null || !payload.IsResolved || payload.Templates.Count == 0)
            {
                return UsableCacheOrFree(cached);
            }

            var templates = payload.Templates
                .Select(item => new PribeVoCommunicationTemplate(
                    item.Code, item.Category, item.NameFrench, item.NameArabic,
                    item.BodyFrench, item.BodyArabic, item.IsPremium, item.IsLocked, item.Version))
                .ToList();

            // The built-in templates remain available even if the private catalog is unusually empty.
            if (!templates.Any(item => !item.IsPremium && !item.IsLocked && !string.IsNullOrWhiteSpace(item.BodyFrench) && !string.IsNullOrWhiteSpace(item.BodyArabic)))
            {
                // Only the first FreeFallback template is used. Inserting it at index 0 puts it at
                // the head of the list.
                templates.Insert(0, PribeVoCommunicationCatalog.FreeFallback(false, PribeVoEntitlementResolution.TemporarilyUnavailable).Templates[0]);
            }

            // The server's validity time is normalised to UTC. The catalog is marked online,
            // resolved and not stale.
            var catalog = new PribeVoCommunicationCatalog(
                payload.PremiumEnabled,
                payload.PremiumExpiresOnUtc,
                payload.CacheValidUntilUtc.ToUniversalTime(),
                templates,
                false,
                PribeVoEntitlementResolution.Resolved,
                false);

            // If writing the cache throws, control reaches the catch below, which returns the
            // older cache instead of this catalog.
            WriteCache(cachePath, catalog);
            return catalog;
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // The filter lets cancellation by the caller propagate as an exception rather than
            // becoming a fallback result.
            return UsableCacheOrFree(cached);
        }
    }

    public async Task<PribeVoTemplateSuggestionResult> SuggestAsync(
        string category,
        string title,
        string text,
        bool arabic,
        CancellationToken token = default)
    {
        title = title.Trim();
        text = text.Trim();

        // Lengths are checked after trimming, so a title like "ab  " (2 characters) is rejected
        // before any network call.
        if (title.Length < 3 || text.Length < 10)
        {
            return new PribeVoTemplateSuggestionResult(
                false,
                arabic ? "اكتب عنواناً واقتراحاً واضحاً." : "Ajoutez un titre et une suggestion claire.");
        }

        try
        {
            var key = await _licenseService.ReadInstalledActivationKeyAsync(token);
            // Never forces a new session, unlike a forced catalog refresh.
            var session = await _licenseService.GetDeviceSessionTokenAsync(false, token);

            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(session))
            {
                return new PribeVoTemplateSuggestionResult(
                    false,
                    arabic ? "أعد ربط حساب Wellalia ثم حاول مجدداً." : "Reconnectez votre compte Wellalia puis réessayez.");
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint("suggestions"));
            request.Headers.TryAddWithoutValidation(DeviceSessionHeader, session);
            request.Content = JsonContent.Create(new SuggestionRequest(
                "PRIBEVO",
                key,
                _licenseService.MachineCode,
                category,
                title,
                text,
                arabic ? "ar" : "fr",
                DateTime.UtcNow,
                Guid.NewGuid().ToString("N")));

            using var response = await Http.SendAsync(request, token);
            // The body is read even on an error status so the server's Message can be shown. A
            // non-JSON body throws and ends in the generic unavailable message.
            var payload = await response.Content.ReadFromJsonAsync<SuggestionResponse>(JsonOptions, token);

            // Success requires both a success status and IsAccepted true. A null payload counts as
            // a rejection.
            return !response.IsSuccessStatusCode || payload?.IsAccepted != true
                ? new PribeVoTemplateSuggestionResult(false, payload?.Message ?? (arabic ? "تعذر إرسال الاقتراح." : "La suggestion n’a pas pu être envoyée."))
                : new PribeVoTemplateSuggestionResult(true, arabic ? "تم إرسال اقتراحك إلى فريق Wellalia." : "Votre suggestion a été envoyée à l’équipe Wellalia.");
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            return new PribeVoTemplateSuggestionResult(
                false,
                arabic ? "تعذر الاتصال بخدمة Wellalia." : "Le service Wellalia est momentanément indisponible.");
        }
    }

    /// <summary>
    /// The action path begins with a slash, so it replaces any path already on the base endpoint.
    /// </summary>
    private static Uri Endpoint(string action)
        => new(PribeVoLicenseServiceFactory.ProductionActivationEndpoint, $"/api/communication-templates/{action}");

    /// <summary>
    /// Returns the cache as an offline copy with the given resolution. Premium stays on only while
    /// it is enabled and its expiry is null or in the future. Example: if the cache is valid until
    /// 10:00 and it is now 10:05, the copy is stale, so premium templates lose both bodies and
    /// become locked while free ones are kept. Without any cache, the free fallback is returned.
    /// </summary>
    private static PribeVoCommunicationCatalog UsableCacheOrFree(
        PribeVoCommunicationCatalog? cached,
        PribeVoEntitlementResolution resolution = PribeVoEntitlementResolution.TemporarilyUnavailable)
    {
        if (cached is null)
        {
            return PribeVoCommunicationCatalog.FreeFallback(true, resolution);
        }

        var stale = cached.CacheValidUntilUtc <= DateTime.UtcNow;
        var unexpired = cached.PremiumExpiresOnUtc is null || cached.PremiumExpiresOnUtc.Value.ToUniversalTime() > DateTime.UtcNow;
        var premium = cached.PremiumEnabled && unexpired;
        var templates = stale
            ? cached.Templates.Select(item => item.IsPremium
                ? item with { BodyFrench = null, BodyArabic = null, IsLocked = true }
                : item).ToArray()
            : cached.Templates;

        return cached with { PremiumEnabled = premium, Templates = templates, IsOffline = true, Resolution = resolution, IsStale = stale };
    }

    private static void WriteCache(string? path, PribeVoCommunicationCatalog catalog)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        // Creates the cache folder on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(catalog, JsonOptions);
        // CurrentUser scope means only the same Windows user account can decrypt the file.
        File.WriteAllBytes(path, ProtectedData.Protect(plain, CacheEntropy, DataProtectionScope.CurrentUser));
    }

    private static PribeVoCommunicationCatalog? ReadCache(string? path)
    {
        try
        {
            // The bare catch turns any failure into a cache miss, whether a missing file, a
            // decryption error or invalid JSON.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), CacheEntropy, DataProtectionScope.CurrentUser);
            var catalog = JsonSerializer.Deserialize<PribeVoCommunicationCatalog>(plain, JsonOptions);
            // Premium that expired while cached is switched off here. Premium bodies are stripped
            // and the catalog is flagged offline and stale, but its original validity time is
            // kept.
            if (catalog?.PremiumExpiresOnUtc is { } expiry && expiry.ToUniversalTime() <= DateTime.UtcNow)
            {
                return new PribeVoCommunicationCatalog(
                    false,
                    expiry,
                    catalog.CacheValidUntilUtc,
                    catalog.Templates.Select(item => item.IsPremium
                        ? item with { BodyFrench = null, BodyArabic = null, IsLocked = true }
                        : item).ToArray(),
                    true,
                    PribeVoEntitlementResolution.TemporarilyUnavailable,
                    true);
            }

            return catalog;
        }
        catch
        {
            return null;
        }
    }

    private static string? BuildCachePath(string? licenseKey, string machineCode)
    {
        // Without both values there is no per-license cache file.
        if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(machineCode)) return null;

        // Both parts are trimmed, so surrounding whitespace maps to the same file.
        var material = Encoding.UTF8.GetBytes($"{"PRIBEVO"}|{licenseKey.Trim()}|{machineCode.Trim()}");
        var hash = SHA256.HashData(material);
        // Only the first 12 hash bytes are used, giving a 24-character uppercase hex file name.
        return Path.Combine(CacheFolder, Convert.ToHexString(hash.AsSpan(0, 12)) + ".cache");
    }

    private sealed record CatalogRequest(string ProductCode, string LicenseKey, string MachineCode, DateTime RequestedOnUtc, string Nonce);

    /// <summary>
    /// Read with web JSON options, so property names match case-insensitively.
    /// </summary>
    private sealed record CatalogResponse(
        bool IsResolved,
        bool PremiumEnabled,
        DateTime? PremiumExpiresOnUtc,
        DateTime CacheValidUntilUtc,
        List<TemplateResponse> Templates);

    /// <summary>
    /// The bodies are nullable; locked premium entries are stored with null bodies once stripped.
    /// </summary>
    private sealed record TemplateResponse(
        string Code,
        string Category,
        string NameFrench,
        string NameArabic,
        bool IsPremium,
        int Version,
        string? BodyFrench,
        string? BodyArabic,
        bool IsLocked);

    private sealed record SuggestionRequest(
        string ProductCode,
        string LicenseKey,
        string MachineCode,
        string Category,
        string Title,
        string SuggestedText,
        string PreferredLanguage,
        DateTime RequestedOnUtc,
        string Nonce);

    /// <summary>
    /// The Message, when present, is shown to the user on rejection.
    /// </summary>
    private sealed record SuggestionResponse(bool IsAccepted, string? Message);
}
