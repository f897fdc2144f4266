using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BCrypt.Net;
using PribeVo.Core;

namespace PribeVo.App.Services;

/// <summary>
/// One public social link; DisplayOrder positions it among the others shown.
/// </summary>
internal sealed record PribeVoPublicSocialLink(string Platform, string Url, int DisplayOrder);

/// <summary>
/// The product's public social links for the About page. They are fetched from the licence host
/// (no licence or device session is needed, as the list is public) and cached beside the database,
/// so the page shows the last known links offline. Every link, fetched or cached, passes
/// TryValidateLink before it is shown or opened.
/// </summary>
internal sealed class PribeVoPublicSocialLinksService
{
    private const int MaximumLinks = 12;
    private const int MaximumResponseBytes = 64 * 1024;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _cachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo",
        "public-social-links.json");

    /// <summary>
    /// A missing, unreadable or malformed cache gives no links.
    /// </summary>
    public IReadOnlyList<PribeVoPublicSocialLink> LoadCached()
    {
        try
        {
            return File.Exists(_cachePath)
                ? Normalize(JsonSerializer.Deserialize<List<PribeVoPublicSocialLink>>(File.ReadAllText(_cachePath), JsonOptions))
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Fetches the current list and caches it. A refused or failed request throws, so the caller
    /// keeps what it shows; the cache is only replaced by a list the server actually returned.
    /// </summary>
    public async Task<IReadOnlyList<PribeVoPublicSocialLink>> RefreshAsync(CancellationToken cancellationToken = default)
    {
        using var response = await Http.GetAsync(
            new Uri(PribeVoLicenseServiceFactory.ProductionActivationEndpoint, "/api/public/products/PRIBEVO/social-links"),
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > MaximumResponseBytes)
        {
            throw new InvalidDataException("The social link list is too large.");
        }

        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (body.Length > MaximumResponseBytes)
        {
            throw new InvalidDataException("The social link list is too large.");
        }

        var links = Normalize(JsonSerializer.Deserialize<List<PribeVoPublicSocialLink>>(body, JsonOptions));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            await File.WriteAllTextAsync(_cachePath, JsonSerializer.Serialize(links, JsonOptions), cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The fresh list is still shown; only the offline copy is stale.
        }

        return links;
    }

    /// <summary>
    /// A link is shown only with a short platform key (letters, digits, '-' or '_'), an absolute
    /// https address without user information, and a display order from 0 to 999. The validated
    /// link carries the trimmed values.
    /// </summary>
    public static bool TryValidateLink(string? platform, string? url, int displayOrder, out PribeVoPublicSocialLink link)
    {
        link = null!;
        var key = platform?.Trim() ?? string.Empty;
        var address = url?.Trim() ?? string.Empty;
        if (key.Length is 0 or > 32
            || !key.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_')
            || address.Length > 2048
            || !Uri.TryCreate(address, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrEmpty(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || displayOrder is < 0 or > 999)
        {
            return false;
        }

        link = new PribeVoPublicSocialLink(key, uri.AbsoluteUri, displayOrder);
        return true;
    }

    /// <summary>
    /// Keeps valid links only, one per platform (the first in display order), at most twelve.
    /// </summary>
    private static IReadOnlyList<PribeVoPublicSocialLink> Normalize(IEnumerable<PribeVoPublicSocialLink?>? links)
    {
        var valid = new List<PribeVoPublicSocialLink>();
        foreach (var candidate in links ?? [])
        {
            if (candidate is not null && TryValidateLink(candidate.Platform, candidate.Url, candidate.DisplayOrder, out var link))
            {
                valid.Add(link);
            }
        }

        return valid
            .OrderBy(link => link.DisplayOrder)
            .DistinctBy(link => link.Platform, StringComparer.OrdinalIgnoreCase)
            .Take(MaximumLinks)
            .ToArray();
    }
}
