/*
 * Versions phone status requests against the candidate's selected target, so late replies can be
 * recognized and dropped. A request captures the target and the version when it is issued, and
 * IsCurrent accepts it only while both still match. Changing the target or calling RecheckContact
 * increments the version, which makes every earlier request stale and clears any denial. The
 * presentation class picks French or Arabic wording from the paired and notification flags.
 */
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

/// <summary>
/// Tracks the candidate's explicit phone selection and versions status requests against it.
/// </summary>
internal sealed class CandidatePhonePresenceSelection
{
    private long _version;
    private Request? _contactDenial;

    internal MobileCommunicationTarget? Target { get; private set; }
    internal bool ContactDenied
    {
        get
        {
            var denial = _contactDenial;
            // The denial is checked against the current version on every read, so a denial
            // recorded for an earlier request stops counting once the version moves.
            return denial is not null && IsCurrent(denial);
        }
    }

    internal bool Select(MobileCommunicationTarget target)
    {
        // Selecting the same member and mobile session again keeps the version, so requests
        // already issued for it stay valid.
        var changed = !SameTarget(Target, target);
        Target = target;
        if (changed)
        {
            // A fast profile-to-profile change must invalidate the previous
            // profile's status request and every still-draining native reply.
            _version++;
            _contactDenial = null;
        }
        return changed;
    }

    internal Request? Capture()
        => Target is { } target ? new Request(target, _version) : null;

    internal bool IsCurrent(Request request)
        => request.Version == _version && SameTarget(request.Target, Target);

    internal bool DenyContact(Request request)
    {
        // A stale request is ignored, so a late denial from a previous target cannot block the
        // current one.
        if (!IsCurrent(request)) return false;
        _contactDenial = request;
        return true;
    }

    internal void RecheckContact()
    {
        _version++;
        _contactDenial = null;
    }

    internal CandidateCommunicationCapabilities ContactCapabilities(
        CandidateCommunicationCapabilities capabilities)
        => capabilities with { ConnectedPhoneAvailable = capabilities.ConnectedPhoneAvailable && !ContactDenied };

    private static bool SameTarget(MobileCommunicationTarget? first, MobileCommunicationTarget? second)
    {
        // Two nulls match and one null never matches; otherwise both MemberId and MobileSessionId
        // must match case-insensitively.
        return first is not null && second is not null
            ? string.Equals(first.MemberId, second.MemberId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(first.MobileSessionId, second.MobileSessionId, StringComparison.OrdinalIgnoreCase)
            : first is null && second is null;
    }

    internal sealed record Request(MobileCommunicationTarget Target, long Version);
}

internal static class CandidatePhonePresencePresentation
{
    /// <summary>
    /// The paired flag chooses between the no-authorized-phone text and the waiting-for-reply text.
    /// </summary>
    internal static string UnavailableDetail(bool arabic, bool paired)
    {
        if (!paired) return arabic ? "لا يوجد هاتف مصرح به" : "Aucun téléphone autorisé";
        return arabic
            ? "مرتبط · بانتظار استجابة الهاتف"
            : "Associé · en attente de réponse";
    }

    internal static string UnavailableHint(bool arabic, bool paired)
    {
        if (!paired)
            return arabic
                ? "اربط هاتفاً من إدارة الهواتف وامنح هذا المستخدم صلاحية التواصل."
                : "Associez un téléphone dans Gérer les téléphones et autorisez les communications pour cet utilisateur.";
        return arabic
            ? "الهاتف ما زال مرتبطاً. تحقق من الإنترنت وأذونات التشغيل في الخلفية. يُعاد التحقق تلقائياً."
            : "Le téléphone reste associé. Vérifiez Internet et les autorisations en arrière-plan. Vérification automatique.";
    }

    internal static string DeliveryLabel(bool arabic, bool notification)
    {
        if (!notification) return arabic ? "التطبيق مفتوح" : "Application ouverte";
        return arabic ? "عبر الإشعارات" : "Par notification";
    }

    internal static string DeliveryHint(bool arabic, bool notification)
    {
        if (!notification)
            return arabic
                ? "تم التحقق من اتصال التطبيق المفتوح. أبقِ PribeVo Mobile مفتوحاً لاستقبال الطلب."
                : "Liaison vérifiée avec l’application ouverte. Gardez PribeVo Mobile ouvert pour recevoir la demande.";
        return arabic
            ? "تم التحقق من اتصال الهاتف. يمكنه استقبال الطلب عبر الإشعارات حتى في الخلفية."
            : "Liaison vérifiée. Le téléphone peut recevoir la demande par notification, même en arrière-plan.";
    }
}
