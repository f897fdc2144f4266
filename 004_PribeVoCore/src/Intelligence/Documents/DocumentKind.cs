namespace PribeVo.Core.Intelligence.Documents;

/// <summary>
/// Kinds of document; Unknown is value zero, so any unset DocumentKind defaults to it.
/// </summary>
public enum DocumentKind
{
    Unknown,
    NationalIdentityCard,
    BirthCertificate,
    ResidenceCertificate,
    MedicalCertificate,
    BloodTypeCard,
    PaymentProof,
    Passport,
    DriversLicense,
    ResidencePermit,
}
