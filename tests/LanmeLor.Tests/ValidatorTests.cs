/*
 * Tests of the file validator that build record lines with the CyreviaFile helpers (Header,
 * Prescription, Patient, Product, Footer, Rec) and read them through ReadAsync or CodesAsync. The
 * assertions compare message codes in order, at file level or per prescription. The protocol
 * version and the tuh flag in the header decide which checks apply.
 */
using System.Linq;
using System.Threading.Tasks;
using LanmeLor.Models;
using LanmeLor.Services;
using Xunit;
using static LanmeLor.Tests.CyreviaFile;

namespace LanmeLor.Tests
{
    public class ValidatorTests
    {
        [Theory]
        [InlineData("15", "01", "0", null, true)]
        [InlineData("AB", "CD", "0", "PROTOCOL_VERSION_UNREADABLE", false)]
        [InlineData("14", "05", "0", "PROTOCOL_VERSION_UNSUPPORTED", false)]
        [InlineData("16", "00", "0", "PROTOCOL_VERSION_UNKNOWN", true)]
        [InlineData("15", "00", "1", null, false)]
        public async Task ProtocolVersionDecidesTheChecks(string major, string minor, string tuh, string? fileCode, bool prescriptionDateRequired)
        {
            // An electronic prescription (with a RID) without a prescription date.
            var (file, prescriptions) = await ReadAsync(Header(major, minor, tuh), Prescription(rid: "RID000000001"), Patient());

            // The test takes the first file message whose code starts with PROTOCOL, or null if
            // there is none. Version 16.00 draws a warning but still requires the prescription
            // date, while 15.00 with tuh "1" does not require it.
            Assert.Equal(fileCode, file.Messages.Select(m => m.Code).FirstOrDefault(c => c.StartsWith("PROTOCOL")));
            Assert.Equal(prescriptionDateRequired, prescriptions[0].ValidationErrors.Any(e => e.Code == "MISSING_PRESCRIPTION_DATE"));
        }

        [Theory]
        [InlineData("0", "0", 475, 6, "00000950")]
        [InlineData("0", "0", 475, 7, "00000950", "TYPET_LINE_COUNT_MISMATCH")]
        [InlineData("0", "0", 475, 6, "00000900", "TYPET_NET_AMOUNT_INFO")]
        [InlineData("1", "0", 475, 6, "00000900", "TYPET_NET_AMOUNT_MISMATCH")]
        [InlineData("0", "0", 99999999, 6, "19999999")]
        [InlineData("1", "0", 99999999, 6, "19999999", "TYPET_NET_AMOUNT_OVERFLOW")]
        [InlineData("1", "0", 99999999, 6, "19999998", "TYPET_NET_AMOUNT_MISMATCH")]
        [InlineData("0", "1", 475, 6, "00000950", "TUH_FILE_FOLLOWS")]
        [InlineData("1", "1", 475, 6, "00000950")]
        public async Task ComparesRecordTAndAnnouncesATpeFile(string tuh, string tuhFollows, long priceCents, int lines, string net, params string[] codes)
        {
            // The file has six lines: header, prescription, patient, two products and a footer.
            // Two products at 475 give 950, which matches "00000950". With tuh "0" a wrong net
            // only gives an info message, while with tuh "1" it is a mismatch. Two products at
            // 99999999 sum to 199999998, which is more than eight digits.
            var (file, _) = await ReadAsync(Header("14", "01", tuh, tuhFollows), Prescription(), Patient(),
                Product("1234567", priceCents), Product("7654321", priceCents), Footer(lines, net));

            // Codes are compared as an exact ordered sequence, and an empty params array means no
            // file messages are expected.
            Assert.Equal(codes, file.Messages.Select(m => m.Code));
        }

