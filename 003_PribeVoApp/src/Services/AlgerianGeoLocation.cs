namespace PribeVo.App.Services;

/// <summary>
/// One official commune with its daira and wilaya, each in French (the stored, canonical form) and
/// Arabic.
/// </summary>
public sealed record AlgerianGeoLocation(
    int WilayaCode,
    string Wilaya,
    string WilayaArabic,
    string Daira,
    string DairaArabic,
    string Commune,
    string CommuneArabic);
