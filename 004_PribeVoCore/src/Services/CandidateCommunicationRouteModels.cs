/*
 * Works out which ways a candidate can be reached for a call or a message, from a record of
 * availability flags, and converts message channels to and from stored contact-type strings.
 * AvailableRoutes builds the ordered route list. DirectRoute reuses that list and picks a route
 * only when there is no choice to make.
 */
namespace PribeVo.Core.Services;

public static class CandidateCommunicationRoutePolicy
{
    public static IReadOnlyList<CandidateCommunicationRoute> AvailableRoutes(
        CandidateCommunicationIntent intent,
        CandidateCommunicationCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);

        // Any intent other than Call skips the call branch and gets message routes. The order of
        // the Add calls sets the order of the list.
        var routes = new List<CandidateCommunicationRoute>(3);
        if (intent == CandidateCommunicationIntent.Call)
        {
            // Each phone-based route needs ConnectedPhoneAvailable as well as its own capability
            // flag, while the Windows WhatsApp route needs only its own flag.
            if (capabilities is { ConnectedPhoneAvailable: true, PhoneCallAvailable: true })
                routes.Add(CandidateCommunicationRoute.PhoneCall);
            if (capabilities.WindowsWhatsAppAvailable)
                routes.Add(CandidateCommunicationRoute.WindowsWhatsAppCall);
            if (capabilities is { ConnectedPhoneAvailable: true, PhoneWhatsAppAvailable: true })
                routes.Add(CandidateCommunicationRoute.PhoneWhatsAppCall);
            return routes;
        }

        if (capabilities.WindowsWhatsAppAvailable)
            routes.Add(CandidateCommunicationRoute.WindowsWhatsAppMessage);
        if (capabilities is { ConnectedPhoneAvailable: true, PhoneWhatsAppAvailable: true })
            routes.Add(CandidateCommunicationRoute.PhoneWhatsAppMessage);
        if (capabilities is { ConnectedPhoneAvailable: true, PhoneSmsAvailable: true })
            routes.Add(CandidateCommunicationRoute.PhoneSms);
        return routes;
    }

    public static CandidateCommunicationRoute? DirectRoute(
        CandidateCommunicationIntent intent,
        CandidateCommunicationCapabilities capabilities)
    {
        var routes = AvailableRoutes(intent, capabilities);
        // An empty list or one with two or more routes gives null. For example, a Call intent
        // where only WindowsWhatsAppAvailable is true gives the list [WindowsWhatsAppCall], and
        // that route is returned.
        return routes.Count == 1 ? routes[0] : null;
    }

    public static string MessageRecordLabel(CandidateCommunicationChannel channel)
    {
        // The labels round-trip through StoredMessageChannel once lowercased: "WhatsApp" comes
        // back as WhatsApp and "SMS" as Sms.
        return channel switch
        {
            CandidateCommunicationChannel.WhatsApp => "WhatsApp",
            CandidateCommunicationChannel.Sms => "SMS",
            _ => throw new ArgumentOutOfRangeException(
                nameof(channel),
                channel,
                "Only message channels can be stored as message records.")
        };
    }

    public static CandidateCommunicationChannel? StoredMessageChannel(string? contactType)
    {
        // A null contactType short-circuits to null. Padding and case are ignored, so " SMS "
        // gives Sms, and "message" is also read as WhatsApp.
        return contactType?.Trim().ToLowerInvariant() switch
        {
            "sms" => CandidateCommunicationChannel.Sms,
            "whatsapp" or "message" => CandidateCommunicationChannel.WhatsApp,
            _ => null
        };
    }
}

public sealed record CandidateCommunicationCapabilities(
    bool WindowsWhatsAppAvailable,
    bool ConnectedPhoneAvailable,
    bool PhoneCallAvailable,
    bool PhoneSmsAvailable,
    bool PhoneWhatsAppAvailable);
