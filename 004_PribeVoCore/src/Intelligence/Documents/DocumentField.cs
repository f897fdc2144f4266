/*
 * Names the data fields read from a document; it has no Unknown member, so its default value is
 * FullName.
 */
namespace PribeVo.Core.Intelligence.Documents;

public enum DocumentField
{
    FullName,
    BirthDate,
    BirthPlace,
    NationalIdNumber,
    Address,
    Wilaya,
    Commune,
    DocumentNumber,
    Nationality,
    Sex,
    IssueDate,
    ExpiryDate,
    IssuingAuthority,
    OfficeCode,
    OfficeCenter,
}
