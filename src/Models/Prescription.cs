/*
 * Models one prescription built from its typed records, with a list for each repeating record type
 * and single slots for patient, MyCareNet and prescriber records. Derived properties turn those
 * records into display values: header dates and identifiers, money totals, a status text, and
 * TUH-only values such as the original prescription number and a filler medication count.
 * Validation results sit in separate content and structure lists, and only the content lists drive
 * HasErrors, HasWarnings and Status. ValidationError and ValidationWarning hold the same four
 * fields: a code, a line, a message and a field name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLor.Models
{
    /// <summary>
    /// Represents a complete prescription with all its parts
    /// </summary>
    public class Prescription
    {
        /// <summary>
        /// Cache for PrescriptionNumberDisplay, filled on the first read and never reset, so later
        /// changes to PrescriptionNumber, IsTUH or Specialties do not reach the display value.
        /// </summary>
        private string? _prescriptionNumberDisplay;
        public string PrescriptionNumber { get; set; } = string.Empty;
        public List<Type2Record> Headers { get; } = new();
        /// <summary>
        /// The first Type 2 record wins when several were added; the value is null when none were.
        /// </summary>
        public Type2Record? Header => Headers.Count > 0 ? Headers[0] : null;
        public List<Type3Record> Specialties { get; set; } = new();
        public List<Type4Record> MagistralPreparations { get; set; } = new();
        public List<Type5Record> MagistralHeaders { get; set; } = new();
        public List<Type6Record> Attestations { get; set; } = new();
        public List<Type7Record> MyCareNetChapterIV { get; set; } = new();
        public Type9Record? PatientInfo { get; set; }
        public TypeSRecord? MyCareNetInfo { get; set; }
        public TypeGRecord? PrescriberInfo { get; set; }
        
        public string PrescriptionNumberDisplay
        {
            get
            {
                if (_prescriptionNumberDisplay != null)
                    return _prescriptionNumberDisplay;

                // Leading zeros are stripped but one digit is kept: "00012345" gives "12345", and
                // "0000" trims to empty and pads back to "0".
                string number = string.IsNullOrEmpty(PrescriptionNumber)
                    ? string.Empty
                    : PrescriptionNumber.TrimStart('0').PadLeft(1, '0');

                if (IsTUH)
                {
                    // For TUH, the first specialty row whose original number is non-blank and not
                    // all zeros replaces the number, with the same zero trimming.
                    foreach (Type3Record spec in Specialties)
                    {
                        string orig = spec.OriginalPrescriptionNumber?.Trim() ?? string.Empty;
                        if (orig.Length > 0 && orig != "00000000")
                        {
                            number = orig.TrimStart('0').PadLeft(1, '0');
                            break;
                        }
                    }
                }

                _prescriptionNumberDisplay = number;
                return number;
            }
        }

        /// <summary>
        /// Without a header, both dates fall back to DateTime.MinValue instead of null.
        /// </summary>
        public DateTime DeliveryDate => Header?.DeliveryDate ?? DateTime.MinValue;
        public DateTime PrescriptionDate => Header?.PrescriptionDate ?? DateTime.MinValue;
        /// <summary>
        /// Last name comes first; when PatientInfo is missing, the lone space is trimmed away and
        /// the result is an empty string.
        /// </summary>
        public string PatientName => $"{PatientInfo?.BeneficiaryLastName} {PatientInfo?.BeneficiaryFirstName}".Trim();
        public string MutualFund => Header?.MutualFundNumber ?? string.Empty;
        public string NISS => Header?.NISS?.Trim() ?? string.Empty;
        /// <summary>
        /// Adds the PublicPrice of every specialty to the BasePrice of every magistral header;
        /// MagistralPreparations (Type 4) are not summed.
        /// </summary>
        public decimal TotalAmount => Specialties.Sum(s => s.PublicPrice) + MagistralHeaders.Sum(m => m.BasePrice);
        public decimal TotalTicketModerator => Specialties.Sum(s => s.TicketModerator) + MagistralHeaders.Sum(m => m.TicketModerator);
        public List<ValidationError> ValidationErrors { get; set; } = new();
        public List<ValidationWarning> ValidationWarnings { get; set; } = new();
        public List<ValidationError> StructureErrors { get; } = new();
        public List<ValidationWarning> StructureWarnings { get; } = new();
        public bool HasErrors => ValidationErrors.Count > 0;
        public bool HasWarnings => ValidationWarnings.Count > 0;
        /// <summary>
        /// Errors take precedence over warnings; StructureErrors and StructureWarnings do not
        /// affect this text.
        /// </summary>
        public string Status => HasErrors ? "❌ Fouten" : HasWarnings ? "⚠️ Waarschuwingen" : "✅ OK";
        public string SearchText { get; set; } = string.Empty;

        // ── TUH / CAPDATA ───────────────────────────────────────────────────────
        public bool IsTUH { get; set; }

        // MZG/CAPDATA supplementary honorarium CNK rows — excluded from filler medication count
        private static readonly string[] HonorariumCnks = ["5520465", "5520523", "5521059"];

        /// <summary>
        /// An exact, case-sensitive string match; a null code returns false before the array is
        /// searched.
        /// </summary>
        public static bool IsHonorariumCnk(string cnk) =>
            cnk != null && Array.Exists(HonorariumCnks, c => c == cnk);

        /// <summary>
        /// TUH: total filler medication count = sum of the quantities over all Type 3 rows,
        /// excluding the supplementary honorarium rows (CNKs 5520465, 5520523, 5521059).
        /// </summary>
        public string PillenCountDisplay
        {
            get
            {
                // Non-TUH prescriptions show an empty count rather than zero.
                if (!IsTUH) return string.Empty;
                decimal total = Specialties
                    .Where(s => !IsHonorariumCnk(s.INAMICode))
                    .Sum(s => s.Quantity);
                // The cast truncates fractions, so quantities summing to 12.5 display as "12"; N0
                // adds the current culture's group separators to large counts.
                return ((int)total).ToString("N0");
            }
        }

        /// <summary>Medication schema indicator of the patient record, trimmed.</summary>
        public string MedicationSchemaIndicatorValue =>
            PatientInfo?.MedicationSchemaIndicator?.Trim() ?? string.Empty;

        /// <summary>True when a medication schema exists (indicator != 0 and != empty).</summary>
        public bool HasMedicationSchema =>
            MedicationSchemaIndicatorValue.Length > 0 &&
            MedicationSchemaIndicatorValue != "0";

        /// <summary>
        /// True when a medication schema exists and its validation date is filled.
        /// </summary>
        public bool IsMedicationSchemaValid =>
            HasMedicationSchema &&
            (PatientInfo?.MedicationSchemaModificationValidationDate ?? DateTime.MinValue) != DateTime.MinValue;

        // Count specialty lines
        public int SpecialtyCount => Specialties.Count;
    }

    /// <summary>
    /// Represents a validation error
    /// </summary>
    public class ValidationError
    {
        /// <summary>
        /// Callers set all four values; by default the strings are empty and LineNumber is 0.
        /// </summary>
        public string Code { get; set; } = string.Empty;
        public int LineNumber { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Field { get; set; } = string.Empty;
    }

    /// <summary>
    /// Represents a validation warning
    /// </summary>
    public class ValidationWarning
    {
        /// <summary>
        /// Same shape as ValidationError, kept as a separate type so that warnings and errors go
        /// into distinct lists.
        /// </summary>
        public string Code { get; set; } = string.Empty;
        public int LineNumber { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Field { get; set; } = string.Empty;
    }
}
