/*
 * Student entity combining stored identity, fee, document and status fields with unmapped values
 * computed from them. Training progress and stage read CodeStatus and DrivingStatus through
 * PlanningStatusPolicy normalisation, so different spellings of a passed status count the same.
 * RequiredCodeHours and RequiredDrivingHours are not persisted and stay 0 unless a caller sets
 * them after loading, and with both at 0 the progress is either 0 or 100.
 */
using System.ComponentModel.DataAnnotations.Schema;
using PribeVo.Core.Services;

namespace PribeVo.Core.Models
{
    public sealed class Student
    {
        public int Id { get; set; }
        public string RegistrationNumber { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public DateTime? BirthDate { get; set; }
        public string BirthPlace { get; set; } = string.Empty;
        public string NationalIdNumber { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Wilaya { get; set; } = string.Empty;
        public string Commune { get; set; } = string.Empty;
        public string LicenseCategory { get; set; } = "B";
        /// <summary>
        /// The default date comes from AlgeriaBusinessTime when the object is constructed.
        /// </summary>
        public DateTime RegistrationDate { get; set; } = AlgeriaBusinessTime.Today;
        public decimal BasePrice { get; set; }
        public decimal ReductionAmount { get; set; }
        public decimal FinalPrice { get; set; }
        public decimal PaidAmount { get; set; }
        /// <summary>
        /// Overpayment is clamped: with FinalPrice 100 and PaidAmount 120 the result is 0, not -20.
        /// </summary>
        public decimal RemainingAmount => Math.Max(0, FinalPrice - PaidAmount);
        /// <summary>
        /// The order of checks matters. A FinalPrice of 0 or less always gives "Non paye", even if
        /// money was paid. With FinalPrice 5000 and PaidAmount 2000 the result is "Partiel".
        /// </summary>
        public string PaymentStatus => FinalPrice <= 0 ? "Non paye" : PaidAmount <= 0 ? "Non paye" : PaidAmount >= FinalPrice ? "Paye" : "Partiel";
        public int CodeHoursCompleted { get; set; }
        public int DrivingHoursCompleted { get; set; }
        [NotMapped]
        public int RequiredCodeHours { get; set; }
        [NotMapped]
        public int RequiredDrivingHours { get; set; }
        [NotMapped]
        public int TrainingProgressPercent
        {
            get
            {
                // Negative required hours are treated as zero.
                var requiredCode = Math.Max(0, RequiredCodeHours);
                var requiredDriving = Math.Max(0, RequiredDrivingHours);
                var required = requiredCode + requiredDriving;
                // With no required hours there is nothing to divide, so progress is all-or-nothing
                // on both statuses.
                if (required == 0)
                {
                    return IsSuccessful(CodeStatus) && IsSuccessful(DrivingStatus) ? 100 : 0;
                }
                // A passed stage counts its full required hours whatever was logged, and logged
                // hours are clamped to the required range.
                var codeCompleted = IsSuccessful(CodeStatus) ? requiredCode : Math.Clamp(CodeHoursCompleted, 0, requiredCode);
                var drivingCompleted = IsSuccessful(DrivingStatus) ? requiredDriving : Math.Clamp(DrivingHoursCompleted, 0, requiredDriving);
                // Example: 20 code hours plus 30 driving hours are required, code is passed and 12
                // driving hours are logged, giving (20+12)*100/50 = 64. Math.Round uses banker's
                // rounding, so 62.5 becomes 62.
                return Math.Clamp((int)Math.Round((codeCompleted + drivingCompleted) * 100d / required), 0, 100);
            }
        }
        [NotMapped]
        public string CurrentTrainingStage
        {
            get
            {
                // The stage stays "Code" until code is passed, even if driving is already passed.
                if (!IsSuccessful(CodeStatus))
                {
                    return "Code";
                }
                return IsSuccessful(DrivingStatus) ? "Termine" : "Conduite";
            }
        }
        public bool MedicalCertificateReceived { get; set; }
        public bool PhotosReceived { get; set; }
        public bool ResidenceCertificateReceived { get; set; }
        public bool BirthCertificateReceived { get; set; }
        public bool BloodTypeCardReceived { get; set; }
        public string CodeStatus { get; set; } = "Non commence";
        public string DrivingStatus { get; set; } = "Non commence";
        public string Status { get; set; } = "Actif";
        [NotMapped]
        public string Initials
        {
            get
            {
                // Entries are trimmed and empty ones removed, so extra spaces do not create empty
                // parts. "jean paul martin" gives "JM", a single name gives one letter, and a
                // blank name gives "?".
                var parts = FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return parts.Length switch
                {
                    0 => "?",
                    1 => parts[0][..1].ToUpperInvariant(),
                    _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant()
                };
            }
        }
        public string Notes { get; set; } = string.Empty;

        private static bool IsSuccessful(string status)
        {
            // The comparison ignores case after normalisation, so it matches any casing of
            // "Reussi".
            return string.Equals(PlanningStatusPolicy.NormalizeProgressStatus(status), "Reussi", StringComparison.OrdinalIgnoreCase);
        }
    }
}
