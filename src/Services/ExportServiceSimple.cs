/*
 * Writes a summary of prescriptions to a CSV or JSON file, with one row or object per prescription
 * and the same thirteen fields in both formats. Both methods overwrite the target file and write
 * inside Task.Run, so file errors surface when the returned task is awaited. CSV takes its
 * separator and amount format from the current culture and escapes text through EscapeCsv. JSON is
 * built by hand with invariant formatting and EscapeJson.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using LanmeLor.Models;
using System.Linq;

namespace LanmeLor.Services;

public class ExportServiceSimple
{
    public async Task ExportToCsvAsync(List<Prescription> prescriptions, string filePath)
    {
        // The list separator falls back to a semicolon when the culture gives none. TotalAmount
        // below also uses this culture, so a comma-decimal culture writes 12,50.
        var culture = CultureInfo.CurrentCulture;
        var separator = culture.TextInfo.ListSeparator;
        if (string.IsNullOrEmpty(separator))
        {
            separator = ";";
        }

        await Task.Run(() =>
        {
            // Encoding.UTF8 makes the writer emit a byte order mark at the start of the file,
            // unlike the JSON export.
            using var writer = new StreamWriter(filePath, false, Encoding.UTF8);

            // Header
            var headers = new[]
            {
                "PrescriptionNumber","PatientName","DeliveryDate","MutualFund","TotalAmount",
                "HasErrors","HasWarnings","ErrorCount","WarningCount","SpecialtyCount","MagistralCount","IsTUH","HasMedicationSchema"
            };

            writer.WriteLine(string.Join(separator, headers));

            // Data
            foreach (var prescription in prescriptions)
            {
                // Dates use the fixed yyyy-MM-dd form, and DateTime.MinValue becomes an empty
                // cell. Booleans go through ToString and appear as True or False.
                var row = new[]
                {
                    EscapeCsv(prescription.PrescriptionNumberDisplay, separator),
                    EscapeCsv(prescription.PatientName, separator),
                    prescription.DeliveryDate == DateTime.MinValue ? "" : prescription.DeliveryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    EscapeCsv(prescription.MutualFund, separator),
                    prescription.TotalAmount.ToString("F2", culture),
                    prescription.HasErrors.ToString(),
                    prescription.HasWarnings.ToString(),
                    prescription.ValidationErrors.Count.ToString(CultureInfo.InvariantCulture),
                    prescription.ValidationWarnings.Count.ToString(CultureInfo.InvariantCulture),
                    prescription.Specialties.Count.ToString(CultureInfo.InvariantCulture),
                    prescription.MagistralHeaders.Count.ToString(CultureInfo.InvariantCulture),
                    prescription.IsTUH.ToString(),
                    prescription.HasMedicationSchema.ToString()
                };

                writer.WriteLine(string.Join(separator, row));
            }
        });
    }

    public async Task ExportToJsonAsync(List<Prescription> prescriptions, string filePath)
    {
        // JSON wordt geschreven met het taalneutrale invariant-cultuurformaat.
        var inv = CultureInfo.InvariantCulture;

        await Task.Run(() =>
        {
            // UTF8Encoding(false) writes no byte order mark.
            using var writer = new StreamWriter(filePath, false, new UTF8Encoding(false));
            writer.WriteLine("[");
            // A comma follows every object except the last, so an empty list yields only the two
            // bracket lines.
            for (var i = 0; i < prescriptions.Count; i++)
            {
                var p = prescriptions[i];
                // A missing delivery date becomes JSON null. Null or empty text fields instead
                // become empty strings, because EscapeJson returns empty text for them.
                var dateField = p.DeliveryDate == DateTime.MinValue ? "null" : '"' + p.DeliveryDate.ToString("yyyy-MM-dd", inv) + '"';
                writer.WriteLine("  {");
                writer.WriteLine($"    \"PrescriptionNumber\": \"{EscapeJson(p.PrescriptionNumberDisplay)}\",");
                writer.WriteLine($"    \"PatientName\": \"{EscapeJson(p.PatientName)}\",");
                writer.WriteLine($"    \"DeliveryDate\": {dateField},");
                writer.WriteLine($"    \"MutualFund\": \"{EscapeJson(p.MutualFund)}\",");
                // The amount is an unquoted number with a dot and two decimals, so 12.5 is written
                // as 12.50.
                writer.WriteLine($"    \"TotalAmount\": {p.TotalAmount.ToString("F2", inv)},");
                writer.WriteLine($"    \"HasErrors\": {(p.HasErrors ? "true" : "false")},");
                writer.WriteLine($"    \"HasWarnings\": {(p.HasWarnings ? "true" : "false")},");
                writer.WriteLine($"    \"ErrorCount\": {p.ValidationErrors.Count.ToString(inv)},");
                writer.WriteLine($"    \"WarningCount\": {p.ValidationWarnings.Count.ToString(inv)},");
                writer.WriteLine($"    \"SpecialtyCount\": {p.Specialties.Count.ToString(inv)},");
                writer.WriteLine($"    \"MagistralCount\": {p.MagistralHeaders.Count.ToString(inv)},");
                writer.WriteLine($"    \"IsTUH\": {(p.IsTUH ? "true" : "false")},");
                writer.WriteLine($"    \"HasMedicationSchema\": {(p.HasMedicationSchema ? "true" : "false")}");
                writer.WriteLine($"  }}{(i < prescriptions.Count - 1 ? "," : "")}");
            }
            writer.WriteLine("]");
        });
    }

    /// <summary>
    /// Escape a CSV field using the provided separator and quote if needed.
    /// </summary>
    /// <remarks>If the value starts with -, +, =, or @ an apostrophe is prefixed to neutralize formulas in Excel.</remarks>
    private static string EscapeCsv(string value, string separator)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        // Neutralize formula injection
        if (value.StartsWith("=", StringComparison.Ordinal) ||
            value.StartsWith("+", StringComparison.Ordinal) ||
            value.StartsWith("-", StringComparison.Ordinal) ||
            value.StartsWith("@", StringComparison.Ordinal))
        {
            value = "'" + value;
        }

        // Quoting comes after the apostrophe prefix, so =a;b with separator ; becomes "'=a;b".
        // Inner quotes are doubled, turning a"b into "a""b".
        var needsQuoting = value.Contains(separator) || value.Contains('"') || value.Contains('\n') || value.Contains('\r');
        return needsQuoting ? $"\"{value.Replace("\"", "\"\"")}\"" : value;
    }

    // Escapet aanhalingstekens, backslashes en controletekens voor gebruik binnen een JSON-string.
    private static string EscapeJson(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        var sb = new StringBuilder(value.Length + 8);
        foreach (var c in value)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '"': sb.Append("\\\""); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
