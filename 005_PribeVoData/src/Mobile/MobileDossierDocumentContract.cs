namespace PribeVo.Data.Mobile;

/// <summary>Central wire keys for electronic candidate documents transferred with a dossier pack.</summary>
public static class MobileDossierDocumentContract
{
    public const string IdentityPhotos = "identity_photos";
    public const string BirthCertificate = "birth_certificate";
    public const string ResidenceCertificate = "residence_certificate";
    public const string MedicalCertificate = "medical_certificate";
    public const string BloodTypeCard = "blood_type_card";
    /// <summary>
    /// Equals the number of document keys above; keep the two in step when adding or removing a
    /// key.
    /// </summary>
    public const int RequiredDocumentCount = 5;
}
