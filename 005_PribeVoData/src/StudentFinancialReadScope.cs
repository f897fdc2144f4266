/*
 * Hides a student's financial data in two ways: as a projection on a query before loading, and as
 * a copy of an already loaded Student. Both build a new Student from the same list of
 * non-financial properties. Any property left out keeps a new Student's default value. A property
 * added to Student must therefore be added to both lists, or it comes back empty whenever finance
 * is hidden.
 */
using PribeVo.Core.Models;

namespace PribeVo.Data;

public static class StudentFinancialReadScope
{
    public static IQueryable<Student> WithFinancialScope(
        this IQueryable<Student> source,
        bool includeFinance)
    {
        ArgumentNullException.ThrowIfNull(source);

        // With finance allowed, the query is returned unchanged, with no projection applied.
        if (includeFinance)
            return source;

        // The projection is composed onto the query itself, so the omitted properties are left out
        // when the query runs rather than stripped after the objects load. The static lambda
        // captures nothing.
        return source.Select(static student => new Student
        {
            Id = student.Id,
            RegistrationNumber = student.RegistrationNumber,
            FullName = student.FullName,
            BirthDate = student.BirthDate,
            BirthPlace = student.BirthPlace,
            NationalIdNumber = student.NationalIdNumber,
            Phone = student.Phone,
            Address = student.Address,
            Wilaya = student.Wilaya,
            Commune = student.Commune,
            LicenseCategory = student.LicenseCategory,
            RegistrationDate = student.RegistrationDate,
            CodeStatus = student.CodeStatus,
            DrivingStatus = student.DrivingStatus,
            CodeHoursCompleted = student.CodeHoursCompleted,
            DrivingHoursCompleted = student.DrivingHoursCompleted,
            MedicalCertificateReceived = student.MedicalCertificateReceived,
            PhotosReceived = student.PhotosReceived,
            ResidenceCertificateReceived = student.ResidenceCertificateReceived,
            BirthCertificateReceived = student.BirthCertificateReceived,
            BloodTypeCardReceived = student.BloodTypeCardReceived,
            Status = student.Status,
            Notes = student.Notes
        });
    }

    public static Student WithoutFinancialDetails(this Student student)
    {
        ArgumentNullException.ThrowIfNull(student);

        // This returns a separate instance and leaves the argument unchanged. Values are copied by
        // assignment, so reference-typed properties are shared with the original.
        return new Student
        {
            Id = student.Id,
            RegistrationNumber = student.RegistrationNumber,
            FullName = student.FullName,
            BirthDate = student.BirthDate,
            BirthPlace = student.BirthPlace,
            NationalIdNumber = student.NationalIdNumber,
            Phone = student.Phone,
            Address = student.Address,
            Wilaya = student.Wilaya,
            Commune = student.Commune,
            LicenseCategory = student.LicenseCategory,
            RegistrationDate = student.RegistrationDate,
            CodeStatus = student.CodeStatus,
            DrivingStatus = student.DrivingStatus,
            CodeHoursCompleted = student.CodeHoursCompleted,
            DrivingHoursCompleted = student.DrivingHoursCompleted,
            MedicalCertificateReceived = student.MedicalCertificateReceived,
            PhotosReceived = student.PhotosReceived,
            ResidenceCertificateReceived = student.ResidenceCertificateReceived,
            BirthCertificateReceived = student.BirthCertificateReceived,
            BloodTypeCardReceived = student.BloodTypeCardReceived,
            Status = student.Status,
            Notes = student.Notes
        };
    }
}
