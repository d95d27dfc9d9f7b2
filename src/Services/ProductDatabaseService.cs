/*
 * Keeps a CNK-to-description lookup that can be loaded from a local CSV and refreshed from the
 * update server. A refresh first fetches a JSON manifest from the products folder under the update
 * URL. If the manifest's version differs from the loaded one, it downloads the named gzip file to
 * a temporary path, checks its SHA-256 and decompresses it. It then parses the semicolon-separated
 * CSV and, only when products were found, moves the file into place and swaps in the new
 * dictionary. The shared state is the dictionary, the version and the loaded flag, all replaced
 * together by Activate or reset on a failed load. LoadExistingDatabaseAsync should run before a
 * check, because until something is loaded every manifest counts as an update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanmeLor.Services
{
    /// <summary>
    /// Downloads the product database (gzipped CSV) from the configured update server and
    /// loads it into a CNK -> product description dictionary.
    /// </summary>
    public class ProductDatabaseService : IDisposable
    {
        // The update host of the viewer's own updates (UpdateService.UpdateUrl).
        private static readonly string ProductsBaseUrl =
            UpdateService.UpdateUrl.TrimEnd('/') + "/products/";
        /// <summary>
        /// The manifest and the product files live together in one folder, so manifest.File is
        /// appended to the same base.
        /// </summary>
        private static readonly string ManifestUrl = ProductsBaseUrl + "latest.json";

        /// <summary>
        /// Deserialized with JsonPropertyName mappings. Missing properties keep their defaults, and
        /// only File and Sha256 are required by GetManifestAsync.
        /// </summary>
        private sealed class ProductManifest
        {
            [JsonPropertyName("version")]  public string Version { get; set; } = string.Empty;
            [JsonPropertyName("file")]     public string File { get; set; } = string.Empty;
            [JsonPropertyName("sha256")]   public string Sha256 { get; set; } = string.Empty;
            [JsonPropertyName("size")]     public long Size { get; set; }
            [JsonPropertyName("products")] public int Products { get; set; }
        }

        /// <summary>
        /// Unknown until the first check or download. Later calls overwrite it with the latest
        /// outcome.
        /// </summary>
        public enum RemoteState
        {
            Unknown,
            UpToDate,
            UpdateAvailable,
            CheckFailed
        }

        /// <summary>
        /// One client is reused for the manifest and the download. Its 10-minute timeout turns into
        /// the time-out message in GetManifestAsync when no caller cancellation was requested.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _localDatabasePath;
        // Accessed from multiple threads (background update check / data load): always replaced
        // wholesale as one snapshot, never mutated from outside.
        private volatile Dictionary<string, string> _cnkToDescription = new Dictionary<string, string>();
        /// <summary>
        /// Set only together with the dictionary in Activate or cleared on a failed load. It is
        /// compared with manifest.Version to decide whether a download is needed.
        /// </summary>
        private string _version = string.Empty;
        /// <summary>
        /// True only when the active dictionary holds at least one product. Loading an empty file
        /// therefore leaves it false.
        /// </summary>
        private volatile bool _isDatabaseLoaded;

        /// <summary>
        /// Raised from ReadCsv while it runs inside Task.Run, so handlers can be called on a
        /// thread-pool thread and must marshal to the UI themselves.
        /// </summary>
        public event EventHandler<ProgressEventArgs>? ProgressChanged;

        public RemoteState State { get; private set; } = RemoteState.Unknown;
        public string? AvailableVersion { get; private set; }
        public string? LastCheckError { get; private set; }

        /// <summary>
        /// The folder under ApplicationData is not created here. DownloadLatestProductFileAsync
        /// creates it just before writing.
        /// </summary>
        public ProductDatabaseService()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(10)
            };

            _localDatabasePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TarificationViewer",
                "productdatabase.csv");
        }

        /// <summary>
        /// Silently checks whether a newer database is available (manifest only, no download).
        /// On failure the error message is kept in LastCheckError.
        /// </summary>
        public async Task<RemoteState> CheckForNewVersionAsync(CancellationToken cancellationToken = default)
        {
            // Any exception, including cancellation, is turned into CheckFailed with its message
            // kept. This method therefore never throws, and callers read the outcome from the
            // return value or State.
            try
            {
                var manifest = await GetManifestAsync(cancellationToken);
                AvailableVersion = manifest.Version;
                LastCheckError = null;
                State = IsCurrent(manifest) ? RemoteState.UpToDate : RemoteState.UpdateAvailable;
            }
            catch (Exception ex)
            {
                LastCheckError = ex.Message;
                State = RemoteState.CheckFailed;
            }
            return State;
        }

        /// <summary>
        /// Ordinal version comparison, so only an identical string counts as current. Nothing
        /// loaded always means not current.
        /// </summary>
        private bool IsCurrent(ProductManifest manifest)
            => _isDatabaseLoaded &&
               string.Equals(manifest.Version, _version, StringComparison.Ordinal);

        /// <summary>
        /// Returns false when the loaded version already matches the manifest, and true after a new
        /// database has been activated. Exceptions from the manifest, download, hash, decompression
        /// or parsing propagate to the caller, leaving the active dictionary, the file on disk and
        /// State as they were.
        /// </summary>
        public async Task<bool> DownloadLatestProductFileAsync(
            IProgress<DownloadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            progress?.Report(new DownloadProgress { Status = "Controleren welke versie beschikbaar is..." });

            var manifest = await GetManifestAsync(cancellationToken);
            AvailableVersion = manifest.Version;

            // Skips the download entirely when the loaded version already matches, so no temporary
            // files are created.
            if (IsCurrent(manifest))
            {
                State = RemoteState.UpToDate;
                return false;
            }

            var directory = Path.GetDirectoryName(_localDatabasePath)!;
            Directory.CreateDirectory(directory);

            // Both temporary files sit next to the final file in the same folder, which keeps the
            // later File.Move within one volume.
            var gzPath = _localDatabasePath + ".gz.download";
            var csvTempPath = _localDatabasePath + ".download";

            try
            {
                await DownloadFileAsync(ProductsBaseUrl + manifest.File, gzPath, manifest.Size, progress, cancellationToken);

                // Percentage is reported as 100 before the hash check, so a following failure can
                // still occur after the bar is full.
                progress?.Report(new DownloadProgress { Percentage = 100, Status = "Controleren en uitpakken..." });
                await VerifyHashAsync(gzPath, manifest.Sha256, cancellationToken);
                await DecompressAsync(gzPath, csvTempPath, cancellationToken);

                // Parsed from the temporary copy, so a corrupt or empty download is rejected
                // before it replaces the existing file.
                var (dictionary, version) = await Task.Run(() => ReadCsv(csvTempPath, cancellationToken), cancellationToken);
                if (dictionary.Count == 0)
                {
                    throw new InvalidDataException("Het gedownloade productbestand bevat geen producten.");
                }

                // The move happens only after a non-empty parse, and overwrite replaces the
                // previous database file.
                File.Move(csvTempPath, _localDatabasePath, overwrite: true);
                // The version column inside the CSV takes precedence, and the manifest version is
                // used only when the CSV carries none.
                Activate(dictionary, string.IsNullOrEmpty(version) ? manifest.Version : version);
                State = RemoteState.UpToDate;
                return true;
            }
            finally
            {
                // Runs on success too, after the CSV has been moved, in which case TryDeleteFile
                // finds nothing and returns quietly.
                TryDeleteFile(gzPath);
                TryDeleteFile(csvTempPath);
            }
        }

        // ----- Helpers --------------------------------------------------------------------

        private async Task<ProductManifest> GetManifestAsync(CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            try
            {
                response = await _httpClient.GetAsync(ManifestUrl, cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                // Network failures are rewrapped with the server's host name so the user sees
                // which server was unreachable.
                var host = new Uri(ManifestUrl).Host;
                throw new Exception($"Geen verbinding met de updateserver ({host}). Controleer de internetverbinding.\n\n{ex.Message}", ex);
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                throw new Exception("De updateserver antwoordt niet (time-out). Probeer het later opnieuw.", ex);
            }

            using (response)
            {
                // A 404 gets its own message saying the current database stays in use. Other
                // non-success codes report the numeric status and reason phrase.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new Exception("Er staat momenteel geen productdatabank op de server. " +
                        "Uw huidige databank blijft in gebruik.");
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"De updateserver gaf een fout ({(int)response.StatusCode} {response.ReasonPhrase}).");
                }

                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                ProductManifest? manifest;
                try
                {
                    manifest = JsonSerializer.Deserialize<ProductManifest>(json);
                }
                catch (JsonException ex)
                {
                    throw new Exception("Het overzicht van de productdatabank op de server is ongeldig.", ex);
                }

                // Besides requiring File and Sha256, the file name may contain no slash, backslash
                // or "..", so it can only name a file directly inside the products folder.
                if (manifest == null ||
                    string.IsNullOrWhiteSpace(manifest.File) ||
                    string.IsNullOrWhiteSpace(manifest.Sha256) ||
                    manifest.File.Contains('/') || manifest.File.Contains('\\') || manifest.File.Contains(".."))
                {
                    throw new Exception("Het overzicht van de productdatabank op de server is onvolledig.");
                }

                return manifest;
            }
        }

        private async Task DownloadFileAsync(string url, string localPath, long expectedSize,
            IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk in
            // 80 KB chunks instead of being buffered in memory.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Kon het productbestand niet downloaden ({(int)response.StatusCode} {response.ReasonPhrase}).");
            }

            // Falls back to the manifest size when the server sends no Content-Length. If both are
            // 0, no progress is reported during the download.
            var totalBytes = response.Content.Headers.ContentLength ?? expectedSize;
            long totalBytesRead = 0;
            var buffer = new byte[81920];
            int lastReportedPercentage = -1;

            using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, true);

            int bytesRead;
            while ((bytesRead = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                totalBytesRead += bytesRead;

                if (totalBytes > 0)
                {
                    // Round down so the bar can only reach 100% when fully downloaded.
                    int percentage = (int)((double)totalBytesRead / totalBytes * 100);
                    // Reports only when the whole percentage changes, about 101 reports at most.
                    // For example, 41,000,000 of 80,000,000 bytes truncates to 51.
                    if (percentage != lastReportedPercentage)
                    {
                        lastReportedPercentage = percentage;
                        progress?.Report(new DownloadProgress
                        {
                            BytesDownloaded = totalBytesRead,
                            TotalBytes = totalBytes,
                            Percentage = Math.Min(percentage, 100),
                            Status = $"Downloaden... {FormatBytes(totalBytesRead)} / {FormatBytes(totalBytes)}"
                        });
                    }
                }
            }

            // With a known expected size, a short or long download fails here. The partial file is
            // removed by the caller's finally block.
            if (expectedSize > 0 && totalBytesRead != expectedSize)
            {
                throw new IOException(
                    $"Download onvolledig: {totalBytesRead:N0} van {expectedSize:N0} bytes ontvangen.");
            }
        }

        private static async Task VerifyHashAsync(string path, string expectedSha256, CancellationToken cancellationToken)
        {
            using var stream = File.OpenRead(path);
            // Convert.ToHexString produces uppercase hex. The expected value is trimmed and
            // compared case-insensitively, so a lowercase manifest hash matches.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));

            if (!string.Equals(hash, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Het gedownloade productbestand is beschadigd (controlesom klopt niet). Probeer het opnieuw.");
            }
        }

        /// <summary>
        /// Writes the decompressed CSV to the given path, replacing any earlier file with that
        /// name.
        /// </summary>
        private static async Task DecompressAsync(string gzPath, string csvPath, CancellationToken cancellationToken)
        {
            using var input = File.OpenRead(gzPath);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new FileStream(csvPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

            await gzip.CopyToAsync(output, cancellationToken);
        }

        /// <summary>
        /// Replaces the dictionary reference wholesale, so a reader that already fetched the old
        /// reference keeps a consistent snapshot. Any dictionary passed in must not be changed
        /// afterwards.
        /// </summary>
        private void Activate(Dictionary<string, string> dictionary, string version)
        {
            _cnkToDescription = dictionary;
            _version = version;
            _isDatabaseLoaded = dictionary.Count > 0;

            ProgressChanged?.Invoke(this, new ProgressEventArgs
            {
                Percentage = 100,
                Status = $"Productdatabank geladen: {dictionary.Count:N0} producten"
            });
        }

        /// <summary>
        /// The first non-empty line is taken as the header. Column names are matched after trimming
        /// and upper-casing, and DATAVERSIE is optional while CNK and OMSCHRIJVINGNL are required.
        /// </summary>
        private (Dictionary<string, string> Dictionary, string Version) ReadCsv(string csvPath, CancellationToken cancellationToken)
        {
            var dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
            string version = string.Empty;

            int cnkIndex = -1, descriptionIndex = -1, versionIndex = -1;
            int totalLines = 0;
            var fields = new List<string>(20);

            foreach (var rawLine in File.ReadLines(csvPath))
            {
                // Checked once per line, so cancellation throws OperationCanceledException
                // mid-file and no partial dictionary is returned.
                cancellationToken.ThrowIfCancellationRequested();

                if (rawLine.Length == 0)
                {
                    continue;
                }

                SplitCsvLine(rawLine, ';', fields);

                if (cnkIndex < 0)
                {
                    for (int i = 0; i < fields.Count; i++)
                    {
                        string column = fields[i].Trim().ToUpperInvariant();
                        if (column == "CNK") cnkIndex = i;
                        else if (column == "OMSCHRIJVINGNL") descriptionIndex = i;
                        else if (column == "DATAVERSIE") versionIndex = i;
                    }

                    if (cnkIndex < 0 || descriptionIndex < 0)
                    {
                        throw new InvalidDataException(
                            "Kolommen CNK en/of OMSCHRIJVINGNL niet gevonden in de kopregel van de productdatabank.");
                    }
                    continue;
                }

                // Rows too short to reach both required columns are skipped without counting.
                // Because the two indexes differ, a single-field line is always skipped here.
                if (fields.Count <= Math.Max(cnkIndex, descriptionIndex))
                {
                    continue;
                }

                string cnk = fields[cnkIndex].Trim();
                string description = fields[descriptionIndex].Trim();

                // The version is taken from the first data row with a non-empty value in that
                // column, and later rows do not change it.
                if (version.Length == 0 && versionIndex >= 0 && fields.Count > versionIndex)
                {
                    version = fields[versionIndex].Trim();
                }

                if (cnk.Length > 0 && description.Length > 0)
                {
                    // TryAdd keeps the first description for a duplicate CNK. Keys are compared
                    // ordinally, so "0012345" and "12345" are separate entries.
                    dictionary.TryAdd(cnk, description);
                }

                totalLines++;
                // Every 50,000 counted rows a progress event is raised with Percentage 0, since
                // the total row count is unknown while reading.
                if (totalLines % 50000 == 0)
                {
                    ProgressChanged?.Invoke(this, new ProgressEventArgs
                    {
                        Percentage = 0,
                        Status = $"Producten laden... {totalLines:N0}"
                    });
                }
            }

            return (dictionary, version);
        }

        // Splits a line on the separator into the caller's list, honouring double-quoted
        // fields and doubled quotes inside them.
        internal static void SplitCsvLine(string line, char separator, List<string> fields)
        {
            // Reuses the caller's list. A quote outside a quoted section starts one wherever it
            // appears, and "" inside quotes yields one quote character. For example,
            // a;"b;c";"d""e" gives a, b;c and d"e.
            fields.Clear();
            var current = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];

                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            current.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        current.Append(ch);
                    }
                }
                else if (ch == '"')
                {
                    inQuotes = true;
                }
                else if (ch == separator)
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }

            // The last field is always added, so "a;" yields two fields, "a" and an empty one, and
            // an empty line yields one empty field. An unclosed quote keeps the rest of the line
            // in the last field.
            fields.Add(current.ToString());
        }

        /// <summary>
        /// Loads the existing (already imported) CNK -> DESCRIPTION_NL mapping from disk, if present.
        /// </summary>
        public async Task LoadExistingDatabaseAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // With no local file, the method returns without touching the current state.
                if (!File.Exists(_localDatabasePath))
                {
                    return;
                }

                // Any failure here, including cancellation or a missing header column, lands in
                // the catch below and replaces whatever was loaded before with an empty
                // dictionary.
                var (dictionary, version) = await Task.Run(() => ReadCsv(_localDatabasePath, cancellationToken), cancellationToken);
                Activate(dictionary, version);
            }
            catch (Exception)
            {
                // If loading fails, keep using an empty dictionary
                _cnkToDescription = new Dictionary<string, string>();
                _version = string.Empty;
                _isDatabaseLoaded = false;
            }
        }

        /// <summary>
        /// Gets the product description for a CNK code.
        /// </summary>
        public string GetProductDescription(string cnkCode)
        {
            // Exact ordinal lookup, so the caller must pass the code without padding. An unknown
            // code is echoed back unchanged instead of producing an error.
            if (_cnkToDescription.TryGetValue(cnkCode, out var description))
            {
                return description;
            }
            return cnkCode; // Return the CNK code itself if not found
        }

        /// <summary>
        /// Indicates whether the product database has been loaded.
        /// </summary>
        public bool IsDatabaseLoaded => _isDatabaseLoaded;

        /// <summary>
        /// Gets the number of products in the database.
        /// </summary>
        public int ProductCount => _cnkToDescription.Count;

        /// <summary>
        /// The data version of the database currently in use.
        /// </summary>
        public string Version => _version;

        private static string FormatBytes(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
            int counter = 0;
            decimal number = bytes;

            // Math.Round on decimal uses banker's rounding, so a step up happens from 513 units.
            // 1,500,000 bytes becomes 1464.8 KB and then 1.4 MB, while exactly 512 bytes stays
            // 512.0 B. TB is the ceiling.
            while (Math.Round(number / 1024) >= 1 && counter < suffixes.Length - 1)
            {
                number /= 1024;
                counter++;
            }

            // The n1 format follows the current culture, so the decimal separator may be a comma.
            return $"{number:n1} {suffixes[counter]}";
        }

        /// <summary>
        /// Swallows every error so a failed cleanup in a finally block cannot replace the exception
        /// that is already propagating.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Ignore - cleanup failure must not hide the actual result.
            }
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }

    /// <summary>
    /// Passed through the IProgress argument of DownloadLatestProductFileAsync. TotalBytes is the
    /// header length or the manifest size.
    /// </summary>
    public class DownloadProgress
    {
        public long BytesDownloaded { get; set; }
        public long TotalBytes { get; set; }
        public int Percentage { get; set; }
        public string Status { get; set; } = string.Empty;
    }

    /// <summary>
    /// Carried by the ProgressChanged event: Percentage 100 after activation, and 0 for the
    /// periodic row counts while parsing.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public int Percentage { get; set; }
        public string Status { get; set; } = string.Empty;
    }
}
