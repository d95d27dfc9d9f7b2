/*
 * Reads a fixed-width CYREVIA tarification file, decoded as code page 850, into a list of
 * Prescription objects, and records findings about the whole file in FileInfo. ParseFileAsync runs
 * ParseFile on the thread pool. ParseFile reads the file line by line, drops blank lines and lines
 * that are not exactly RECORD_LENGTH characters, and dispatches on the first character of each
 * remaining line. A Type 2 record opens a Prescription; the 3–7, 9, G and S records that follow
 * are parsed through ParseRecord and attached by AddRecordToPrescription, which shares an inDetail
 * flag with the loop. Problems inside a prescription become StructureWarnings on that
 * prescription, while counters gathered in the loop become FileInfo messages after the last line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanmeLor.Models;

namespace LanmeLor.Services
{
    /// <summary>
    /// Parser voor CYREVIA tarificatiebestanden
    /// </summary>
    public class CYREVIAParser
    {
        /// <summary>
        /// Every record must be exactly this many characters once trailing ^Z characters are
        /// removed; any other line is counted and skipped. This guarantees that every offset the
        /// record parsers read, up to the check digit at indices 106–107, exists in a parsed line.
        /// </summary>
        private const int RECORD_LENGTH = 108;
        /// <summary>
        /// Caps how many line numbers each skipped-line list keeps, while the matching counters
        /// stay exact. For example, 13 bad lines give a count of 13, but only the first 10 line
        /// numbers are listed.
        /// </summary>
        private const int MAX_LINE_NUMBERS_IN_MESSAGE = 10;

        // Code page 850 is used for CYREVIA exchange files.
        private readonly Encoding _encoding;

        /// <summary>
        /// Holds file-level results: header, footer, physical line count and messages. ParseFile
        /// fills it and replaces it with a fresh instance at the start of every parse, so it
        /// describes the most recent file read by this instance.
        /// </summary>
        public CYREVIAFileInfo FileInfo { get; private set; } = new CYREVIAFileInfo();

        public CYREVIAParser()
        {
            // On .NET Core and later, code pages such as 850 are only available after
            // CodePagesEncodingProvider is registered. Without this call, GetEncoding(850) throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _encoding = Encoding.GetEncoding(850);
        }

        #region Public Methods

        /// <summary>
        /// Parse CYREVIA bestand en retourneer alle voorschriften
        /// </summary>
        public Task<List<Prescription>> ParseFileAsync(
            string filePath,
            IProgress<ParseProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Runs the synchronous parse on a thread-pool thread. If the token is already
            // cancelled before the work starts, the task ends cancelled without parsing.
            // Cancellation after that surfaces from the per-line check inside ParseFile. I/O
            // errors, such as a missing file, come back through the returned task.
            return Task.Run(() => ParseFile(filePath, progress, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Makes a single pass over the file and returns prescriptions in file order. Structural
        /// problems never stop the parse; they only produce warnings or FileInfo messages. Only I/O
        /// failures and cancellation throw.
        /// </summary>
        private List<Prescription> ParseFile(
            string filePath,
            IProgress<ParseProgress>? progress,
            CancellationToken cancellationToken)
        {
            var prescriptions = new List<Prescription>();
            // Holds every prescription number that has opened a Prescription. HashSet.Add returns
            // false on a repeat, which is how duplicates are detected.
            var prescriptionNumbersSeen = new HashSet<string>();
            // The prescription that subsequent records attach to. It stays null until the first
            // Type 2 record and is never set back to null after that.
            Prescription? currentPrescription = null;
            // Becomes true once a product line (Type 3–7) has been attached to the current
            // prescription. It is passed by ref to AddRecordToPrescription and reset by every new
            // Type 2 record.
            bool inDetail = false;

            // Counts every line read, blank ones included; this is the number quoted in messages
            // and warnings.
            int lineNumber = 0;
            // Counts only non-blank lines. It drives the check that Type 1 comes first and becomes
            // PhysicalLineCount.
            int physicalLines = 0;
            // Counts well-formed records of a known type, orphans included. Lines of the wrong
            // length and lines of unknown type are not counted.
            int totalRecords = 0;
            int type1Count = 0;
            int footerCount = 0;
            // Counts non-blank lines that come after the first T record, whatever their length or
            // type, so a second T is counted too.
            int recordsAfterFooter = 0;
            int invalidLengthCount = 0;
            var invalidLengthLines = new List<int>();
            int unknownTypeCount = 0;
            var unknownTypeLines = new List<int>();
            int orphanRecordCount = 0;
            var orphanRecordLines = new List<int>();

            FileInfo = new CYREVIAFileInfo { FileName = Path.GetFileName(filePath) };

            // BOM detection is off, so the bytes are always decoded as code page 850, even if the
            // file starts with a UTF byte-order mark.
            using var reader = new StreamReader(filePath, _encoding, detectEncodingFromByteOrderMarks: false);
            // The Math.Max(1, ...) guard keeps the progress percentage from dividing by zero on an
            // empty file.
            long totalBytes = Math.Max(1, reader.BaseStream.Length);

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Checked once per line, so cancellation takes effect between lines and never in
                // the middle of a record.
                cancellationToken.ThrowIfCancellationRequested();
                lineNumber++;

                // Trim trailing ^Z (0x1A) DOS-EOF marker — it's a file marker, not record content.
                line = line.TrimEnd('\u001A');
                // Only ^Z is trimmed. Trailing spaces stay part of the line, so a record padded
                // with spaces still measures 108.
                if (string.IsNullOrWhiteSpace(line)) continue; // blank lines are valid CR/LF separators

                physicalLines++;
                // This runs before the length check, so malformed lines after the footer are also
                // counted as lines after record T.
                if (footerCount > 0) recordsAfterFooter++;

                // The length check comes before type dispatch. A short line that would otherwise
                // be a known type is therefore reported only as an invalid length, and it never
                // reaches a prescription.
                if (line.Length != RECORD_LENGTH)
                {
                    invalidLengthCount++;
                    if (invalidLengthLines.Count < MAX_LINE_NUMBERS_IN_MESSAGE)
                        invalidLengthLines.Add(lineNumber);
                    continue;
                }

                var recordType = line[0];
                switch (recordType)
                {
                    case '1':
                        type1Count++;
                        // Only the first Type 1 record becomes Header; repeats are only counted,
                        // for MULTIPLE_TYPE1. Because physicalLines is used, blank lines before
                        // the header do not trigger TYPE1_NOT_FIRST, but any earlier non-blank
                        // line does, even one of invalid length.
                        if (type1Count == 1)
                        {
                            FileInfo.Header = ParseType1Record(line, lineNumber);
                            if (physicalLines != 1)
                                FileInfo.AddMessage(FileMessageSeverity.Error, "TYPE1_NOT_FIRST",
                                    $"Record 1 (begin zending) staat niet op de eerste regel (regel {lineNumber}).");
                        }
                        totalRecords++;
                        break;

                    case 'T':
                        footerCount++;
                        // Only the first T record becomes Footer. Later ones are counted for
                        // MULTIPLE_TYPET and also as records after the footer.
                        if (footerCount == 1) FileInfo.Footer = ParseTypeTRecord(line, lineNumber);
                        // Anything after the closing record is not CYREVIA.
                        totalRecords++;
                        break;

                    case '8':
                        // Nomenclature-lijnen worden voorlopig niet verder uitgediept.
                        totalRecords++;
                        break;

                    case '2':
                        var type2Record = ParseType2Record(line, lineNumber);
                        totalRecords++;
                        // TUH: several chapter IV VII prescriptions for the same prescriber share
                        // one prescription number and can end up on consecutive lines. Keep them as
                        // separate Prescription objects, but bundle identical consecutive headers.
                        if (currentPrescription != null
                            && currentPrescription.PrescriptionNumber == type2Record.PrescriptionNumber
                            && !inDetail
                            && currentPrescription.PatientInfo == null
                            && currentPrescription.MyCareNetInfo == null
                            && currentPrescription.PrescriberInfo == null)
                        {
                            currentPrescription.Headers.Add(type2Record);
                            // Leaving the switch here skips the duplicate-number check below, so
                            // bundled headers never raise DUPLICATE_PRESCRIPTION_NUMBER.
                            break;
                        }
                        currentPrescription = new Prescription
                        {
                            PrescriptionNumber = type2Record.PrescriptionNumber
                        };
                        currentPrescription.Headers.Add(type2Record);
                        // Resetting inDetail keeps the product lines of the previous prescription
                        // from making this prescription's 9, S or G records look out of order.
                        inDetail = false;
                        prescriptions.Add(currentPrescription);
                        // A prescription number that occurs more than once (e.g. two pharmacists
                        // using the same number) still parses fine; flag it as a validation source.
                        if (!prescriptionNumbersSeen.Add(type2Record.PrescriptionNumber))
                        {
                            currentPrescription.StructureWarnings.Add(new ValidationWarning
                            {
                                Code = "DUPLICATE_PRESCRIPTION_NUMBER",
                                Message = "Dit voorschriftnummer komt al eerder in het bestand voor",
                                Field = "PrescriptionNumber",
                                LineNumber = lineNumber
                            });
                        }
                        break;

                    case '3': case '4': case '5': case '6': case '7': case '9': case 'G': case 'S':
                        // For the characters handled in this case, ParseRecord returns a typed
                        // record. The null check only guards its fallback branch.
                        var record = ParseRecord(line, lineNumber);
                        if (record != null)
                        {
                            totalRecords++;
                            // This can only happen before the first Type 2 record, because
                            // currentPrescription is never set back to null afterwards.
                            if (currentPrescription == null)
                            {
                                // Detail/header record without a Type 2 parent: nothing to group on.
                                orphanRecordCount++;
                                if (orphanRecordLines.Count < MAX_LINE_NUMBERS_IN_MESSAGE)
                                    orphanRecordLines.Add(lineNumber);
                            }
                            else
                            {
                                // inDetail goes by ref, so a product line attached here changes
                                // how the next Type 2 record is bundled and whether later 9, S or
                                // G records are flagged as out of order.
                                AddRecordToPrescription(currentPrescription, record, ref inDetail);
                            }
                        }
                        break;

                    default:
                        unknownTypeCount++;
                        if (unknownTypeLines.Count < MAX_LINE_NUMBERS_IN_MESSAGE)
                            unknownTypeLines.Add(lineNumber);
                        break;
                }

                // Progress reporten (elke 5000 regels)
                if (lineNumber % 5000 == 0 && progress != null)
                {
                    // A report is only sent for lines that pass the blank and length checks; if
                    // the 5000th line is blank or has the wrong length, that report is skipped.
                    // Position is the base stream's offset, which includes bytes the StreamReader
                    // has already buffered, so the percentage is approximate and Math.Min caps it
                    // at 100. Example: 512000 of 1024000 bytes gives 50.
                    progress.Report(new ParseProgress
                    {
                        LineNumber = lineNumber,
                        RecordsProcessed = totalRecords,
                        PrescriptionsFound = prescriptions.Count,
                        Percentage = (int)Math.Min(100, reader.BaseStream.Position * 100 / totalBytes)
                    });
                }
            }

            // The count covers every non-blank line, including lines skipped for length or unknown
            // type.
            FileInfo.PhysicalLineCount = physicalLines;

            // Transmission structure.
            if (type1Count == 0)
                FileInfo.AddMessage(FileMessageSeverity.Error, "MISSING_TYPE1",
                    "Record 1 (begin zending) ontbreekt.");
            else if (type1Count > 1)
                FileInfo.AddMessage(FileMessageSeverity.Error, "MULTIPLE_TYPE1",
                    $"Record 1 (begin zending) komt {type1Count} keer voor.");

            if (footerCount == 0)
                FileInfo.AddMessage(FileMessageSeverity.Error, "MISSING_TYPET",
                    "Record T (einde zending) ontbreekt. Het bestand is mogelijk onvolledig.");
            else if (footerCount > 1)
                FileInfo.AddMessage(FileMessageSeverity.Error, "MULTIPLE_TYPET",
                    $"Record T (einde zending) komt {footerCount} keer voor.");

            // Reported only when there is exactly one footer; with several footers, MULTIPLE_TYPET
            // already covers the problem.
            if (recordsAfterFooter > 0 && footerCount == 1)
                FileInfo.AddMessage(FileMessageSeverity.Error, "RECORDS_AFTER_TYPET",
                    $"Er staan {recordsAfterFooter} regel(s) na record T (einde zending).");

            if (invalidLengthCount > 0)
                FileInfo.AddMessage(FileMessageSeverity.Error, "INVALID_RECORD_LENGTH",
                    $"{invalidLengthCount} regel(s) met een foute lengte (verwacht {RECORD_LENGTH} tekens) overgeslagen: " +
                    $"regel {FormatLineNumbers(invalidLengthLines, invalidLengthCount)}.");

            if (unknownTypeCount > 0)
                FileInfo.AddMessage(FileMessageSeverity.Warning, "UNKNOWN_RECORD_TYPE",
                    $"{unknownTypeCount} regel(s) met een onbekend recordtype overgeslagen: " +
                    $"regel {FormatLineNumbers(unknownTypeLines, unknownTypeCount)}.");

            if (orphanRecordCount > 0)
                FileInfo.AddMessage(FileMessageSeverity.Error, "RECORD_WITHOUT_TYPE2",
                    $"{orphanRecordCount} record(s) staan vóór het eerste voorschrift (Type 2) en zijn overgeslagen: " +
                    $"regel {FormatLineNumbers(orphanRecordLines, orphanRecordCount)}.");

            // The TUH flag is a property of the whole file, so it is copied onto every
            // prescription once all lines have been read.
            bool isTuh = FileInfo.IsTUHFile;
            foreach (var rx in prescriptions)
                rx.IsTUH = isTuh;

            // The final report always shows 100 percent, whatever the last periodic report showed,
            // and it is sent even for an empty file.
            progress?.Report(new ParseProgress
            {
                LineNumber = lineNumber,
                RecordsProcessed = totalRecords,
                PrescriptionsFound = prescriptions.Count,
                Percentage = 100
            });

            return prescriptions;
        }

        /// <summary>Join line numbers, marking the list when not all affected lines are listed.</summary>
        private static string FormatLineNumbers(List<int> lines, int totalCount)
        {
            // Example: lines [3, 7] with totalCount 2 give "3, 7". Ten stored lines with
            // totalCount 13 get ", …" appended to show the list is cut short.
            string joined = string.Join(", ", lines);
            return totalCount > lines.Count ? joined + ", …" : joined;
        }

        #endregion

        #region Record Parsing

        /// <summary>
        /// Maps the first character of the line to the matching record parser. Any unrecognised
        /// character gives null.
        /// </summary>
        private CYREVIARecord? ParseRecord(string line, int lineNumber)
        {
            if (line.Length < 1) return null;

            var recordType = line.Substring(0, 1);

            return recordType switch
            {
                "1" => ParseType1Record(line, lineNumber),
                "2" => ParseType2Record(line, lineNumber),
                "3" => ParseType3Record(line, lineNumber),
                "4" => ParseType4Record(line, lineNumber),
                "5" => ParseType5Record(line, lineNumber),
                "6" => ParseType6Record(line, lineNumber),
                "7" => ParseType7Record(line, lineNumber),
                "8" => ParseType8Record(line, lineNumber),
                "9" => ParseType9Record(line, lineNumber),
                "G" => ParseTypeGRecord(line, lineNumber),
                "S" => ParseTypeSRecord(line, lineNumber),
                "T" => ParseTypeTRecord(line, lineNumber),
                _ => null
            };
        }

        /// <summary>
        /// Record 1: Begin zending
        /// Posities lt. CYREVIA-flatbestandstructuur (1-based → 0-based substring):
        /// 1-7 Identificatienr/ID ritsbedrijf, 8-18 RIZIV-instellingsnr, 19-24 Tarificatieperiode,
        /// 25-27 ID v/h informaticahuis, 28-29 Hoofdversienr, 30-31 Secundair versienr,
        /// 39-43 ID v/h softwarepakket, 44-53 Versie v/h softwarepakket, 54 TUH- of bestandsindicator,
        /// 55 Indicator TUH-bestand volgt, 106-107 Checkcijfer.
        /// </summary>
        private Type1Record ParseType1Record(string line, int lineNumber)
        {
            // GetSubstring takes a 0-based start and a length. Index 0 holds the record type, so
            // PharmacyId reads indices 1–7 and CheckDigit reads the last two characters, indices
            // 106–107. Field values are kept as raw, untrimmed text.
            return new Type1Record
            {
                LineNumber = lineNumber,
                PharmacyId = GetSubstring(line, 1, 7),
                PharmacyInamiNumber = GetSubstring(line, 8, 11),
                TarificationPeriod = GetSubstring(line, 19, 6),
                SoftwareHouseId = GetSubstring(line, 25, 3),
                MainVersionNumber = GetSubstring(line, 28, 2),
                SecondaryVersionNumber = GetSubstring(line, 30, 2),
                SoftwareId = GetSubstring(line, 39, 5),
                SoftwareVersion = GetSubstring(line, 44, 10),
                TUHIndicator = GetSubstring(line, 54, 1),
                TUHFileFollowsIndicator = GetSubstring(line, 55, 1),
                CheckDigit = GetSubstring(line, 106, 2)
            };
        }

        /// <summary>
        /// Record 2: Aanvang voorschrift
        /// Posities lt. CYREVIA-flatbestandstructuur (1-based → 0-based substring):
        /// 1-8 Voorschriftnr, 9-11 Volgnr, 12-14 Ziekenfonds-/Mutuellenr, 15-16 Rechthebbendencategorie,
        /// 17-29 Rechthebbendenrnr (INSZ), 30-40 NISS, 41-48 Datum rec. v/h geneesmiddel,
        /// 50-53 ID CPAS, 54 Indicator voorschr. verkeerr. gesteld, 56 Indicator uitstelformulier,
        /// 77 Indic. centrale archivering,
        /// 79-86 Datum v/h voorschrift, 106-107 Checkcijfer.
        /// </summary>
        private Type2Record ParseType2Record(string line, int lineNumber)
        {
            // PrescriptionNumber is kept untrimmed, so the grouping in ParseFile compares all
            // eight characters exactly, including any spaces. Both dates go through ParseDate and
            // become DateTime.MinValue when blank or invalid.
            return new Type2Record
            {
                LineNumber = lineNumber,
                PrescriptionNumber = GetSubstring(line, 1, 8),
                SequenceNumber = GetSubstring(line, 9, 3),
                MutualFundNumber = GetSubstring(line, 12, 3),
                BeneficiaryCategory = GetSubstring(line, 15, 2),
                BeneficiaryRegistrationNumber = GetSubstring(line, 17, 13),
                NISS = GetSubstring(line, 30, 11),
                DeliveryDate = ParseDate(GetSubstring(line, 41, 8)),
                UrgencyFeesIndicator = GetSubstring(line, 49, 1),
                CPASId = GetSubstring(line, 50, 4),
                PrescriberSuspendedIndicator = GetSubstring(line, 54, 1),
                ManualTarificationIndicator = GetSubstring(line, 55, 1),
                DeferredDeliveryFormIndicator = GetSubstring(line, 56, 1),
                CPASSpecificSituation = GetSubstring(line, 57, 1),
                DeliveryMoment = GetSubstring(line, 58, 4),
                UniqueOccasionalDeliveryIndicator = GetSubstring(line, 62, 1),
                HospitalizationIndicator = GetSubstring(line, 63, 1),
                MAFIndicator = GetSubstring(line, 64, 1),
                RID = GetSubstring(line, 65, 12),
                CentralArchivingIndicator = GetSubstring(line, 77, 1),
                FullReimbursementIndicator = GetSubstring(line, 78, 1),
                PrescriptionDate = ParseDate(GetSubstring(line, 79, 8)),
                CheckDigit = GetSubstring(line, 106, 2)
            };
        }

        /// <summary>
        /// Record 3: Individualisering productlijn
        /// </summary>
        private Type3Record ParseType3Record(string line, int lineNumber)
        {
            // Amounts are stored with two implied decimals and divided by 100, so a PublicPrice of
            // "00001250" becomes 12.50. Quantity is not divided. INAMICode comes from the barcode
            // or the INAMI field, as chosen by GetCNKFromBarcodeOrINAMI.
            return new Type3Record
            {
                LineNumber = lineNumber,
                PrescriptionNumber = GetSubstring(line, 1, 8),
                SequenceNumber = GetSubstring(line, 9, 3),
                UniqueBarcode = GetSubstring(line, 12, 16),
                PublicPrice = ParseDecimal(GetSubstring(line, 28, 8)) / 100,
                TicketModerator = ParseDecimal(GetSubstring(line, 36, 6)) / 100,
                Category = GetSubstring(line, 42, 1),
                AttestationType = GetSubstring(line, 43, 1),
                PriceType = GetSubstring(line, 44, 1),
                Quantity = ParseDecimal(GetSubstring(line, 45, 8)),
                DeferredDeliveryIndicator = GetSubstring(line, 53, 1),
                OriginalPrescriptionNumber = GetSubstring(line, 54, 8),
                DCISubstitutionIndicator = GetSubstring(line, 62, 1),
                NonReimbursedIndicator = GetSubstring(line, 63, 1),
                TUHDeviationIndicator = GetSubstring(line, 64, 1),
                TUHDeliveryDate = ParseDate(GetSubstring(line, 65, 8)),
                PrescriberIdNumber = GetSubstring(line, 73, 11),
                INAMICode = GetCNKFromBarcodeOrINAMI(line),
                RizivCode = GetSubstring(line, 84, 7),
                PMIIndicator = GetSubstring(line, 91, 1),
                ShortDurationTherapyIndicator = GetSubstring(line, 92, 1),
                TUHRID = GetSubstring(line, 93, 12),
                TUHCentralArchivingIndicator = GetSubstring(line, 105, 1),
                CheckDigit = GetSubstring(line, 106, 2)
            };
        }

        /// <summary>
        /// Record 4: Productlijn voor magistrale bereiding
        /// </summary>
        private Type4Record ParseType4Record(string line, int lineNumber)
        {
            // Quantity and Unit stay as trimmed text rather than numbers. BasePrice uses the same
            // two-implied-decimals rule as the other amounts.
            return new Type4Record
            {
                LineNumber = lineNumber,
                PrescriptionNumber = GetSubstring(line, 1, 8),
                SequenceNumber = GetSubstring(line, 9, 3),
                NationalCode = GetSubstring(line, 12, 7),
                BasePrice = ParseDecimal(GetSubstring(line, 25, 6)) / 100,
                Quantity = GetSubstring(line, 31, 6).Trim(),
                Unit = GetSubstring(line, 37, 2).Trim(),
                AdditionalMention = GetSubstring(line, 39, 1),
                NonReimbursableIndicator = GetSubstring(line, 63, 1),
                CheckDigit = GetSubstring(line, 106, 2)
            };
        }

        /// <summary>
        /// Record 5: Globale kenmerken magistrale bereiding
        /// </summary>
        private Type5Record ParseType5Record(string line, int lineNumber)
        {
            // Both amounts are divided by 100 for their implied two decimals. Quantity and Unit
            // are trimmed text, as in Type 4.
            return new Type5Record
            {
                LineNumber = lineNumber,
                PrescriptionNumber = GetSubstring(line, 1, 8),
                SequenceNumber = GetSubstring(line, 9, 3),
                BasePrice = ParseDecimal(GetSubstring(line, 12, 6)) / 100,
                TicketModerator = ParseDecimal(GetSubstring(line, 18, 6)) / 100,
                NumberOfTicketModerators = GetSubstring(line, 24, 1),
                TicketModeratorNatureCode = GetSubstring(line, 25, 1),
                FeeNatureCode = GetSubstring(line, 26, 2),
                AdditionalFeeCode = GetSubstring(line, 28, 2),
                Quantity = GetSubstring(line, 30, 6).Trim(),
                Unit = GetSubstring(line, 36, 2).Trim(),
                DeferredDeliveryIndicator = GetSubstring(line, 53, 1),
                OriginalPrescriptionNumber = GetSubstring(line, 54, 8),
                NonReimbursedIndicator = GetSubstring(line, 63, 1),
                CheckDigit = GetSubstring(line, 106, 2)
            };
        }

        /// <summary>
        /// Record 6: Individuele kenmerken geneesmiddel per productlijn
        /// </summary>
        private Type6Record ParseType6Record(string line, int lineNumber)
        {
            // FeeAmount carries two implied decimals. AuthorizationNumber and SerialNumber are
            // trimmed of their padding, while FeeIndicators and GTINCode keep their full width.
            return new Type6Record
            {
                LineNumber = lineNumber,
                PrescriptionNumber = GetSubstring(line, 1, 8),
                SequenceNumber = GetSubstring(line, 9, 3),
                CorrespondingSequenceNumber = GetSubstring(line, 12, 3),
                CNKCode = GetSubstring(line, 15, 7),
                ReimbursementCategory = GetSubstring(line, 22, 1),
                AuthorizationNumber = GetSubstring(line, 23, 20).Trim(),
                FeeIndicators = GetSubstring(line, 43, 13),
                FeeAmount = ParseDecimal(GetSubstring(line, 56, 6)) / 100,
                FirstDeliveryIndicator = GetSubstring(line, 62, 1),
                CareTrajectDetailIndicator = GetSubstring(line, 63, 1),
                GTINCode = GetSubstring(line, 64, 14),
                SerialNumber = GetSubstring(line, 78, 20).Trim(),
                ChapterIVVIIExceptionIndicator = GetSubstring(line, 98, 1),
                CheckDigit = GetSubstring(line, 106, 2)
            };
        }

        /// <summary>
        /// Record 7: Individuele kenmerken productlijn voorafgaande toestemming voor onderzoek/behandeling
        /// </summary>
        private Type7Record ParseType7Record(string line, int lineNumber)
        {
            // Both dates go through ParseDate, so blank or invalid values become
            // DateTime.MinValue. ParagraphNumber keeps its width, but Criterion is trimmed.
            return new Type7Record
            {
                LineNumber = lineNumber,
                PrescriptionNumber = GetSubstring(line, 1, 8),
                SequenceNumber = GetSubstring(line, 9, 3),
                CorrespondingSequenceNumber = GetSubstring(line, 12, 3),
                CNKCode = GetSubstring(line, 15, 7),
                SenderNationalUnion = GetSubstring(line, 22, 3),
                ConsultationDate = ParseDate(GetSubstring(line, 25, 8)),
                RequestedDate = ParseDate(GetSubstring(line, 33, 8)),
                AuthorizationTypeIndicator = GetSubstring(line, 41, 1),
                ParagraphNumber = GetSubstring(line, 42, 10),
                Criterion = GetSubstring(line, 52, 6).Trim(),
                CheckDigit = GetSubstring(line, 106, 2)
            };
        }

        /// <summary>
        /// Record 8: Nomenclatuur met gebruik van codenummer
        /// </summary>
        private CYREVIARecord? ParseType8Record(string line, int lineNumber)
        {
            // Record 8 heeft een complexe structuur, voorlopig overslaan
            return null;
        }

        /// <summary>
        /// Extract CNK code from barcode (first 7 digits) or INAMI code (positions 85-91)
        /// </summary>
        private string GetCNKFromBarcodeOrINAMI(string line)
        {
            // INAMI code from positions 85-91 as fallback
            string inamiCode = GetSubstring(line, 84, 7);

            // Check if barcode contains a CNK code
            string barcode = GetSubstring(line, 12, 16);
            // The barcode is the 16 characters from index 12. Its first seven characters are used
            // only if they are all digits and not all zeros: "1234567…" gives "1234567". A barcode
            // starting with zeros or containing a letter falls back to indices 84–90, the same
            // field that is read as RizivCode.
            if (!string.IsNullOrEmpty(barcode) && barcode.Length >= 7)
            {
                // Extract first 7 characters of barcode as CNK
                string cnkFromBarcode = barcode.Substring(0, 7);
                
                // Verify it is all digits and not all zeros
                if (cnkFromBarcode.All(char.IsDigit) && cnkFromBarcode != "0000000")
                {
                    return cnkFromBarcode;
                }
            }

            // Return INAMI code if no valid CNK in barcode
            return inamiCode;
        }

        /// <summary>
        /// Record 9: Magistraal voorschrift en/of MyCareNet (beneficiary identification data)
        /// </summary>
        private Type9Record ParseType9Record(string line, int lineNumber)
        {
            // The name fields are trimmed of padding. The three date fields become
            // DateTime.MinValue when blank or invalid.
            return new Type9Record
            {
                LineNumber = lineNumber,
                PrescriptionNumber = GetSubstring(line, 1, 8),
                SequenceNumber = GetSubstring(line, 9, 3),
                BeneficiaryLastName = GetSubstring(line, 12, 15).Trim(),
                BeneficiaryFirstName = GetSubstring(line, 27, 10).Trim(),
                BeneficiaryCode1 = GetSubstring(line, 37, 3),
                BeneficiaryCode2 = GetSubstring(line, 40, 3),
                MyCareNetMessageLayoutVersion = GetSubstring(line, 43, 2),
                BirthDate = ParseDate(GetSubstring(line, 45, 8)),
                Gender = GetSubstring(line, 53, 1),
                MyCareNetConsultationDate = ParseDate(GetSubstring(line, 54, 8)),
                MedicationSchemaIndicator = GetSubstring(line, 62, 1),
                MedicationSchemaModificationValidationDate = ParseDate(GetSubstring(line, 63, 8)),
                CheckDigit = GetSubstring(line, 106, 2)
            };
        }

        /// <summary>
        /// Record G: Betrokken voorschrijver en/of facturatie inrichting
        /// </summary>
        private TypeGRecord ParseTypeGRecord(string line, int lineNumber)
        {
            // All fields are fixed-width text without trimming, so padding spaces in
            // identification numbers are kept.
            return new TypeGRecord
            {
                LineNumber = lineNumber,
                PrescriptionNumber = GetSubstring(line, 1, 8),
                SequenceNumber = GetSubstring(line, 9, 3),
                PrescriberIdentificationNumber = GetSubstring(line, 12, 11),
                EstablishmentStayNumber = GetSubstring(line, 23, 11),
                CheckDigit = GetSubstring(line, 106, 2)
            };
        }

        /// <summary>
        /// Record S: MyCareNet chapter IV (identification data / engagement control code)
        /// </summary>
        private TypeSRecord ParseTypeSRecord(string line, int lineNumber)
        {
            // The accreditation number is trimmed. The insurability dates go through ParseDate,
            // and the MAF years stay as four-character text.
            return new TypeSRecord
            {
                LineNumber = lineNumber,
                PrescriptionNumber = GetSubstring(line, 1, 8),
                SequenceNumber = GetSubstring(line, 9, 3),
                MyCareNetEngagementControlCode = GetSubstring(line, 12, 10),
                MyCareNetAccreditationNumber = GetSubstring(line, 22, 32).Trim(),
                PCDataConsultationIndicator = GetSubstring(line, 54, 1),
                OTControlCode = GetSubstring(line, 55, 2),
                OTPatientAttributesControlCode = GetSubstring(line, 57, 2),
                InsurabilityPeriodStartDate = ParseDate(GetSubstring(line, 59, 8)),
                InsurabilityPeriodEndDate = ParseDate(GetSubstring(line, 67, 8)),
                MAFYear1 = GetSubstring(line, 75, 4),
                MAFYear2 = GetSubstring(line, 79, 4),
                FullReimbursementIndicator = GetSubstring(line, 87, 1),
                CheckDigit = GetSubstring(line, 106, 2)
            };
        }

        /// <summary>
        /// Record T: Einde zending
        /// </summary>
        private TypeTRecord ParseTypeTRecord(string line, int lineNumber)
        {
            // NetAmountToInvoice carries two implied decimals, so "00012345" becomes 123.45. The
            // raw texts are kept next to the parsed values, so a field that parsing turned into 0
            // can still be told apart from one that literally held zeros.
            return new TypeTRecord
            {
                LineNumber = lineNumber,
                PharmacyTitularINAMINumber = GetSubstring(line, 1, 11),
                TotalNumberOfLines = ParseInt(GetSubstring(line, 12, 6)),
                TotalNumberOfLinesRaw = GetSubstring(line, 12, 6),
                NetAmountToInvoice = ParseDecimal(GetSubstring(line, 18, 8)) / 100,
                NetAmountToInvoiceRaw = GetSubstring(line, 18, 8),
                CheckDigit = GetSubstring(line, 106, 2)
            };
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Safely get substring with bounds checking
        /// </summary>
        private string GetSubstring(string line, int start, int length)
        {
            // If start is past the end, the result is empty; otherwise the length is clipped to
            // what remains. Example: for a 50-character line, start 45 and length 8 return 5
            // characters. For the 108-character lines ParseFile passes in, every offset in use
            // fits.
            if (start >= line.Length) return string.Empty;
            
            int actualLength = Math.Min(start + length, line.Length) - start;
            return line.Substring(start, actualLength);
        }

        /// <summary>
        /// Parse date in format YYYYMMDD
        /// </summary>
        private DateTime ParseDate(string dateString)
        {
            // The value must be exactly eight non-blank characters in the "yyyyMMdd" format.
            // Something like month 13 fails TryParseExact. In every failing case the result is
            // DateTime.MinValue, which callers see as "no date".
            if (string.IsNullOrWhiteSpace(dateString) || dateString.Length != 8)
                return DateTime.MinValue;

            if (DateTime.TryParseExact(dateString, "yyyyMMdd", 
                System.Globalization.CultureInfo.InvariantCulture, 
                System.Globalization.DateTimeStyles.None, out DateTime result))
            {
                return result;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Parse decimal value
        /// </summary>
        private decimal ParseDecimal(string valueString)
        {
            if (string.IsNullOrWhiteSpace(valueString))
                return 0;

            // The value is trimmed and parsed with NumberStyles.Any under the invariant culture,
            // so a sign or a '.' decimal separator is accepted. Blank or unparseable text gives 0,
            // the same result as an all-zero field.
            if (decimal.TryParse(valueString.Trim(), System.Globalization.NumberStyles.Any, 
                System.Globalization.CultureInfo.InvariantCulture, out decimal result))
            {
                return result;
            }

            return 0;
        }

        /// <summary>
        /// Parse integer value
        /// </summary>
        private int ParseInt(string valueString)
        {
            if (string.IsNullOrWhiteSpace(valueString))
                return 0;

            // Uses default integer styles with the current culture after trimming, so "000123"
            // becomes 123. Blank or non-numeric text gives 0.
            if (int.TryParse(valueString.Trim(), out int result))
            {
                return result;
            }

            return 0;
        }

        /// <summary>
        /// Hang een detail-, header- of productlijnrecord aan het juiste voorschrift.
        /// 9/S/G komen in de gids vóór de productlijnen; komen ze toch later voor,
        /// dan wordt dat als structurele afwijking gemeld.
        /// </summary>
        private static void AddRecordToPrescription(Prescription prescription, CYREVIARecord record, ref bool inDetail)
        {
            // Header records (9, S, G) are checked for order and stored once per prescription.
            // Product lines (3–7) are appended to lists and set inDetail. Record types without a
            // case are silently ignored.
            switch (record)
            {
                case Type9Record type9:
                    CheckHeaderRecordOrder(prescription, "9", type9.LineNumber, inDetail);
                    // The first record wins. A later duplicate only adds a warning and is not
                    // stored.
                    if (prescription.PatientInfo == null) prescription.PatientInfo = type9;
                    else AddDuplicateWarning(prescription, "9", type9.LineNumber);
                    break;
                case TypeSRecord typeS:
                    CheckHeaderRecordOrder(prescription, "S", typeS.LineNumber, inDetail);
                    if (prescription.MyCareNetInfo == null) prescription.MyCareNetInfo = typeS;
                    else AddDuplicateWarning(prescription, "S", typeS.LineNumber);
                    break;
                case TypeGRecord typeG:
                    CheckHeaderRecordOrder(prescription, "G", typeG.LineNumber, inDetail);
                    if (prescription.PrescriberInfo == null) prescription.PrescriberInfo = typeG;
                    else AddDuplicateWarning(prescription, "G", typeG.LineNumber);
                    break;
                case Type3Record type3:
                    prescription.Specialties.Add(type3);
                    // Setting inDetail here has two effects in ParseFile. A later 9, S or G record
                    // in this prescription is flagged as out of order, and a following Type 2 with
                    // the same number opens a new Prescription instead of being bundled.
                    inDetail = true;
                    break;
                case Type4Record type4:
                    prescription.MagistralPreparations.Add(type4);
                    inDetail = true;
                    break;
                case Type5Record type5:
                    prescription.MagistralHeaders.Add(type5);
                    inDetail = true;
                    break;
                case Type6Record type6:
                    prescription.Attestations.Add(type6);
                    inDetail = true;
                    break;
                case Type7Record type7:
                    prescription.MyCareNetChapterIV.Add(type7);
                    inDetail = true;
                    break;
            }
        }

        private static void CheckHeaderRecordOrder(Prescription prescription, string recordType, int lineNumber, bool inDetail)
        {
            // Warns only after a product line has been seen; the caller still attaches the record.
            // Example: the sequence 2, 3, 9 gives RECORD_ORDER on the line of the 9 record.
            if (!inDetail) return;
            prescription.StructureWarnings.Add(new ValidationWarning
            {
                Code = "RECORD_ORDER",
                Message = $"Record {recordType} staat na de productlijnen (verwacht volgorde 2 – 9 – S – G – detail)",
                Field = "RecordOrder",
                LineNumber = lineNumber
            });
        }

        private static void AddDuplicateWarning(Prescription prescription, string recordType, int lineNumber)
        {
            // Field is built from the record type, giving values such as "Record9" or "RecordS".
            // LineNumber points at the duplicate, not at the record that was kept.
            prescription.StructureWarnings.Add(new ValidationWarning
            {
                Code = "DUPLICATE_RECORD",
                Message = $"Record {recordType} komt meer dan één keer voor in dit voorschrift (alleen het eerste wordt getoond)",
                Field = $"Record{recordType}",
                LineNumber = lineNumber
            });
        }

        #endregion
    }

    /// <summary>
    /// Progress informatie voor parsing
    /// </summary>
    public class ParseProgress
    {
        /// <summary>
        /// The number of the last line read, counting blank lines, as used in parser messages.
        /// </summary>
        public int LineNumber { get; set; }
        /// <summary>
        /// Counts only well-formed records of a known type, orphans included.
        /// </summary>
        public int RecordsProcessed { get; set; }
        public int PrescriptionsFound { get; set; }
        /// <summary>
        /// Base stream position as a share of file length, capped at 100. The final report always
        /// sends 100.
        /// </summary>
        public int Percentage { get; set; }
        public string Status { get; set; } = string.Empty;
        public bool IsError { get; set; }
    }
}
