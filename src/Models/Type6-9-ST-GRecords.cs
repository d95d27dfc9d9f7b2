/*
 * Holds the parsed fields of six record types from one fixed-layout family. Types 6, 7, 9, G and S
 * each carry a PrescriptionNumber and a SequenceNumber, while type T ends a pharmacy message and
 * carries totals instead. Each class is a plain property bag derived from CYREVIARecord with no
 * logic of its own. RecordType defaults to the record's own code, text fields default to empty
 * strings, and an unset date stays DateTime.MinValue. Prescription keeps types 6 and 7 in lists
 * and types 9, S and G in single slots.
 */
using System;

namespace LanmeLor.Models
{
    /// <summary>
    /// Type 6 record - Vergoedbaarheidsvraag (Reimbursability request)
    /// </summary>
    public class Type6Record : CYREVIARecord
    {
        /// <summary>
        /// RecordType is a settable string with a default, not a constant, so a parsed value can
        /// replace it.
        /// </summary>
        public string RecordType { get; set; } = "6";
        public string PrescriptionNumber { get; set; } = string.Empty;
        public string SequenceNumber { get; set; } = string.Empty;
        /// <summary>
        /// Both sequence numbers are strings, so comparing them is textual rather than numeric.
        /// </summary>
        public string CorrespondingSequenceNumber { get; set; } = string.Empty;
        public string CNKCode { get; set; } = string.Empty;
        public string ReimbursementCategory { get; set; } = string.Empty;
        public string AuthorizationNumber { get; set; } = string.Empty;
        public string FeeIndicators { get; set; } = string.Empty;
        /// <summary>
        /// The only numeric field in this record; codes, categories and indicators all stay text.
        /// </summary>
        public decimal FeeAmount { get; set; }
        public string FirstDeliveryIndicator { get; set; } = string.Empty;
        public string CareTrajectDetailIndicator { get; set; } = string.Empty;
        public string GTINCode { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string ChapterIVVIIExceptionIndicator { get; set; } = string.Empty;
        public string Filler { get; set; } = string.Empty;
        public string CheckDigit { get; set; } = string.Empty;
    }

    /// <summary>
    /// Type 7 record - MyCareNet Chapter IV info
    /// </summary>
    public class Type7Record : CYREVIARecord
    {
        public string RecordType { get; set; } = "7";
        public string PrescriptionNumber { get; set; } = string.Empty;
        public string SequenceNumber { get; set; } = string.Empty;
        public string CorrespondingSequenceNumber { get; set; } = string.Empty;
        public string CNKCode { get; set; } = string.Empty;
        /// <summary>
        /// A date that is never assigned stays at DateTime.MinValue, the default for DateTime.
        /// </summary>
        public DateTime ConsultationDate { get; set; }
        public DateTime RequestedDate { get; set; }
        public string SenderNationalUnion { get; set; } = string.Empty;
        public string AuthorizationTypeIndicator { get; set; } = string.Empty;
        public string ParagraphNumber { get; set; } = string.Empty;
        public string Criterion { get; set; } = string.Empty;
        public string Filler { get; set; } = string.Empty;
        public string CheckDigit { get; set; } = string.Empty;
    }

    /// <summary>
    /// Type 9 record - MyCareNet Chapter I and IV patient information
    /// </summary>
    public class Type9Record : CYREVIARecord
    {
        public string RecordType { get; set; } = "9";
        public string PrescriptionNumber { get; set; } = string.Empty;
        public string SequenceNumber { get; set; } = string.Empty;
        /// <summary>
        /// Prescription.PatientName joins these two fields as last name followed by first name.
        /// </summary>
        public string BeneficiaryLastName { get; set; } = string.Empty;
        public string BeneficiaryFirstName { get; set; } = string.Empty;
        public DateTime BirthDate { get; set; }
        public string BeneficiaryCode1 { get; set; } = string.Empty;
        public string BeneficiaryCode2 { get; set; } = string.Empty;
        public DateTime MyCareNetConsultationDate { get; set; }
        public string MyCareNetMessageLayoutVersion { get; set; } = string.Empty;
        public string Gender { get; set; } = string.Empty;
        /// <summary>
        /// Prescription reads this value trimmed, and a blank value or "0" there means no
        /// medication schema.
        /// </summary>
        public string MedicationSchemaIndicator { get; set; } = string.Empty;
        /// <summary>
        /// Prescription.IsMedicationSchemaValid treats DateTime.MinValue here as a date that was
        /// not filled in.
        /// </summary>
        public DateTime MedicationSchemaModificationValidationDate { get; set; }
        public string Filler { get; set; } = string.Empty;
        public string CheckDigit { get; set; } = string.Empty;
    }

