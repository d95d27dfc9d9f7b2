/*
 * A test fixture runs a minimal HTTP server on a free loopback port and serves whatever bytes the
 * tests place under a path in Files. It points the update URL and the application data folder at
 * this server and at a fresh temporary folder through environment variables. Publish packs a CSV
 * the way the product feed does and writes the matching manifest. The tests then drive
 * ProductDatabaseService through check, download, install and reload, plus the failure paths, and
 * check UpdateService against a release feed. IClassFixture shares one server across the class, so
 * Files and the installed database carry over between tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LanmeLor.Services;
using Velopack;
using Velopack.Locators;
using Xunit;

namespace LanmeLor.Tests
{
    /// <summary>
    /// A plain HTTP server on 127.0.0.1 serving what each test puts in Files, and the setting that
    /// points the viewer at it, made before the services first read it. (Mono's HttpListener
    /// fails once the parser has registered the code pages provider, so it is not used here.)
    /// </summary>
    public sealed class UpdateServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port, which the constructor reads back
        /// from LocalEndpoint after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public ConcurrentDictionary<string, byte[]?> Files { get; } = new ConcurrentDictionary<string, byte[]?>();

        public UpdateServer()
        {
            _listener.Start();
            Environment.SetEnvironmentVariable("LANMELOR_UPDATE_URL", $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}");
            // Mono takes the application data folder from here: the tests' database stays apart.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            // The serving loop runs on the thread pool without being awaited. It has no exit
            // condition of its own, so stopping the listener in Dispose is what ends it.
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                // Each connection carries exactly one request. The Connection: close header and
                // the disposal of the client end the exchange, so clients never reuse a socket.
                using var client = await _listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                // The request target is taken from the request line and its query string is
                // dropped, so "GET /products/latest.json?x=1 HTTP/1.1" looks up
                // "/products/latest.json".
                var path = (await reader.ReadLineAsync()).Split(' ')[1].Split('?')[0];
                // Header lines are read and discarded up to the blank line that ends them; any
                // request body is never read.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }

                // A path without a file, or with null, answers 404.
                Files.TryGetValue(path, out var body);
                // A 404 answer is sent with Content-Length 0 and an empty body.
                var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(body != null ? "200 OK" : "404 Not Found")}\r\n" +
                    $"Content-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head, 0, head.Length);
                await stream.WriteAsync(body ?? new byte[0], 0, body?.Length ?? 0);
            }
        }

        /// <summary>Publishes a products CSV as the feed does: gzipped, with its manifest.</summary>
        public void Publish(string version, string csv, string file = "products.csv.gz", string? sha256 = null)
        {
            using var packed = new MemoryStream();
            using (var gzip = new GZipStream(packed, CompressionMode.Compress, leaveOpen: true))
            {
                var bytes = Encoding.UTF8.GetBytes(csv);
                gzip.Write(bytes, 0, bytes.Length);
            }
            var data = packed.ToArray();
            // The checksum is uppercase hex with the dashes removed, so "AB-CD" becomes "ABCD".
            // Passing sha256 explicitly overrides it, which lets a test publish a manifest whose
            // checksum does not match the data.
            sha256 ??= BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");
            // The file name is appended to /products/ without any checks, so "../products.csv.gz"
            // is stored under the key "/products/../products.csv.gz".
            Files["/products/" + file] = data;
            // The manifest's size is the length of the gzipped bytes. Its product count is always
            // 2, whatever the CSV holds.
            Files["/products/latest.json"] = Encoding.UTF8.GetBytes(
                $"{{\"version\":\"{version}\",\"file\":\"{file}\",\"sha256\":\"{sha256}\",\"size\":{data.Length},\"products\":2}}");
        }

        public void Dispose() => _listener.Stop();
    }

    public class UpdateServerTests : IClassFixture<UpdateServer>
    {
        /// <summary>
        /// The CSV has a header row and two product rows, and string.Format fills {0} with the
        /// version. The second description is quoted because it contains the ';' separator.
        /// </summary>
        private const string Products = "CNK;OMSCHRIJVINGNL;DATAVERSIE\n1234567;PARACETAMOL 500 MG;{0}\n7654321;\"IBUPROFEN; 400 MG\";{0}\n";
        private readonly UpdateServer _server;

        public UpdateServerTests(UpdateServer server) => _server = server;

        /// <summary>
        /// This is where the installed database lands. ApplicationData resolves under the temporary
        /// XDG_CONFIG_HOME that the fixture sets.
        /// </summary>
        private static string LiveDatabasePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TarificationViewer", "productdatabase.csv");

        [Fact]
        public async Task ChecksDownloadsAndInstallsTheProductDatabase()
        {
            _server.Publish("2026.11", string.Format(Products, "2026.11"));
            using var service = new ProductDatabaseService();
            await service.LoadExistingDatabaseAsync();

            Assert.Equal(ProductDatabaseService.RemoteState.UpdateAvailable, await service.CheckForNewVersionAsync());
            Assert.Equal("2026.11", service.AvailableVersion);

            var progress = new Reports<DownloadProgress>();
            Assert.True(await service.DownloadLatestProductFileAsync(progress));
            // At least one progress report must reach 100% with every byte counted.
            Assert.Contains(progress.Items, p => p.Percentage == 100 && p.BytesDownloaded == p.TotalBytes);
            Assert.Equal("IBUPROFEN; 400 MG", service.GetProductDescription("7654321"));
            Assert.Equal("2026.11", service.Version);

            // A second service instance reads only what was written to disk, which proves the
            // install persisted.
            using var restarted = new ProductDatabaseService();
            await restarted.LoadExistingDatabaseAsync();
            Assert.Equal((2, "2026.11"), (restarted.ProductCount, restarted.Version));
            Assert.Equal("PARACETAMOL 500 MG", restarted.GetProductDescription("1234567"));
            // The installed version already equals the published one, so there is nothing to
            // download and the call returns false.
            Assert.False(await restarted.DownloadLatestProductFileAsync());
        }

        [Fact]
        public async Task AFailedDownloadOrCheckKeepsTheInstalledDatabase()
        {
            _server.Publish("2026.01", string.Format(Products, "2026.01"));
            using var service = new ProductDatabaseService();
            // A download works without a prior check and installs the first version as the
            // baseline.
            Assert.True(await service.DownloadLatestProductFileAsync());
            var installed = File.ReadAllText(LiveDatabasePath);

            // A checksum of all zeros does not match the data, so the download must throw.
            _server.Publish("2026.02", string.Format(Products, "2026.02"), sha256: new string('0', 64));
            var corrupt = await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadLatestProductFileAsync());
            Assert.Contains("controlesom", corrupt.Message);

            // A CSV holding only its header row yields no products and must be rejected.
            _server.Publish("2026.03", "CNK;OMSCHRIJVINGNL;DATAVERSIE\n");
            var empty = await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadLatestProductFileAsync());
            Assert.Contains("geen producten", empty.Message);

            // Neither failed download may change the installed file or the loaded version and
            // descriptions.
            Assert.Equal(installed, File.ReadAllText(LiveDatabasePath));
            Assert.Equal(("2026.01", "PARACETAMOL 500 MG"), (service.Version, service.GetProductDescription("1234567")));

            // A manifest whose file name leads outside /products/ makes the check itself fail.
            _server.Publish("2026.04", string.Format(Products, "2026.04"), file: "../products.csv.gz");
            Assert.Equal(ProductDatabaseService.RemoteState.CheckFailed, await service.CheckForNewVersionAsync());
            Assert.Contains("onvolledig", service.LastCheckError);

            // A null entry makes the server answer 404 for the manifest.
            _server.Files["/products/latest.json"] = null;
            Assert.Equal(ProductDatabaseService.RemoteState.CheckFailed, await service.CheckForNewVersionAsync());
            Assert.StartsWith("Er staat momenteel geen productdatabank op de server.", service.LastCheckError);
        }

        [Theory]
        [InlineData("a;\"b;c\";\"d\"\"e\"", new[] { "a", "b;c", "d\"e" })]
        [InlineData("x;", new[] { "x", "" })]
        [InlineData("\"open;rest", new[] { "open;rest" })]
        public void SplitsCsvLinesWithQuotedFields(string line, string[] expected)
        {
            var fields = new List<string>();
            // The call fills the supplied list. In the cases above, a doubled quote inside quotes
            // yields a single quote, a trailing separator yields an empty last field, and an
            // unclosed quote takes the rest of the line.
            ProductDatabaseService.SplitCsvLine(line, ';', fields);
            Assert.Equal(expected, fields);
        }

        [Fact]
        public async Task SelfUpdateFindsANewerRelease()
        {
            try
            {
                // The test locator reports version 1.0.0 as installed, so the 2.0.0 in the feed
                // counts as newer.
                VelopackApp.Build().SetLocator(new TestVelopackLocator("LanmeLor", "1.0.0", Path.GetTempPath())).Run();
            }
            catch (DllNotFoundException)
            {
                // Under Mono, Run() looks for shell32 after it has set the locator.
            }
            // Only the feed metadata is read by the check; no package file is ever served.
            var feed = Encoding.UTF8.GetBytes("{\"Assets\":[{\"PackageId\":\"LanmeLor\",\"Version\":\"2.0.0\",\"Type\":\"Full\"," +
                "\"FileName\":\"LanmeLor-2.0.0-full.nupkg\",\"SHA1\":\"" + new string('0', 40) + "\",\"Size\":1}]}");
            // The feed is served under both platform file names so the test passes on Linux and on
            // Windows.
            _server.Files["/releases.linux.json"] = feed;
            _server.Files["/releases.win.json"] = feed;

            Assert.Equal(UpdateService.UpdateState.UpdateAvailable, await UpdateService.CheckAsync());
            Assert.Equal("2.0.0", UpdateService.AvailableVersion);
        }
    }
}
