/*
 * Holds the parsed content of one tarification file. CYREVIAFileInfo ties together the type 1
 * header and the footer record, derives display values from them and collects file-level messages.
 * Type1Record to Type4Record carry the raw fields of each record kind on top of CYREVIARecord's
 * line number. Every derived property reads Header or Footer again on each access, so it reflects
 * whichever records are assigned at that moment. When a record is missing it falls back to a
 * placeholder text, 0 or false. Messages only grow, and the error and warning flags are recomputed
 * from the whole list each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLor.Models
{
    /// <summary>
    /// Represents a complete CYREVIA file with all its records
    /// </summary>
    public class CYREVIAFileInfo
    {
        public string FileName { get; set; } = string.Empty;
        public Type1Record? Header { get; set; }
        public TypeTRecord? Footer { get; set; }
        /// <summary>
        /// Stamped with local time when the object is constructed, not when records are later
        /// assigned.
        /// </summary>
        public DateTime LoadedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Physical data lines in the file.
        /// </summary>
        public int PhysicalLineCount { get; set; }

        /// <summary>
        /// Trims the pharmacy id. The fallback text appears only when there is no header, since an
        /// assigned header with an empty id yields an empty string.
        /// </summary>
        public string CYREVIANumber => Header?.PharmacyId?.Trim() ?? "Onbekend";
        /// <summary>
        /// Unlike CYREVIANumber, the period is not trimmed, so surrounding padding makes
        /// FormattedPeriod fall through to the raw value.
        /// </summary>
        public string Period => Header?.TarificationPeriod ?? "Onbekend";
        public string FormattedPeriod
        {
            get
            {
                // Only a six-character numeric period is split as year/month, for example "202403"
                // becomes "2024/03". Anything else, including the fallback text, is returned
                // unchanged.
                if (Period.Length == 6 && int.TryParse(Period, out _))
                    return $"{Period.Substring(0, 4)}/{Period.Substring(4, 2)}";
                return Period;
            }
        }
        /// <summary>
        /// Protocol version the file was produced with, e.g. "14.01" / "15.00".
        /// </summary>
        public string ProtocolVersion
        {
            get
            {
                // Both parts are trimmed, so a header with main "14" and secondary "01" gives
                // "14.01". Without a main number the result is the fallback text, whatever the
                // secondary holds.
                string main = Header?.MainVersionNumber?.Trim() ?? string.Empty;
                string secondary = Header?.SecondaryVersionNumber?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(main))
                {
                    return "onbekend";
                }
                return $"{main}.{secondary}";
            }
        }

        /// <summary>Protocol version as <c>major*100+minor</c> (e.g. 1401), or 0 if unknown.</summary>
        public int ProtocolVersionNumber
        {
            get
            {
                string major = Header?.MainVersionNumber?.Trim() ?? string.Empty;
                string minor = Header?.SecondaryVersionNumber?.Trim() ?? string.Empty;
                // Both parts must parse and the major must be positive. "15" with "00" gives 1500,
                // and "14" with either "1" or "01" gives 1401. A missing header or any unparseable
                // part yields 0.
                if (int.TryParse(major, out var maj) && int.TryParse(minor, out var min) && maj > 0)
                {
                    return maj * 100 + min;
                }
                return 0;
            }
        }

        /// <summary>
        /// Protocol versions this viewer has been taught to read.
        /// </summary>
        public static readonly int[] KnownProtocolVersions = { 1401, 1402, 1500, 1501 };

        /// <summary>
        /// Exact match against the list. The unknown value 0 is not in it, so a file without a
        /// usable header version is never reported as known.
        /// </summary>
        public bool IsKnownProtocolVersion =>
            Array.IndexOf(KnownProtocolVersions, ProtocolVersionNumber) >= 0;
        /// <summary>
        /// Exact, untrimmed comparison: only the string "1" marks a TUH file.
        /// </summary>
        public bool IsTUHFile => Header?.TUHIndicator == "1";
        /// <summary>
        /// Both footer totals read 0 when no footer is present, which cannot be told apart from a
        /// footer that really states zero.
        /// </summary>
        public decimal TotalAmountFromFooter => Footer?.NetAmountToInvoice ?? 0;
        public int TotalLinesFromFooter => Footer?.TotalNumberOfLines ?? 0;

        /// <summary>
        /// Getter-only, so the list instance is never replaced. Entries arrive through AddMessage
        /// or directly on the list and keep insertion order.
        /// </summary>
        public List<FileMessage> Messages { get; } = new();
        /// <summary>
        /// Scanned on every access, so a message added later is reflected at once.
        /// </summary>
        public bool HasFileErrors => Messages.Any(m => m.Severity == FileMessageSeverity.Error);
        public bool HasFileWarnings => Messages.Any(m => m.Severity == FileMessageSeverity.Warning);

        /// <summary>
        /// Appends without de-duplication, so repeating a call with the same code repeats the
        /// entry.
        /// </summary>
        public void AddMessage(FileMessageSeverity severity, string code, string message)
        {
            Messages.Add(new FileMessage { Severity = severity, Code = code, Message = message });
        }
    }

    /// <summary>
    /// A single file-level finding. Code is free text chosen by whoever calls AddMessage, and no
    /// value is checked here.
    /// </summary>
    public class FileMessage
    {
        public FileMessageSeverity Severity { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Any severity other than Error or Warning gets the information symbol. The trailing
        /// U+FE0F selects the emoji presentation of the preceding symbol.
        /// </summary>
        public string Icon => Severity switch
        {
            FileMessageSeverity.Error => "❌",
            FileMessageSeverity.Warning => "⚠\uFE0F",
            _ => "ℹ\uFE0F"
        };
        /// <summary>
        /// The icon, one space, then the message. Code is not part of the text.
        /// </summary>
        public override string ToString() => $"{Icon} {Message}";
    }

    /// <summary>
    /// Base class for all CYREVIA records
    /// </summary>
    public abstract class CYREVIARecord
    {
        /// <summary>
        /// Defaults to 0, and none of these classes sets it, so whatever builds a record must fill
        /// it in.
        /// </summary>
        public int LineNumber { get; set; }
    }

    /// <summary>
    /// Type 1 record - File header
    /// </summary>
    public class Type1Record : CYREVIARecord
    {
        /// <summary>
        /// Each record class defaults RecordType to its own type code. The public setter still lets
        /// a builder overwrite it.
        /// </summary>
        public string RecordType { get; set; } = "1";
        public string PharmacyId { get; set; } = string.Empty;
        public string PharmacyInamiNumber { get; set; } = string.Empty;
        public string TarificationPeriod { get; set; } = string.Empty;
        public string SoftwareHouseId { get; set; } = string.Empty;
        public string MainVersionNumber { get; set; } = string.Empty;
        public string SecondaryVersionNumber { get; set; } = string.Empty;
        public string Filler1 { get; set; } = string.Empty;
        public string SoftwareId { get; set; } = string.Empty;
        public string SoftwareVersion { get; set; } = string.Empty;
        public string TUHIndicator { get; set; } = string.Empty;
        public string TUHFileFollowsIndicator { get; set; } = string.Empty;
        public string Filler2 { get; set; } = string.Empty;
        public string CheckDigit { get; set; } = string.Empty;
    }

    /// <summary>
    /// Type 2 record - Prescription header
    /// </summary>
    public class Type2Record : CYREVIARecord
    {
        public string RecordType { get; set; } = "2";
        public string PrescriptionNumber { get; set; } = string.Empty;
        public string SequenceNumber { get; set; } = string.Empty;
        /// <summary>
        /// Non-nullable, so a date that is never assigned holds DateTime.MinValue rather than an
        /// empty value. PrescriptionDate and TUHDeliveryDate behave the same way.
        /// </summary>
        public DateTime DeliveryDate { get; set; }
        public string MutualFundNumber { get; set; } = string.Empty;
        public string BeneficiaryCategory { get; set; } = string.Empty;
        public string BeneficiaryRegistrationNumber { get; set; } = string.Empty;
        public string NISS { get; set; } = string.Empty;
        public DateTime PrescriptionDate { get; set; }
        public string UrgencyFeesIndicator { get; set; } = string.Empty;
        public string CPASId { get; set; } = string.Empty;
        public string PrescriberSuspendedIndicator { get; set; } = string.Empty;
        public string ManualTarificationIndicator { get; set; } = string.Empty;
        public string DeferredDeliveryFormIndicator { get; set; } = string.Empty;
        public string CPASSpecificSituation { get; set; } = string.Empty;
        public string DeliveryMoment { get; set; } = string.Empty;
        public string UniqueOccasionalDeliveryIndicator { get; set; } = string.Empty;
        public string HospitalizationIndicator { get; set; } = string.Empty;
        public string MAFIndicator { get; set; } = string.Empty;
        public string RID { get; set; } = string.Empty;
        public string CentralArchivingIndicator { get; set; } = string.Empty;
        public string FullReimbursementIndicator { get; set; } = string.Empty;
        public string Filler { get; set; } = string.Empty;
        public string CheckDigit { get; set; } = string.Empty;
    }

    /// <summary>
    /// Type 3 record - Product detail (per product per prescription)
    /// </summary>
    public class Type3Record : CYREVIARecord
    {
        public string RecordType { get; set; } = "3";
        public string PrescriptionNumber { get; set; } = string.Empty;
        public string SequenceNumber { get; set; } = string.Empty;
        public string UniqueBarcode { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string AttestationType { get; set; } = string.Empty;
        public decimal PublicPrice { get; set; }      // P/F
        public string PriceType { get; set; } = string.Empty;
        public decimal TicketModerator { get; set; }  // M
        public string DeferredDeliveryIndicator { get; set; } = string.Empty;
        public string OriginalPrescriptionNumber { get; set; } = string.Empty;
        public string DCISubstitutionIndicator { get; set; } = string.Empty;
        public string NonReimbursedIndicator { get; set; } = string.Empty;
        public string TUHDeviationIndicator { get; set; } = string.Empty;
        public string PrescriberIdNumber { get; set; } = string.Empty;
        public string INAMICode { get; set; } = string.Empty;
        public string RizivCode { get; set; } = string.Empty;
        public string PMIIndicator { get; set; } = string.Empty;
        public string ShortDurationTherapyIndicator { get; set; } = string.Empty;
        public decimal Quantity { get; set; }         // T
        /// <summary>
        /// Delivery date of a TUH record.
        /// </summary>
        public DateTime TUHDeliveryDate { get; set; }
        /// <summary>
        /// TUH-specific fields sit alongside the regular ones on every type 3 record and stay empty
        /// strings when not filled.
        /// </summary>
        public string TUHRID { get; set; } = string.Empty;
        public string TUHCentralArchivingIndicator { get; set; } = string.Empty;
        public string CheckDigit { get; set; } = string.Empty;

        /// <summary>
        /// True when a RIZIV code is present and is not "0000000".
        /// </summary>
        public bool IsUnitDelivery => !string.IsNullOrWhiteSpace(RizivCode)
            && RizivCode != "0000000";
    }

    /// <summary>
    /// Type 4 record - Product name
    /// </summary>
    public class Type4Record : CYREVIARecord
    {
        public string RecordType { get; set; } = "4";
        public string PrescriptionNumber { get; set; } = string.Empty;
        public string SequenceNumber { get; set; } = string.Empty;
        public string NationalCode { get; set; } = string.Empty;
        public string Filler1 { get; set; } = string.Empty;
        /// <summary>
        /// Kept as text here, whereas Type3Record.Quantity is a decimal, so the two are not
        /// directly comparable without parsing.
        /// </summary>
        public string Quantity { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 0 when not set, which looks the same as a real zero price.
        /// </summary>
        public decimal BasePrice { get; set; }
        public string AdditionalMention { get; set; } = string.Empty;
        public string Filler2 { get; set; } = string.Empty;
        public string NonReimbursableIndicator { get; set; } = string.Empty;
        public string Filler3 { get; set; } = string.Empty;
        public string CheckDigit { get; set; } = string.Empty;
    }
}
