/*
 * Exports prescriptions read through CyreviaFile.ReadAsync to temporary files, then checks the CSV
 * text line by line and the JSON by parsing it. The CSV tests set the culture because the
 * separator and the decimal mark follow CurrentCulture. Together the tests cover column order,
 * quoting, the neutralising of formulas, JSON escaping and the empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using LanmeLor.Models;
using LanmeLor.Services;
using Xunit;
using static LanmeLor.Tests.CyreviaFile;

namespace LanmeLor.Tests
{
    public class ExportTests
    {
        private readonly ExportServiceSimple _export = new ExportServiceSimple();

        /// <summary>
        /// The finally block restores the previous culture even when the action throws, so the
        /// changed culture does not remain for code that runs afterwards.
        /// </summary>
        private static async Task<T> InCultureAsync<T>(string name, Func<Task<T>> action)
        {
            var previous = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(name);
            try { return await action(); }
            finally { CultureInfo.CurrentCulture = previous; }
        }

        private async Task<string[]> CsvAsync(List<Prescription> prescriptions)
        {
            var path = Path.GetTempFileName();
            await _export.ExportToCsvAsync(prescriptions, path);
            return File.ReadAllLines(path);
        }

        private async Task<JsonElement> JsonAsync(List<Prescription> prescriptions)
        {
            var path = Path.GetTempFileName();
            await _export.ExportToJsonAsync(prescriptions, path);
            return JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        }

        [Fact]
        public async Task ExportsTheReadPrescriptionsToCsvAndJson()
        {
            // The first prescription has one product of 1250 cents, giving a total of 12,50. The
            // second has no delivery date and no patient record, which in the CSV shows as one
            // error and one warning.
            var (_, prescriptions) = await ReadAsync(Header(), Prescription("00001234"), Patient("00001234"),
                Product("1234567", 1250, 300, number: "00001234"), Prescription("00001235", ""), Footer(6, "00000950"));

            // Under nl-BE the separator is a semicolon and the decimal mark a comma, hence
            // "12,50". The number loses its leading zeros, and the date is written in ISO form.
            var csv = await InCultureAsync("nl-BE", () => CsvAsync(prescriptions));
            Assert.Equal(new[]
            {
                "PrescriptionNumber;PatientName;DeliveryDate;MutualFund;TotalAmount;HasErrors;HasWarnings;ErrorCount;WarningCount;SpecialtyCount;MagistralCount;IsTUH;HasMedicationSchema",
                "1234;JANSSENS AN;2024-03-15;100;12,50;False;False;0;0;1;0;False;False",
                "1235;;;100;0,00;True;True;1;1;0;0;False;False"
            }, csv);

            // JSON is written outside InCultureAsync. The missing delivery date becomes a JSON
            // null rather than the empty string that the CSV uses.
            var json = await JsonAsync(prescriptions);
            Assert.Equal(2, json.GetArrayLength());
            Assert.Equal(("1234", "JANSSENS AN", "2024-03-15", 12.50m), (json[0].GetProperty("PrescriptionNumber").GetString(),
                json[0].GetProperty("PatientName").GetString(), json[0].GetProperty("DeliveryDate").GetString(), json[0].GetProperty("TotalAmount").GetDecimal()));
            Assert.Equal(JsonValueKind.Null, json[1].GetProperty("DeliveryDate").ValueKind);
            Assert.True(json[1].GetProperty("HasErrors").GetBoolean());
        }

        /// <summary>
        /// Values starting with =, +, - or @ get a leading apostrophe. Values containing the
        /// separator or a quote are wrapped in quotes, with inner quotes doubled. "=A,B" needs
        /// both: the apostrophe goes on first, then the quotes go around it.
        /// </summary>
        [Theory]
        [InlineData("=SUM", "'=SUM AN")]
        [InlineData("+32", "'+32 AN")]
        [InlineData("-1", "'-1 AN")]
        [InlineData("@X", "'@X AN")]
        [InlineData("DE,SMET", "\"DE,SMET AN\"")]
        [InlineData("O\"NEIL", "\"O\"\"NEIL AN\"")]
        [InlineData("=A,B", "\"'=A,B AN\"")]
        public async Task CsvValuesAreQuotedAndFormulasNeutralised(string lastName, string field)
        {
            var (_, prescriptions) = await ReadAsync(Header(), Prescription(), Patient(lastName: lastName));
            // The list separator of en-US is a comma.
            var csv = await InCultureAsync("en-US", () => CsvAsync(prescriptions));
            // The row begins with number 1, which comes from "00000001". The patient name is the
            // last name, a space and the first name.
            Assert.StartsWith($"1,{field},2024-03-15,", csv[1]);
        }

        [Fact]
        public async Task JsonEscapesQuotesAndControlCharactersAndWritesAnEmptyArray()
        {
            // The name contains a quote, a backslash, a tab and U+0001. Reading the same string
            // back through JsonDocument shows that each of them was escaped without loss.
            const string name = "O\"B\\C\tD\u0001E";
            var (_, prescriptions) = await ReadAsync(Header(), Prescription(), Patient(lastName: name));
            Assert.Equal(name + " AN", (await JsonAsync(prescriptions))[0].GetProperty("PatientName").GetString());
            Assert.Equal(0, (await JsonAsync(new List<Prescription>())).GetArrayLength());
        }
    }
}
