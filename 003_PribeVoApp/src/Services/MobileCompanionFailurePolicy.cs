namespace PribeVo.App.Services;

/// <summary>
/// Turns the failure code of a phone request (MobileCompanionException.Code, or the codes the
/// call dialog raises itself) into the French or Arabic text shown under the destination.
/// </summary>
internal static class MobileCompanionFailurePolicy
{
    /// <summary>
    /// True for the codes that mean the phone itself did not answer, so the dialog marks it
    /// unavailable until its next presence check; a refusal or a service fault leaves it as it is.
    /// </summary>
    public static bool IsPhoneOffline(string? code) => Normalize(code) is "phone_offline" or "device_offline" or "expired";

    /// <summary>
    /// Unknown codes get the general "service unavailable" text.
    /// </summary>
    public static string Message(string? code, bool arabic)
    {
        var (french, arabicText) = Normalize(code) switch
        {
            "candidate_not_authorized" => (
                "Ce téléphone n’est pas autorisé à contacter ce candidat. Modifiez ses accès dans Gérer les téléphones.",
                "هذا الهاتف غير مصرح له بالتواصل مع هذا المترشح. عدّل صلاحياته من إدارة الهواتف."),
            "not_authorized" => (
                "Cet utilisateur ou ce téléphone n’est pas autorisé pour les communications.",
                "هذا المستخدم أو هذا الهاتف غير مصرح له بالتواصل."),
            "not_connected" => (
                "Reconnectez PribeVo au compte Wellalia sécurisé, puis réessayez.",
                "أعد ربط PribeVo بحساب Wellalia الآمن، ثم أعد المحاولة."),
            "phone_offline" or "device_offline" => (
                "Le téléphone n’est plus connecté. Vous pouvez continuer depuis cet ordinateur.",
                "الهاتف لم يعد متصلاً. يمكنك المتابعة من هذا الكمبيوتر."),
            "expired" => (
                "Le délai de confirmation sur le téléphone a expiré.",
                "انتهت مهلة التأكيد على الهاتف."),
            "rejected" or "cancelled" => (
                "L’action a été annulée sur le téléphone.",
                "ألغى المستخدم العملية على الهاتف."),
            "failed" => (
                "Impossible d’ouvrir l’action sur le téléphone.",
                "تعذر فتح العملية على الهاتف."),
            "not_found" => (
                "La demande n’est plus disponible sur le téléphone.",
                "لم يعد الطلب متاحاً على الهاتف."),
            "busy" => (
                "Trop de demandes en peu de temps. Réessayez dans un instant.",
                "طلبات كثيرة في وقت قصير. أعد المحاولة بعد لحظات."),
            _ => (
                "Le service téléphone est momentanément indisponible. Vous pouvez continuer depuis cet ordinateur.",
                "خدمة الهاتف غير متاحة حالياً. يمكنك المتابعة من هذا الكمبيوتر.")
        };
        return arabic ? arabicText : french;
    }

    private static string Normalize(string? code) => code?.Trim().ToLowerInvariant() ?? string.Empty;
}
