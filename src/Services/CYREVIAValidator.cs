/*
 * Checks parsed prescription files and records messages on them. ValidateFile works at file level,
 * reading the protocol version from record 1 and the totals in record T, and adds messages to the
 * file info. ValidatePrescription runs per prescription and fills that prescription's error and
 * warning lists. It first clears both lists and copies in the structure messages gathered during
 * reading. It then runs the general checks and adds the 15.00 and 15.01 rule sets only when the
 * given version number reaches those thresholds. Versions are integers with two implied decimals,
 * so every gate is a plain integer comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LanmeLor.Models;

namespace LanmeLor.Services;

public class CYREVIAValidator
{
    // Protocolversie als getal: 15.00 = 1500, 15.01 = 1501.
    private const int VERSION_15_00 = 1500;
    private const int VERSION_15_01 = 1501;

    /// <summary>Maximum number of cross-reference mismatch errors reported per prescription.</summary>
    private const int MAX_RECORD_MISMATCHES_REPORTED = 5;

    /// <summary>
    /// Rebuilds the prescription's messages from scratch, so calling it again after edits replaces
    /// earlier results instead of adding to them. Structure messages from reading come first, then
    /// header, patient, record-number and TUH checks, then the version-gated rules. With version 0
    /// or anything below 1500 only the ungated checks run; 1501 or later runs both gated sets.
    /// </summary>
    public void ValidatePrescription(Prescription prescription, int protocolVersion)
    {
        // Clear existing messages to avoid duplicates on revalidation
        prescription.ValidationErrors.Clear();
        prescription.ValidationWarnings.Clear();

        // Structurele fouten zijn al tijdens het lezen gedetecteerd en worden hier overgenomen.
        prescription.ValidationErrors.AddRange(prescription.StructureErrors);
        prescription.ValidationWarnings.AddRange(prescription.StructureWarnings);

        // ValidateHeader also receives the version because it gates its own prescription-date rule
        // on 1500.
        ValidateHeader(prescription, protocolVersion);
        ValidatePatientInfo(prescription);
        ValidatePrescriptionStructure(prescription);
        ValidateTUHRestrictions(prescription);
        if (protocolVersion >= VERSION_15_00)
        {
            ValidateMedicationSchema(prescription);
        }

        if (protocolVersion >= VERSION_15_01)
        {
            ValidateVersion1501Rules(prescription);
        }
    }

    /// <summary>
    /// Runs the file-level checks in a fixed order, each adding messages through AddMessage. Each
    /// check returns early when the record it needs is absent, so a file without record 1 or record
    /// T simply gets fewer messages.
    /// </summary>
    public void ValidateFile(CYREVIAFileInfo fileInfo, List<Prescription> prescriptions)
    {
        ValidateProtocolVersion(fileInfo);
        ValidateFooter(fileInfo, prescriptions);

        // The info message fires only for a non-TUH file whose record 1 indicator is exactly "1";
        // any other value, including padded text, stays silent.
        if (fileInfo.Header != null && !fileInfo.IsTUHFile && fileInfo.Header.TUHFileFollowsIndicator == "1")
        {
            fileInfo.AddMessage(FileMessageSeverity.Info, "TUH_FILE_FOLLOWS",
                "Volgens record 1 hoort bij dit bestand ook een TPE-bestand (TUH…).");
        }
    }

    /// <summary>
    /// Sorts the version from record 1 into outcomes. Zero means it could not be read and is an
    /// error, and a known version adds nothing. An unknown version becomes a warning whose wording
    /// depends on whether it lies above the highest known version.
    /// </summary>
    private static void ValidateProtocolVersion(CYREVIAFileInfo fileInfo)
    {
        if (fileInfo.Header == null)
        {
            return;
        }

        var versionNumber = fileInfo.ProtocolVersionNumber;
        if (versionNumber == 0)
        {
            fileInfo.AddMessage(FileMessageSeverity.Error, "PROTOCOL_VERSION_UNREADABLE",
                $"Protocolversie in record 1 is niet leesbaar ('{fileInfo.ProtocolVersion}'). " +
                "Versie-afhankelijke controles zijn overgeslagen.");
        }
        else if (!fileInfo.IsKnownProtocolVersion)
        {
            // For example, if the highest known version were 1501 and the file said 1600, the
            // message would name 15.01 through FormatVersion. A lower unknown version such as 1400
            // would get the unsupported warning instead.
            var knownMaximum = CYREVIAFileInfo.KnownProtocolVersions.Max();
            if (versionNumber > knownMaximum)
            {
                fileInfo.AddMessage(FileMessageSeverity.Warning, "PROTOCOL_VERSION_UNKNOWN",
                    $"Dit bestand gebruikt protocol v{fileInfo.ProtocolVersion}. Deze viewer kent die versie nog niet: " +
                    $"controleer of er een update van de viewer is. De controles van v{FormatVersion(knownMaximum)} zijn toegepast.");
            }
            else
            {
                fileInfo.AddMessage(FileMessageSeverity.Warning, "PROTOCOL_VERSION_UNSUPPORTED",
                    $"Dit bestand gebruikt protocol v{fileInfo.ProtocolVersion}. Die versie wordt niet volledig ondersteund.");
            }
        }
    }

    private static string FormatVersion(int version)
    {
        // Splits the two implied decimals back out: 1501 gives 15.01 and 1500 gives 15.00, with
        // the 00 format keeping a leading zero in the minor part.
        return $"{version / 100}.{version % 100:00}";
    }

    /// <summary>
    /// Vergelijkt de berekende teller(s) met de cijfers in record T.
    /// Zijn er meer cijfers dan de zone kan bevatten, dan bevat de zone enkel de eerste cijfers
    /// (bv. 123456789 in een zone van 8 cijfers wordt 12345678) — geen fout.
    /// </summary>
    private static void ValidateFooter(CYREVIAFileInfo fileInfo, List<Prescription> prescriptions)
    {
        var footer = fileInfo.Footer;
        if (footer == null)
        {
            return;
        }

        // The physical line count must fit a six-digit zone. CompareFooterValue chooses between
        // exact match, mismatch and the two truncation outcomes, and a plain Match adds no
        // message.
        var lineCountComparison = CompareFooterValue(fileInfo.PhysicalLineCount, footer.TotalNumberOfLinesRaw, 6);
        switch (lineCountComparison)
        {
            case FooterComparison.Mismatch:
                fileInfo.AddMessage(FileMessageSeverity.Error, "TYPET_LINE_COUNT_MISMATCH",
                    $"Record T vermeldt {footer.TotalNumberOfLinesRaw.Trim()} lijnen, het bestand bevat er {fileInfo.PhysicalLineCount:N0}.");
                break;
            case FooterComparison.OverflowMatch:
                fileInfo.AddMessage(FileMessageSeverity.Info, "TYPET_LINE_COUNT_OVERFLOW",
                    $"Het aantal lijnen ({fileInfo.PhysicalLineCount:N0}) past niet in de 6 cijfers van record T; " +
                    $"record T bevat de eerste cijfers ({footer.TotalNumberOfLinesRaw.Trim()}). Dat klopt.");
                break;
            case FooterComparison.OverflowMismatch:
                fileInfo.AddMessage(FileMessageSeverity.Error, "TYPET_LINE_COUNT_MISMATCH",
                    $"Record T vermeldt {footer.TotalNumberOfLinesRaw.Trim()} lijnen, het bestand bevat er {fileInfo.PhysicalLineCount:N0} " +
                    "(ook rekening houdend met afkapping van de zone).");
                break;
        }

        // Het netto bedrag (T3) wordt enkel gecontroleerd op TPE-bestanden; bij traditionele
        // bestanden is de berekening niet sluitend en wordt een afwijking enkel ter info gemeld.
        var netAmountCents = CalculateNetCents(prescriptions, fileInfo.IsTUHFile);
        // The computed cents are compared against the raw eight-digit text, so 925 cents matches
        // 925 or 00000925. The decimal NetAmountToInvoice is used only for display below.
        var netAmountComparison = CompareFooterValue(netAmountCents, footer.NetAmountToInvoiceRaw, 8);
        var calculatedAmount = FormatEuro(netAmountCents / 100m);
        var footerAmount = FormatEuro(footer.NetAmountToInvoice);

        // For TUH files both a plain and a truncated mismatch are errors. For other files any
        // non-matching result is informational only, and a truncated match stays silent.
        if (fileInfo.IsTUHFile)
        {
            switch (netAmountComparison)
            {
                case FooterComparison.Mismatch:
                case FooterComparison.OverflowMismatch:
                    fileInfo.AddMessage(FileMessageSeverity.Error, "TYPET_NET_AMOUNT_MISMATCH",
                        $"Netto te factureren volgens record T is {footerAmount}, berekend uit de productlijnen {calculatedAmount}.");
                    break;
                case FooterComparison.OverflowMatch:
                    fileInfo.AddMessage(FileMessageSeverity.Info, "TYPET_NET_AMOUNT_OVERFLOW",
                        $"Het netto bedrag ({calculatedAmount}) past niet in de 8 cijfers van record T; record T bevat de eerste cijfers. Dat klopt.");
                    break;
            }
        }
        else if (netAmountComparison != FooterComparison.Match && netAmountComparison != FooterComparison.OverflowMatch)
        {
            fileInfo.AddMessage(FileMessageSeverity.Info, "TYPET_NET_AMOUNT_INFO",
                $"Netto volgens record T: {footerAmount}. Berekend (specialiteiten + magistrale bereidingen): {calculatedAmount}. " +
                "Voor traditionele bestanden is deze berekening nog niet sluitend; enkel ter info.");
        }
    }

    /// <summary>Som in centiem: publieksprijs min remgeld van de specialiteiten
    /// + (bij traditionele bestanden) basisprijs min remgeld van de magistrale bereidingen.</summary>
    private static long CalculateNetCents(List<Prescription> prescriptions, bool isTUHFile)
    {
        // Sums in decimal euros and converts to cents only at the end, so rounding happens once. A
        // specialty with PublicPrice 12.35 and TicketModerator 3.10 adds 9.25, giving 925 cents,
        // and a total of 0.125 becomes 12.5 and rounds away from zero to 13.
        decimal euro = 0;
        foreach (var prescription in prescriptions)
        {
            foreach (var specialty in prescription.Specialties)
            {
                euro += specialty.PublicPrice - specialty.TicketModerator;
            }

            // Magistral header amounts count only for non-TUH files; TUH totals use specialties
            // alone.
            if (!isTUHFile)
            {
                foreach (var magistral in prescription.MagistralHeaders)
                {
                    euro += magistral.BasePrice - magistral.TicketModerator;
                }
            }
        }

        return (long)Math.Round(euro * 100, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Result of comparing a computed number with a footer zone. The Overflow values mean the
    /// number had more digits than the zone, so only its leading digits were compared.
    /// </summary>
    private enum FooterComparison
    {
        Match,
        Mismatch,
        OverflowMatch,
        OverflowMismatch
    }

    /// <summary>
    /// When a non-negative value has more digits than width, the zone must hold exactly its first
    /// width digits: 1234567 in a six-digit zone must read 123456 for OverflowMatch, otherwise
    /// OverflowMismatch. In all other cases the trimmed text is parsed with no sign allowed, so
    /// 000042 matches 42, while null, empty, non-digit or signed text gives Mismatch.
    /// </summary>
    private static FooterComparison CompareFooterValue(long actual, string? rawFooterValue, int width)
    {
        var trimmed = rawFooterValue?.Trim() ?? string.Empty;
        var actualDigits = actual.ToString(CultureInfo.InvariantCulture);

        // Past het getal niet in de zone: enkel de meest significante cijfers worden weergegeven.
        if (actual >= 0 && actualDigits.Length > width)
        {
            var expectedTruncated = actualDigits.Substring(0, width);
            return trimmed == expectedTruncated ? FooterComparison.OverflowMatch : FooterComparison.OverflowMismatch;
        }

        if (long.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var declared) && declared == actual)
        {
            return FooterComparison.Match;
        }

        return FooterComparison.Mismatch;
    }

    private static string FormatEuro(decimal amount)
    {
        // Uses the nl-BE culture whatever the user's settings, so amounts appear in the same euro
        // style with two decimals on every machine.
        return amount.ToString("C2", CultureInfo.GetCultureInfo("nl-BE"));
    }

    private void ValidateHeader(Prescription prescription, int protocolVersion)
    {
        var header = prescription.Header;
        if (header == null)
        {
            prescription.ValidationErrors.Add(new ValidationError
            {
                Code = "MISSING_TYPE2",
                Message = "Record 2 (hoofding voorschrift) ontbreekt",
                Field = "Header",
                LineNumber = 0
            });
            return;
        }

        // The prescription date is required only from version 15.00, for non-TUH prescriptions
        // whose RID is not blank; a blank RID or a TUH prescription skips this rule.
        if (protocolVersion >= VERSION_15_00 && !prescription.IsTUH && !string.IsNullOrWhiteSpace(header.RID) && header.PrescriptionDate == DateTime.MinValue)
        {
            prescription.ValidationErrors.Add(new ValidationError
            {
                Code = "MISSING_PRESCRIPTION_DATE",
                Message = "Voorschriftdatum is verplicht bij een elektronisch voorschrift (niet van toepassing op TPE WZC)",
                Field = "PrescriptionDate",
                LineNumber = header.LineNumber
            });
        }

        if (string.IsNullOrWhiteSpace(header.PrescriptionNumber))
        {
            prescription.ValidationErrors.Add(new ValidationError
            {
                Code = "MISSING_PRESCRIPTION_NUMBER",
                Message = "Voorschriftnummer ontbreekt",
                Field = "PrescriptionNumber",
                LineNumber = header.LineNumber
            });
        }

        if (header.DeliveryDate == DateTime.MinValue)
        {
            prescription.ValidationErrors.Add(new ValidationError
            {
                Code = "INVALID_DELIVERY_DATE",
                Message = "Geen geldige afleverdatum",
                Field = "DeliveryDate",
                LineNumber = header.LineNumber
            });
        }
    }

    private void ValidatePatientInfo(Prescription prescription)
    {
        var patientInfo = prescription.PatientInfo;
        if (patientInfo == null)
        {
            prescription.ValidationWarnings.Add(new ValidationWarning
            {
                Code = "MISSING_PATIENT_INFO",
                Message = "Record 9 (gegevens rechthebbende) ontbreekt",
                Field = "PatientInfo",
                LineNumber = prescription.Header?.LineNumber ?? 0
            });
            return;
        }

        if (string.IsNullOrWhiteSpace(patientInfo.BeneficiaryLastName))
        {
            prescription.ValidationErrors.Add(new ValidationError
            {
                Code = "MISSING_PATIENT_LASTNAME",
                Message = "Naam van de patiënt ontbreekt",
                Field = "BeneficiaryLastName",
                LineNumber = patientInfo.LineNumber
            });
        }

        if (patientInfo.BirthDate == DateTime.MinValue)
        {
            prescription.ValidationErrors.Add(new ValidationError
            {
                Code = "INVALID_BIRTH_DATE",
                Message = "Geen geldige geboortedatum",
                Field = "BirthDate",
                LineNumber = patientInfo.LineNumber
            });
        }

        // Gender is trimmed first, so " 1" passes, while null, empty or any other code gives a
        // warning rather than an error.
        var gender = patientInfo.Gender?.Trim() ?? string.Empty;
        if (gender != "1" && gender != "2")
        {
            prescription.ValidationWarnings.Add(new ValidationWarning
            {
                Code = "INVALID_GENDER",
                Message = "Geslacht moet 1 (man) of 2 (vrouw) zijn",
                Field = "Gender",
                LineNumber = patientInfo.LineNumber
            });
        }
    }

    /// <summary>Controleert of elk record van het voorschrift hetzelfde voorschriftnummer draagt
    /// als het voorschrift zelf.</summary>
    private void ValidatePrescriptionStructure(Prescription prescription)
    {
        // Record numbers are compared with the prescription's number as exact strings, so a
        // padding difference also counts as a mismatch; only the message shows trimmed values.
        var expectedNumber = prescription.PrescriptionNumber;

        var mismatches = 0;
        foreach (var (recordType, recordNumber, lineNumber) in GetRecordNumbers(prescription))
        {
            if (recordNumber == expectedNumber)
            {
                continue;
            }

            // Reports at most five mismatches individually, in the order GetRecordNumbers yields
            // them, but keeps counting. With 8 mismatches the first five get their own error and
            // the summary reports 3 more; exactly five produce no summary.
            if (mismatches < MAX_RECORD_MISMATCHES_REPORTED)
            {
                prescription.ValidationErrors.Add(new ValidationError
                {
                    Code = "RECORD_PRESCRIPTION_NUMBER_MISMATCH",
                    Message = $"Record {recordType} heeft voorschriftnummer {recordNumber.Trim()}, verwacht {expectedNumber.Trim()}",
                    Field = "PrescriptionNumber",
                    LineNumber = lineNumber
                });
            }
            mismatches++;
        }

        if (mismatches > MAX_RECORD_MISMATCHES_REPORTED)
        {
            prescription.ValidationErrors.Add(new ValidationError
            {
                Code = "RECORD_PRESCRIPTION_NUMBER_MISMATCH",
                Message = $"… en nog {mismatches - MAX_RECORD_MISMATCHES_REPORTED} record(s) met een afwijkend voorschriftnummer",
                Field = "PrescriptionNumber",
                LineNumber = 0
            });
        }
    }

    /// <summary>
    /// Lazily yields each record that carries a prescription number, tagged with its record type:
    /// all headers, then the optional 9, S and G records, then the lists for types 3, 4, 5, 6 and
    /// 7. This order decides which mismatches fall within the reporting cap.
    /// </summary>
    private static IEnumerable<(string RecordType, string RecordNumber, int LineNumber)> GetRecordNumbers(Prescription p)
    {
        foreach (var header in p.Headers)
        {
            yield return ("2", header.PrescriptionNumber, header.LineNumber);
        }

        if (p.PatientInfo != null)
        {
            yield return ("9", p.PatientInfo.PrescriptionNumber, p.PatientInfo.LineNumber);
        }

        if (p.MyCareNetInfo != null)
        {
            yield return ("S", p.MyCareNetInfo.PrescriptionNumber, p.MyCareNetInfo.LineNumber);
        }

        if (p.PrescriberInfo != null)
        {
            yield return ("G", p.PrescriberInfo.PrescriptionNumber, p.PrescriberInfo.LineNumber);
        }

        foreach (var specialty in p.Specialties)
        {
            yield return ("3", specialty.PrescriptionNumber, specialty.LineNumber);
        }

        foreach (var magistral in p.MagistralPreparations)
        {
            yield return ("4", magistral.PrescriptionNumber, magistral.LineNumber);
        }

        foreach (var magistralHeader in p.MagistralHeaders)
        {
            yield return ("5", magistralHeader.PrescriptionNumber, magistralHeader.LineNumber);
        }

        foreach (var attestation in p.Attestations)
        {
            yield return ("6", attestation.PrescriptionNumber, attestation.LineNumber);
        }

        foreach (var chapterIV in p.MyCareNetChapterIV)
        {
            yield return ("7", chapterIV.PrescriptionNumber, chapterIV.LineNumber);
        }
    }

    /// <summary>
    /// Applies only to TUH prescriptions. Each forbidden record type adds a single error on the
    /// line of its first occurrence, however many occurrences there are.
    /// </summary>
    private void ValidateTUHRestrictions(Prescription prescription)
    {
        if (!prescription.IsTUH)
        {
            return;
        }

        if (prescription.MagistralPreparations.Count > 0)
        {
            prescription.ValidationErrors.Add(new ValidationError
            {
                Code = "TUH_MAGISTRAL_NOT_ALLOWED",
                Message = "Een TPE-bestand mag geen magistrale bereidingen bevatten (record 4)",
                Field = "MagistralPreparations",
                LineNumber = prescription.MagistralPreparations[0].LineNumber
            });
        }

        if (prescription.MagistralHeaders.Count > 0)
        {
            prescription.ValidationErrors.Add(new ValidationError
            {
                Code = "TUH_MAGISTRAL_HEADERS_NOT_ALLOWED",
                Message = "Een TPE-bestand mag geen magistrale bereidingen bevatten (record 5)",
                Field = "MagistralHeaders",
                LineNumber = prescription.MagistralHeaders[0].LineNumber
            });
        }
    }

    /// <summary>
    /// Runs only from version 15.00. The indicator is required only when some specialty has
    /// INAMICode 5521059; an empty indicator and a value other than 0, 1 or 2 are then separate
    /// errors.
    /// </summary>
    private void ValidateMedicationSchema(Prescription prescription)
    {
        var patientInfo = prescription.PatientInfo;
        var schemaIndicator = prescription.MedicationSchemaIndicatorValue;

        // Verplicht bij honorarium 5521059
        var hasHonorarium5521059 = prescription.Specialties.Any(s => s.INAMICode == "5521059");
        if (hasHonorarium5521059)
        {
            if (schemaIndicator.Length == 0)
            {
                prescription.ValidationErrors.Add(new ValidationError
                {
                    Code = "MISSING_MEDICATION_SCHEMA_INDICATOR",
                    Message = "Indicator medicatieschema is verplicht bij honorarium 5521059",
                    Field = "MedicationSchemaIndicator",
                    LineNumber = patientInfo?.LineNumber ?? 0
                });
            }
            else if (schemaIndicator != "0" && schemaIndicator != "1" && schemaIndicator != "2")
            {
                prescription.ValidationErrors.Add(new ValidationError
                {
                    Code = "INVALID_MEDICATION_SCHEMA_INDICATOR",
                    Message = "Indicator medicatieschema moet 0, 1 of 2 zijn",
                    Field = "MedicationSchemaIndicator",
                    LineNumber = patientInfo?.LineNumber ?? 0
                });
            }
        }

        // The date rules need both record 9 and a prescription that reports a medication schema. A
        // missing date gives a warning and skips the age check.
        if (patientInfo == null || !prescription.HasMedicationSchema)
        {
            return;
        }

        var modificationDate = patientInfo.MedicationSchemaModificationValidationDate;
        if (modificationDate == DateTime.MinValue)
        {
            prescription.ValidationWarnings.Add(new ValidationWarning
            {
                Code = "MISSING_MEDICATION_SCHEMA_DATE",
                Message = "Wijzigings-/validatiedatum van het medicatieschema ontbreekt",
                Field = "MedicationSchemaModificationValidationDate",
                LineNumber = patientInfo.LineNumber
            });
            return;
        }

        var deliveryDate = prescription.Header?.DeliveryDate ?? DateTime.MinValue;
        // A date is too old only when it falls strictly before the delivery date minus twelve
        // months, so a date exactly twelve months earlier passes. The check is skipped when there
        // is no valid delivery date, and AddMonths clamps to the last day of a shorter month.
        if (deliveryDate != DateTime.MinValue && modificationDate < deliveryDate.AddMonths(-12))
        {
            prescription.ValidationErrors.Add(new ValidationError
            {
                Code = "MEDICATION_SCHEMA_DATE_TOO_OLD",
                Message = "Wijzigings-/validatiedatum van het medicatieschema is ouder dan 12 maanden voor de afleverdatum",
                Field = "MedicationSchemaModificationValidationDate",
                LineNumber = patientInfo.LineNumber
            });
        }
    }

    /// <summary>
    /// Runs from version 15.01. TUH prescriptions get the prescriber and original-number checks and
    /// then return, while other prescriptions get only the unit-delivery rule, so the two groups
    /// never overlap.
    /// </summary>
    private void ValidateVersion1501Rules(Prescription prescription)
    {
        if (prescription.IsTUH)
        {
            if (prescription.PrescriberInfo != null)
            {
                var otdg = prescription.PrescriberInfo.PrescriberIdentificationNumber?.Trim() ?? string.Empty;
                // After trimming, the identification zone must be exactly eleven zeros; any other
                // value, including empty, gives a warning.
                if (otdg != "00000000000")
                {
                    prescription.ValidationWarnings.Add(new ValidationWarning
                    {
                        Code = "TUH_PRESCRIBER_SHOULD_BE_EMPTY",
                        Message = "Bij TPE WZC moet OTDG zone 4 gelijk zijn aan 00000000000 (voorschrijver staat in record 3)",
                        Field = "PrescriberIdentificationNumber",
                        LineNumber = prescription.PrescriberInfo.LineNumber
                    });
                }

                var estabStay = prescription.PrescriberInfo.EstablishmentStayNumber?.Trim() ?? string.Empty;
                // An establishment stay number that is empty or eleven zeros counts as missing and
                // is an error.
                if (string.IsNullOrEmpty(estabStay) || estabStay == "00000000000")
                {
                    prescription.ValidationErrors.Add(new ValidationError
                    {
                        Code = "TUH_MISSING_ESTABLISHMENT",
                        Message = "Nummer instelling van verblijf is verplicht bij TPE WZC",
                        Field = "EstablishmentStayNumber",
                        LineNumber = prescription.PrescriberInfo.LineNumber
                    });
                }
            }

            foreach (var specialty in prescription.Specialties)
            {
                // Honoraria zijn niet gekoppeld aan een oorspronkelijk voorschrift.
                var originalNum = specialty.OriginalPrescriptionNumber?.Trim() ?? string.Empty;
                // Specialties recognised by IsHonorariumCnk are exempt. Every other specialty
                // needs an original number that is neither empty nor eight zeros, and each failing
                // specialty gets its own error.
                if (!Prescription.IsHonorariumCnk(specialty.INAMICode))
                {
                    if (string.IsNullOrEmpty(originalNum) || originalNum == "00000000")
                    {
                        prescription.ValidationErrors.Add(new ValidationError
                        {
                            Code = "TUH_MISSING_ORIGINAL_PRESCRIPTION",
                            Message = "Origineel voorschriftnummer is verplicht bij TPE WZC (behalve honoraria)",
                            Field = "OriginalPrescriptionNumber",
                            LineNumber = specialty.LineNumber
                        });
                    }
                }
            }
        }

        if (prescription.IsTUH)
        {
            return;
        }

        foreach (var specialty in prescription.Specialties.Where(s => s.IsUnitDelivery))
        {
            var shortDurationIndicator = specialty.ShortDurationTherapyIndicator?.Trim() ?? string.Empty;
            // Only unit-delivered specialties reach this point. An empty indicator or "0" is
            // accepted, and any other trimmed value warns.
            if (shortDurationIndicator.Length > 0 && shortDurationIndicator != "0")
            {
                prescription.ValidationWarnings.Add(new ValidationWarning
                {
                    Code = "SHORT_DURATION_NOT_ALLOWED_FOR_UNIT",
                    Message = "Indicator korte behandelingsduur mag niet gebruikt worden voor geneesmiddelen die per eenheid worden afgeleverd",
                    Field = "ShortDurationTherapyIndicator",
                    LineNumber = specialty.LineNumber
                });
            }
        }
    }
}
