/*
 * Drives the real Worker as Program hosts it: StartAsync, wait until the first scan has logged
 * its outcome, StopAsync. Each test works in its own temporary current directory, where the
 * Worker finds param.json and, on Linux, its C:\solvilio folders; an HttpListener on 127.0.0.1
 * plays the fiscal API and records what it receives. The current directory is process-wide, so
 * the tests run one at a time.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvmeRia.Tests
{
    public class WorkerTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the directory that
        /// was current before the test moved into its own, and Dispose restores it.
        /// </summary>
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh, empty temporary
        /// folder.
        /// </summary>
        private readonly string _directory = Directory.CreateTempSubdirectory("evmeria").FullName;
        /// <summary>
        /// A concurrent queue because the listener loop started in StartApi enqueues from a
        /// thread-pool task while the test thread reads the count and contents.
        /// </summary>
        private readonly ConcurrentQueue<(string Path, string Body, NameValueCollection Headers)> _received = new();
        /// <summary>
        /// Stays null when a test starts no API or starts it with status -1.
        /// </summary>
        private HttpListener? _listener;

        public WorkerTests()
        {
            // Relative paths, "param.json" and, on Linux, the C:\solvilio names, now resolve
            // inside the test's own folder.
            Environment.CurrentDirectory = _directory;
        }

        // Resolved against the current directory on Linux, as the Worker's own paths are.
        private static string Watched => Path.GetFullPath(@"C:\solvilio");

        /// <summary>
        /// On Linux a backslash is an ordinary file-name character, so this is a sibling of
        /// Watched, not a subfolder of it, and log files never show up in Watched's listings there.
        /// </summary>
        private static string Logs => Path.GetFullPath(@"C:\solvilio\logs");

        [Fact]
        public async Task StartCreatesFoldersLogsBannerAndStopsCleanly()
        {
            // With no param.json written, the first scan can only log that it is waiting for
            // settings.
            var log = await RunWorker("param.json kutilmoqda");

            Assert.True(Directory.Exists(Watched));
            Assert.True(File.Exists(Path.Combine(Logs, "fiscal_worker_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log")));
            Assert.Contains("EvmeRia ishga tushdi", log);
            // EndsWith proves the stop message is the last thing logged, so nothing is written
            // after StopAsync returns.
            Assert.EndsWith("Worker to'xtatildi." + Environment.NewLine, log);
        }

        [Fact]
        public async Task ForwardsPaidReceiptSignedAndDeletesPair()
        {
            // The trailing slash on the base URL checks that the Worker still posts to a
            // single-slash path, as asserted below.
            WriteParam(StartApi(200) + "/", "merchant-1");
            // Lowercase "paid" here and "PAID" in other tests: both are expected to count as paid.
            WritePair("7", "{\"order_id\":\"7\",\"paymentid\":\"pay-7\",\"status\":\"paid\"}", "https://ofd.example/r/7");

            await RunWorker("CPAY va FISCAL fayllar muvaffaqiyatli o'chirildi.");

            var request = Assert.Single(_received);
            Assert.Equal("/api/v1/payment/fiscal", request.Path);
            var body = JObject.Parse(request.Body);
            // The API's orderId comes from the receipt's paymentid, not from its order_id.
            Assert.Equal("pay-7", (string?)body["orderId"]);
            Assert.Equal("merchant-1", (string?)body["merchantId"]);
            Assert.Equal("https://ofd.example/r/7", (string?)body["fiscalUrl"]);
            Assert.Equal("key-1", request.Headers["X-Api-Key"]);
            // Rebuilds the signed text exactly as the fiscal stub does (timestamp, POST, path and
            // raw body joined by newlines) and hashes it with HMAC-SHA256 under secret-1 into
            // lowercase hex.
            var signed = request.Headers["X-Timestamp"] + "\nPOST\n/api/v1/payment/fiscal\n" + request.Body;
            var expected = Convert.ToHexString(
                HMACSHA256.HashData(Encoding.UTF8.GetBytes("secret-1"), Encoding.UTF8.GetBytes(signed))).ToLowerInvariant();
            Assert.Equal(expected, request.Headers["X-Signature"]);
            // After a 200 answer both the cpay and the ord_fiskal file of the pair are gone.
            Assert.Empty(Directory.GetFiles(Watched));
        }

        // 500: the API refuses; -1: nothing listens; 0: the API never answers, so the Worker's
        // 30-second timeout ends the request.
        [Theory]
        [InlineData(500, 1)]
        [InlineData(-1, 0)]
        [InlineData(0, 1)]
        public async Task FailedRequestLeavesPair(int status, int requests)
        {
            WriteParam(StartApi(status), "merchant-1");
            WritePair("8", "{\"order_id\":\"8\",\"paymentid\":\"pay-8\",\"status\":\"PAID\"}", "https://ofd.example/r/8");

            await RunWorker("API muvaffaqiyatsiz");

            // With -1 no listener exists, so nothing is recorded; with 500 and 0 the request
            // arrives once.
            Assert.Equal(requests, _received.Count);
            // Both files of the pair remain after any failure.
            Assert.Equal(2, Directory.GetFiles(Watched).Length);
        }

        [Fact]
        public async Task PairsNotReadyStayAndSendNothing()
        {
            WriteParam(StartApi(200), "merchant-1");
            // Cases in order: 11 is not paid; 12 has no fiscal file; 13 has a blank url; 14 lacks
            // paymentid; 15 lacks order_id.
            WritePair("11", "{\"order_id\":\"11\",\"paymentid\":\"pay-11\",\"status\":\"PENDING\"}", "https://ofd.example/r/11");
            WritePair("12", "{\"order_id\":\"12\",\"paymentid\":\"pay-12\",\"status\":\"PAID\"}", null);
            WritePair("13", "{\"order_id\":\"13\",\"paymentid\":\"pay-13\",\"status\":\"PAID\"}", "  ");
            WritePair("14", "{\"order_id\":\"14\",\"status\":\"PAID\"}", "https://ofd.example/r/14");
            WritePair("15", "{\"paymentid\":\"pay-15\",\"status\":\"PAID\"}", null);
            // order_id a/b names ord_fiskal_a/b.json, a file in a subfolder: it must not be read.
            WritePair("16", "{\"order_id\":\"a/b\",\"paymentid\":\"pay-16\",\"status\":\"PAID\"}", null);
            Directory.CreateDirectory(Path.Combine(Watched, "ord_fiskal_a"));
            File.WriteAllText(Path.Combine(Watched, "ord_fiskal_a", "b.json"), "{\"url\":\"https://ofd.example/r/16\"}");

            await RunWorker("PAID emas", "Fiscal fayl hali mavjud emas", "url yo'q", "paymentid yo'q", "order_id yo'q", "papkadan tashqaridagi");

            Assert.Empty(_received);
            // Expected count: pairs 11, 13 and 14 have two files each (6), 12, 15 and 16 only a
            // cpay file (3), plus b.json in the subfolder (1), giving 10.
            Assert.Equal(10, Directory.GetFiles(Watched, "*", SearchOption.AllDirectories).Length);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task BlankOrMissingSettingsAreAwaited(bool blankMerchant)
        {
            // The API is started in both cases, but param.json is written only for the
            // blank-merchant case, so the other case has no settings file at all.
            var url = StartApi(200);
            if (blankMerchant)
            {
                WriteParam(url, "  ");
            }
            WritePair("9", "{\"order_id\":\"9\",\"paymentid\":\"pay-9\",\"status\":\"PAID\"}", "https://ofd.example/r/9");

            var log = await RunWorker("param.json kutilmoqda");

            Assert.Contains(blankMerchant ? "MerchantId bo'sh." : "param.json topilmadi.", log);
            Assert.Empty(_received);
            Assert.True(File.Exists(Path.Combine(Watched, "cpay_9.json")));
        }

        /// <summary>
        /// Polls the log every 50 ms until every awaited text appears or 60 seconds pass; on
        /// timeout it still stops the Worker and leaves the failure to the caller's assertions.
        /// </summary>
        private async Task<string> RunWorker(params string[] awaited)
        {
            using var worker = new Worker();
            await worker.StartAsync(CancellationToken.None);
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // ReadLog runs once per pass, and each awaited string is checked against that one
            // snapshot.
            while (!awaited.All(ReadLog().Contains) && DateTime.UtcNow < deadline)
            {
                await Task.Delay(50);
            }
            await worker.StopAsync(CancellationToken.None);
            return ReadLog();
        }

        private static string ReadLog()
        {
            if (!Directory.Exists(Logs))
            {
                return string.Empty;
            }
            // Files are read in name order, and with the date in each name that is oldest first.
            return string.Concat(Directory.GetFiles(Logs).OrderBy(path => path).Select(path =>
            {
                // FileShare.ReadWrite lets the log be read while the Worker still holds it open
                // for writing.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return new StreamReader(stream).ReadToEnd();
            }));
        }

        private static void WriteParam(string baseUrl, string merchantId)
        {
            // The keys match those the fiscal stub reads from param.json.
            File.WriteAllText("param.json", new JObject
            {
                ["BaseUrlzoomrad"] = baseUrl,
                ["ApiKey"] = "key-1",
                ["SecretKey"] = "secret-1",
                ["MerchantId"] = merchantId
            }.ToString());
        }

        private static void WritePair(string name, string cpayJson, string? url)
        {
            Directory.CreateDirectory(Watched);
            File.WriteAllText(Path.Combine(Watched, "cpay_" + name + ".json"), cpayJson);
            // A null url writes no ord_fiskal file, so the receipt has no partner.
            if (url != null)
            {
                File.WriteAllText(Path.Combine(Watched, "ord_fiskal_" + name + ".json"), new JObject { ["url"] = url }.ToString());
            }
        }

        /// <summary>
        /// Returns the API's base URL on a free loopback port; a status of -1 leaves the port
        /// closed and 0 records requests without ever answering them.
        /// </summary>
        private string StartApi(int status)
        {
            // Port 0 makes the OS choose a free loopback port; the probe is stopped so the
            // HttpListener can bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            if (status == -1)
            {
                return url;
            }

            _listener = new HttpListener();
            _listener.Prefixes.Add(url + "/");
            _listener.Start();
            // Fire-and-forget loop that records every request; it ends only when GetContextAsync
            // throws, such as after Dispose closes the listener.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                    _received.Enqueue((context.Request.Url!.AbsolutePath, await reader.ReadToEndAsync(), context.Request.Headers));
                    // With status 0 the response is never closed, so the Worker's request hangs
                    // until its own timeout.
                    if (status != 0)
                    {
                        context.Response.StatusCode = status;
                        context.Response.Close();
                    }
                }
            });
            return url;
        }

        public void Dispose()
        {
            _listener?.Close();
            // The old directory is restored before deleting, so the temporary folder is no longer
            // the current one when it is removed.
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(_directory, true);
        }
    }
}
