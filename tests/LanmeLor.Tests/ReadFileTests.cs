/*
 * Builds CYREVIA files from CyreviaFile's record builders, parses them, and checks what the parser
 * and validator report. The tests cover the header and footer fields, the grouping of records into
 * prescriptions, the structure messages with their codes and text, how TUH prescriptions are
 * displayed, and the lines that are ignored. ReadsChecksAndShowsAFile repeats the main window's
 * parse-then-validate sequence by hand and checks the values the window displays.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanmeLor.Services;
using Xunit;
using static LanmeLor.Tests.CyreviaFile;

namespace LanmeLor.Tests
{
    public class ReadFileTests
    {
        [Fact]
        public async Task ReadsChecksAndShowsAFile()
        {
            // Reports keeps every progress report, so the last one can be checked for 100%.
            var progress = new Reports<ParseProgress>();
            var lines = new[]
            {
                Header(),
                Prescription("00001234"),
                Patient("00001234", "DUPONT", "RENÉ"),
                Product("1234567", 1250, 300, 2, "00001234"),
                Product("7654321", 800, 100, 1, "00001234"),
                Prescription("00001235", "20240316"),
                Product("1234567", 500, 0, 1, "00001235"),
                Footer(8, "00002150")
            };
            var (file, prescriptions) = await ParseAsync(lines, progress);
            var validator = new CYREVIAValidator();
            foreach (var p in prescriptions) validator.ValidatePrescription(p, file.ProtocolVersionNumber);
            validator.ValidateFile(file, prescriptions);

            Assert.Equal(100, progress.Items.Last().Percentage);
            Assert.Equal(("1234567", "2024/03", "15.01", false), (file.CYREVIANumber, file.FormattedPeriod, file.ProtocolVersion, file.IsTUHFile));
            // Footer(8, "00002150") gives 8 lines and 2150 cents, which is 21.50.
            Assert.Equal((8, 21.50m), (file.TotalLinesFromFooter, file.TotalAmountFromFooter));
            Assert.Empty(file.Messages);

            Assert.Equal(2, prescriptions.Count);
            var first = prescriptions[0];
            // The totals add the line prices without multiplying by quantity: 1250 + 800 = 2050
            // cents, or 20.50, and the ticket moderators 300 + 100 = 400 cents, or 4.00.
            Assert.Equal(("1234", "DUPONT RENÉ", 20.50m, 4.00m), (first.PrescriptionNumberDisplay, first.PatientName, first.TotalAmount, first.TotalTicketModerator));
            Assert.Equal(new[] { "1234567", "7654321" }, first.Specialties.Select(s => s.INAMICode));
            Assert.Equal("✅ OK", first.Status);
            Assert.Equal("⚠️ Waarschuwingen", prescriptions[1].Status);
            // The second prescription has no type 9 record, and that single warning gives it the
            // warning status.
            Assert.Equal("MISSING_PATIENT_INFO", Assert.Single(prescriptions[1].ValidationWarnings).Code);
        }

        public static TheoryData<string[], int, string[], string> FileStructureCases()
        {
            string h = Header(), p = Prescription(), t = Footer(3, "00000000"), shortLine = "2" + new string(' ', 50);
            return new TheoryData<string[], int, string[], string>
            {
                { new[] { p, t }, 1, new[] { "MISSING_TYPE1" }, "Record 1 (begin zending) ontbreekt." },
                { new[] { h, h, p, t }, 1, new[] { "MULTIPLE_TYPE1" }, "Record 1 (begin zending) komt 2 keer voor." },
                { new[] { p, h, t }, 1, new[] { "TYPE1_NOT_FIRST" }, "Record 1 (begin zending) staat niet op de eerste regel (regel 2)." },
                { new[] { h, p }, 1, new[] { "MISSING_TYPET" }, "Record T (einde zending) ontbreekt. Het bestand is mogelijk onvolledig." },
                { new[] { h, p, t, t }, 1, new[] { "MULTIPLE_TYPET" }, "Record T (einde zending) komt 2 keer voor." },
                { new[] { h, p, t, p }, 1, new[] { "RECORDS_AFTER_TYPET" }, "Er staan 1 regel(s) na record T (einde zending)." },
                { new[] { h, Rec('X'), p, t }, 1, new[] { "UNKNOWN_RECORD_TYPE" }, "1 regel(s) met een onbekend recordtype overgeslagen: regel 2." },
                { new[] { h, Patient(), p, t }, 1, new[] { "RECORD_WITHOUT_TYPE2" },
                    "1 record(s) staan vóór het eerste voorschrift (Type 2) en zijn overgeslagen: regel 2." },
                { new[] { h }.Concat(Enumerable.Repeat(shortLine, 12)).Concat(new[] { p, t }).ToArray(), 1, new[] { "INVALID_RECORD_LENGTH" },
                    "12 regel(s) met een foute lengte (verwacht 108 tekens) overgeslagen: regel 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, …." },
            };
        }

        [Theory]
        [MemberData(nameof(FileStructureCases))]
        public async Task ReportsTheFileStructure(string[] lines, int prescriptionCount, string[] codes, string message)
        {
            var (file, prescriptions) = await ParseAsync(lines);
            Assert.Equal(prescriptionCount, prescriptions.Count);
            Assert.Equal(codes, file.Messages.Select(m => m.Code));
            Assert.Equal(message, file.Messages.Last().Message);
        }

        [Fact]
        public async Task GroupsRecordsIntoPrescriptions()
        {
            var (_, prescriptions) = await ParseAsync(new[]
            {
                Header(), Prescription(), Prescription(), Product("1234567", 100),
                Prescription(), Product("1234567", 100), Patient(), Patient(), Footer(9, "00000200")
            });

            Assert.Equal(2, prescriptions.Count);
            Assert.Equal(2, prescriptions[0].Headers.Count);
            var second = prescriptions[1];
            Assert.Equal(7, second.PatientInfo!.LineNumber);
            Assert.Equal(new[] { ("DUPLICATE_PRESCRIPTION_NUMBER", 5), ("RECORD_ORDER", 7), ("RECORD_ORDER", 8), ("DUPLICATE_RECORD", 8) },
                second.StructureWarnings.Select(w => (w.Code, w.LineNumber)));
        }

        [Fact]
        public async Task TuhPrescriptionShowsTheOriginalNumberAndCountsPillsWithoutHonoraria()
        {
            // The display number comes from the first original number, "00004321", giving "4321".
            // The pill count is 30 + 20 = 50; the first line, which has quantity 1 and no original
            // number, is not counted.
            var (_, prescriptions) = await ParseAsync(new[]
            {
                Header(tuh: "1"), Prescription(), Product("5520465", 500, quantity: 1),
                Product("1234567", 100, quantity: 30, original: "00004321"), Product("7654321", 100, quantity: 20, original: "00009999")
            });

            Assert.True(prescriptions[0].IsTUH);
            Assert.Equal(("4321", "50"), (prescriptions[0].PrescriptionNumberDisplay, prescriptions[0].PillenCountDisplay));
        }

        [Fact]
        public async Task IgnoresBlankLinesAndATrailingEndOfFileMark()
        {
            var (file, prescriptions) = await ReadAsync(Header(), "", Prescription(), Patient(), "", Footer(4, "00000000"), "\u001A");
            Assert.Single(prescriptions);
            Assert.Empty(file.Messages);
        }
    }
}
