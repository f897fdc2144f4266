/*
 * Lists the fields an import column can be mapped to; Ignore is value zero, so an unset
 * SmartImportField defaults to it.
 */
namespace PribeVo.Core.Importing;

public enum SmartImportField
{
    Ignore,
    RegistrationNumber,
    FirstName,
    LastName,
    FullName,
    BirthDate,
    BirthPlace,
    NationalIdNumber,
    Phone,
    Address,
    Wilaya,
    Commune,
    LicenseCategory,
    BasePrice,
    ReductionAmount,
    FinalPrice,
    OpeningBalance,
    RegistrationDate,
    Status,
    Notes,
}
