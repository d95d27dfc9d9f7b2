using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LanmeLor.Models;
using LanmeLor.Services;

namespace LanmeLor.Tests
{
    /// <summary>
    /// Builds small CYREVIA files and reads them the way the main window does.
    /// </summary>
    internal static class CyreviaFile
    {
        /// <summary>A 108-character record: the type, then each value at its 0-based offset.</summary>
        public static string Rec(char type, params (int Offset, string Value)[] fields)
        {
            var line = new StringBuilder(new string(' ', 108)) { [0] = type };
            foreach (var (offset, value) in fields)
            {
                for (int i = 0; i < value.Length; i++) line[offset + i] = value[i];
            }
            return line.ToString();
        }

        public static string Header(string major = "15", string minor = "01", string tuh = "0", string tuhFollows = "0") =>
            Rec('1', (1, "1234567"), (8, "12345678901"), (19, "202403"), (28, major), (30, minor), (54, tuh), (55, tuhFollows));

        public static string Prescription(string number = "00000001", string delivery = "20240315", string rid = "") =>
            Rec('2', (1, number), (12, "100"), (41, delivery), (65, rid));

        public static string Patient(string number = "00000001", string lastName = "JANSSENS", string firstName = "AN",
            string birth = "19500101", string gender = "2", string schema = "", string schemaDate = "") =>
            Rec('9', (1, number), (12, lastName), (27, firstName), (45, birth), (53, gender), (62, schema), (63, schemaDate));

        /// <summary>A product line, its CNK in the barcode and its prices in cents.</summary>
        public static string Product(string cnk, long priceCents, int ticketCents = 0, int quantity = 1,
            string number = "00000001", string original = "", string riziv = "", string shortDuration = "") =>
            Rec('3', (1, number), (12, cnk + "000000000"), (28, priceCents.ToString("D8")), (36, ticketCents.ToString("D6")),
                (45, quantity.ToString("D8")), (54, original), (84, riziv), (92, shortDuration));

        public static string Footer(int lines, string netCents) =>
            Rec('T', (1, "12345678901"), (12, lines.ToString("D6")), (18, netCents));

        /// <summary>Writes the lines in code page 850 to a temporary file.</summary>
        public static string Write(IEnumerable<string> lines)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", Encoding.GetEncoding(850));
            return path;
        }

        public static async Task<(CYREVIAFileInfo File, List<Prescription> Prescriptions)> ParseAsync(
            IEnumerable<string> lines, IProgress<ParseProgress>? progress = null)
        {
            var parser = new CYREVIAParser();
            var prescriptions = await parser.ParseFileAsync(Write(lines), progress);
            return (parser.FileInfo, prescriptions);
        }

        /// <summary>Parses, then checks every prescription at the file's protocol version, then
        /// the file, as the main window does.</summary>
        public static async Task<(CYREVIAFileInfo File, List<Prescription> Prescriptions)> ReadAsync(params string[] lines)
        {
            var (file, prescriptions) = await ParseAsync(lines);
            var validator = new CYREVIAValidator();
            foreach (var prescription in prescriptions)
            {
                validator.ValidatePrescription(prescription, file.ProtocolVersionNumber);
            }
            validator.ValidateFile(file, prescriptions);
            return (file, prescriptions);
        }

        /// <summary>The codes of the errors and warnings of a file's first prescription.</summary>
        public static async Task<List<string>> CodesAsync(params string[] lines)
        {
            var (_, prescriptions) = await ReadAsync(lines);
            return prescriptions[0].ValidationErrors.Select(e => e.Code)
                .Concat(prescriptions[0].ValidationWarnings.Select(w => w.Code)).ToList();
        }
    }

    /// <summary>Keeps every report, on the reporting thread.</summary>
    internal sealed class Reports<T> : IProgress<T>
    {
        public List<T> Items { get; } = new List<T>();
        public void Report(T value) => Items.Add(value);
    }
}
