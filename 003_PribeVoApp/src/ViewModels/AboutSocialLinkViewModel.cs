/*
 * Maps a social link from the public service model to an immutable record that the about screen
 * can bind to. Each link gets a human-readable label and a vector icon path. Platform, URL and
 * display order are copied straight from the source link, so sorting by DisplayOrder and opening
 * the URL need no further lookup. Only the label and the icon vary by platform.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PribeVo.App.Services;

namespace PribeVo.App.ViewModels;

/// <summary>
/// Social link shown on the about screen, with its display label and icon geometry.
/// </summary>
public sealed record AboutSocialLinkViewModel(
    string Platform, string Label, string Url, int DisplayOrder, string IconData)
{
    /// <summary>
    /// The platform match is an exact, case-sensitive comparison against six lowercase keys, so a
    /// value such as "YouTube" or "x " falls to the last arm. That arm reuses the raw platform
    /// string as the label and gives a shared fallback icon, so an unrecognised platform still
    /// yields an entry instead of failing. For example, platform "mastodon" produces Label
    /// "mastodon".
    /// </summary>
    internal static AboutSocialLinkViewModel From(PribeVoPublicSocialLink link) =>
        link.Platform switch
        {
            "youtube" => new(link.Platform, "YouTube", link.Url, link.DisplayOrder,
                "M10 15L15.2 12 10 9V15M21.6 7.2C21.4 6.3 20.7 5.6 19.8 5.4C18.1 5 12 5 12 5S5.9 5 4.2 5.4C3.3 5.6 2.6 6.3 2.4 7.2C2 8.9 2 12 2 12S2 15.1 2.4 16.8C2.6 17.7 3.3 18.4 4.2 18.6C5.9 19 12 19 12 19S18.1 19 19.8 18.6C20.7 18.4 21.4 17.7 21.6 16.8C22 15.1 22 12 22 12S22 8.9 21.6 7.2Z"),
            "facebook" => new(link.Platform, "Facebook", link.Url, link.DisplayOrder,
                "M17 2H14C10.7 2 9 3.8 9 7V10H6V14H9V22H13V14H16L17 10H13V7.5C13 6.5 13.5 6 14.5 6H17V2Z"),
            "instagram" => new(link.Platform, "Instagram", link.Url, link.DisplayOrder,
                "M7 2H17C19.8 2 22 4.2 22 7V17C22 19.8 19.8 22 17 22H7C4.2 22 2 19.8 2 17V7C2 4.2 4.2 2 7 2ZM7 4C5.3 4 4 5.3 4 7V17C4 18.7 5.3 20 7 20H17C18.7 20 20 18.7 20 17V7C20 5.3 18.7 4 17 4H7ZM12 7C14.8 7 17 9.2 17 12S14.8 17 12 17 7 14.8 7 12 9.2 7 12 7ZM12 9C10.3 9 9 10.3 9 12S10.3 15 12 15 15 13.7 15 12 13.7 9 12 9ZM17.5 5.5C18.1 5.5 18.5 5.9 18.5 6.5S18.1 7.5 17.5 7.5 16.5 7.1 16.5 6.5 16.9 5.5 17.5 5.5Z"),
            "tiktok" => new(link.Platform, "TikTok", link.Url, link.DisplayOrder,
                "M14 2H18C18.3 4.2 19.8 5.7 22 6V10C20.5 10 19.1 9.5 18 8.7V15C18 18.9 14.9 22 11 22S4 18.9 4 15 7.1 8 11 8C11.3 8 11.7 8 12 8.1V12.2C11.7 12.1 11.4 12 11 12 9.3 12 8 13.3 8 15S9.3 18 11 18 14 16.7 14 15V2Z"),
            "linkedin" => new(link.Platform, "LinkedIn", link.Url, link.DisplayOrder,
                "M4.5 3C5.9 3 7 4.1 7 5.5S5.9 8 4.5 8 2 6.9 2 5.5 3.1 3 4.5 3ZM2.5 9H6.5V22H2.5V9ZM9 9H12.8V10.8H12.9C13.8 9.4 15.3 8.5 17.3 8.5 21.3 8.5 22 11.1 22 14.5V22H18V15.4C18 13.8 18 11.8 15.8 11.8 13.6 11.8 13 13.5 13 15.2V22H9V9Z"),
            "x" => new(link.Platform, "X", link.Url, link.DisplayOrder,
                "M3 3H8.2L12.6 9.2 17.8 3H21L14.1 11 22 21H16.8L12 14.3 6.2 21H3L10.5 12.2 3 3ZM7.2 5L17.8 19H19L8.4 5H7.2Z"),
            _ => new(link.Platform, link.Platform, link.Url, link.DisplayOrder,
                "M10.6 13.4C11.4 14.2 12.6 14.2 13.4 13.4L16.4 10.4C18 8.8 18 6.2 16.4 4.6S12.2 3 10.6 4.6L8.9 6.3M13.4 10.6C12.6 9.8 11.4 9.8 10.6 10.6L7.6 13.6C6 15.2 6 17.8 7.6 19.4S11.8 21 13.4 19.4L15.1 17.7")
        };
}
