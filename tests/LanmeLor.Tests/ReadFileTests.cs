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
            Assert.Equal((8, 21.50m), (file.TotalLinesFromFooter, file.TotalAmountFromFooter));
            Assert.Empty(file.Messages);

            Assert.Equal(2, prescriptions.Count);
            var first = prescriptions[0];
            Assert.Equal(("1234", "DUPONT RENÉ", 20.50m, 4.00m), (first.PrescriptionNumberDisplay, first.PatientName, first.TotalAmount, first.TotalTicketModerator));
            Assert.Equal(new[] { "1234567", "7654321" }, first.Specialties.Select(s => s.INAMICode));
            Assert.Equal("✅ OK", first.Status);
            Assert.Equal("⚠️ Waarschuwingen", prescriptions[1].Status);
            Assert.Equal("MISSING_PATIENT_INFO", Assert.Single(prescriptions[1].ValidationWarnings).Code);
        }
    }
}