        /// <summary>
        /// Each case pairs the lines of a file with the validation codes its first prescription
        /// must produce, in order. The two schema-date cases are one day apart and mark the
        /// boundary of the too-old check.
        /// </summary>
        public static TheoryData<string[], string[]> PrescriptionCases()
        {
            string h1401 = Header("14", "01"), h1500 = Header("15", "00"), honorarium = Product("5521059", 500);
            return new TheoryData<string[], string[]>
            {
                { new[] { h1401, Prescription("        "), Patient("        ") }, new[] { "MISSING_PRESCRIPTION_NUMBER" } },
                { new[] { h1401, Prescription(delivery: "20241399"), Patient() }, new[] { "INVALID_DELIVERY_DATE" } },
                { new[] { h1401, Prescription() }, new[] { "MISSING_PATIENT_INFO" } },
                { new[] { h1401, Prescription(), Patient(lastName: "") }, new[] { "MISSING_PATIENT_LASTNAME" } },
                { new[] { h1401, Prescription(), Patient(birth: "") }, new[] { "INVALID_BIRTH_DATE" } },
                { new[] { h1401, Prescription(), Patient(gender: "0") }, new[] { "INVALID_GENDER" } },
                { new[] { Header("14", "01", "1"), Prescription(), Patient(), Rec('4', (1, "00000001")), Rec('5', (1, "00000001")) },
                    new[] { "TUH_MAGISTRAL_NOT_ALLOWED", "TUH_MAGISTRAL_HEADERS_NOT_ALLOWED" } },
                { new[] { h1401, Prescription(), Patient(), honorarium }, new string[0] },
                { new[] { h1500, Prescription(), Patient(), honorarium }, new[] { "MISSING_MEDICATION_SCHEMA_INDICATOR" } },
                { new[] { h1500, Prescription(), Patient(schema: "7"), honorarium },
                    new[] { "INVALID_MEDICATION_SCHEMA_INDICATOR", "MISSING_MEDICATION_SCHEMA_DATE" } },
                { new[] { h1500, Prescription(), Patient(schema: "1", schemaDate: "20230314") }, new[] { "MEDICATION_SCHEMA_DATE_TOO_OLD" } },
                { new[] { h1500, Prescription(), Patient(schema: "1", schemaDate: "20230315") }, new string[0] },
                { new[] { Header(tuh: "1"), Prescription(), Patient(), Rec('G', (1, "00000001"), (12, "12345678901")),
                        Product("1234567", 100), Product("5520465", 100) },
                    new[] { "TUH_MISSING_ESTABLISHMENT", "TUH_MISSING_ORIGINAL_PRESCRIPTION", "TUH_PRESCRIBER_SHOULD_BE_EMPTY" } },
                { new[] { Header(), Prescription(), Patient(), Product("1234567", 100, riziv: "1234567", shortDuration: "1"),
                        Product("7654321", 100, riziv: "0000000", shortDuration: "1") },
                    new[] { "SHORT_DURATION_NOT_ALLOWED_FOR_UNIT" } },
            };
        }

        [Theory]
        [MemberData(nameof(PrescriptionCases))]
        public async Task ChecksEachPrescription(string[] lines, string[] codes)
        {
            Assert.Equal(codes, await CodesAsync(lines));
        }

        [Fact]
        public void APrescriptionWithoutHeaderIsAnError()
        {
            var prescription = new Prescription();
            // The prescription has no header record, and the only error expected is the missing
            // one.
            new CYREVIAValidator().ValidatePrescription(prescription, 1501);
            Assert.Equal("MISSING_TYPE2", prescription.ValidationErrors.Single().Code);
            Assert.Equal("❌ Fouten", prescription.Status);
        }

        [Fact]
        public async Task ReportsFivePrescriptionNumberMismatchesAndASummary()
        {
            // Eight product records carry number 00000002 under a prescription numbered 00000001.
            var lines = new[] { Header(), Prescription(), Patient() }
                .Concat(Enumerable.Repeat(Product("1234567", 100, number: "00000002"), 8)).ToArray();
            var errors = (await ReadAsync(lines)).Prescriptions[0].ValidationErrors;

            // The first five mismatches are reported on their own lines, 4 to 8. A single summary
            // with line number 0 then counts the remaining 3.
            Assert.Equal(new[] { 4, 5, 6, 7, 8, 0 }, errors.Select(e => e.LineNumber));
            Assert.Equal("Record 3 heeft voorschriftnummer 00000002, verwacht 00000001", errors[0].Message);
            Assert.Equal("… en nog 3 record(s) met een afwijkend voorschriftnummer", errors[5].Message);
        }
    }
}