    /// <summary>
    /// Type G record - Identification of Prescriber and Establishment Stay number
    /// </summary>
    public class TypeGRecord : CYREVIARecord
    {
        public string RecordType { get; set; } = "G";
        public string PrescriptionNumber { get; set; } = string.Empty;
        public string SequenceNumber { get; set; } = string.Empty;
        /// <summary>
        /// Both identifiers are kept as text, so any leading characters stay exactly as assigned.
        /// </summary>
        public string PrescriberIdentificationNumber { get; set; } = string.Empty;
        public string EstablishmentStayNumber { get; set; } = string.Empty;
        public string Filler { get; set; } = string.Empty;
        public string CheckDigit { get; set; } = string.Empty;
    }

    /// <summary>
    /// Type S record - MyCareNet Data Chapter IV-S
    /// </summary>
    public class TypeSRecord : CYREVIARecord
    {
        public string RecordType { get; set; } = "S";
        public string PrescriptionNumber { get; set; } = string.Empty;
        public string SequenceNumber { get; set; } = string.Empty;
        /// <summary>
        /// The insurability period is held as two separate DateTime values, each defaulting to
        /// DateTime.MinValue.
        /// </summary>
        public DateTime InsurabilityPeriodStartDate { get; set; }
        public DateTime InsurabilityPeriodEndDate { get; set; }
        public string MyCareNetEngagementControlCode { get; set; } = string.Empty;
        public string MyCareNetAccreditationNumber { get; set; } = string.Empty;
        public string PCDataConsultationIndicator { get; set; } = string.Empty;
        public string OTControlCode { get; set; } = string.Empty;
        public string OTPatientAttributesControlCode { get; set; } = string.Empty;
        public string MAFYear1 { get; set; } = string.Empty;
        public string MAFYear2 { get; set; } = string.Empty;
        /// <summary>
        /// This record has two filler fields on either side of FullReimbursementIndicator, so they
        /// are numbered to tell them apart.
        /// </summary>
        public string Filler1 { get; set; } = string.Empty;
        public string FullReimbursementIndicator { get; set; } = string.Empty;
        public string Filler2 { get; set; } = string.Empty;
        public string CheckDigit { get; set; } = string.Empty;
    }

    /// <summary>
    /// Type T record - Pharmacy message end record
    /// </summary>
    public class TypeTRecord : CYREVIARecord
    {
        public string RecordType { get; set; } = "T";
        /// <summary>
        /// Unlike the other five types, this record has no PrescriptionNumber or SequenceNumber; it
        /// is identified by PharmacyTitularINAMINumber.
        /// </summary>
        public string PharmacyTitularINAMINumber { get; set; } = string.Empty;
        /// <summary>
        /// Each total keeps its raw text next to a parsed value, so the characters as read stay
        /// available beside TotalNumberOfLines and NetAmountToInvoice.
        /// </summary>
        public string TotalNumberOfLinesRaw { get; set; } = string.Empty;
        public int TotalNumberOfLines { get; set; }
        public string NetAmountToInvoiceRaw { get; set; } = string.Empty;
        public decimal NetAmountToInvoice { get; set; }
        public string Filler { get; set; } = string.Empty;
        /// <summary>
        /// Like every record type in this file, this record keeps its CheckDigit as text.
        /// </summary>
        public string CheckDigit { get; set; } = string.Empty;
    }
}
