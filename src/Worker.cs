/*
 * Polls C:\solvilio once a minute for cpay_*.json payment files and, for each PAID one, reads the
 * receipt file named after its order id and posts the receipt URL to the fiscal API with an
 * HMAC-SHA256 signature. ExecuteAsync owns the loop: it ensures the folders exist, retries
 * param.json until it loads once, then calls ProcessFiles, which hands each file to
 * ProcessCpayFile. Settings loaded by LoadConfig live in fields that SendRequestAsync reads on
 * every call. A file pair is deleted only after a 2xx response; every other outcome leaves the
 * files for the next scan.
 */
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRia
{
    public class Worker : BackgroundService
    {
        /// <summary>
        /// Created once and reused for every request; the 30-second timeout surfaces as
        /// TaskCanceledException in SendRequestAsync. Disposed in Dispose.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Used both in the request URL and in the signed string, so the two always refer to the
        /// same path.
        /// </summary>
        private const string FiscalApiPath = "/api/v1/payment/fiscal";
        private readonly string _folderPath = @"C:\solvilio";
        private readonly string _logFolderPath = @"C:\solvilio\logs";

        /// <summary>
        /// Filled by LoadConfig; the trimmed copies below are what the rest of the class reads, and
        /// they stay empty strings until configuration loads.
        /// </summary>
        private PluginConfig _config = new PluginConfig();
        private string _baseUrl = string.Empty;
        private string _apiKey = string.Empty;
        private string _secretKey = string.Empty;
        private string _merchantId = string.Empty;

        public Worker()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        /// <summary>
        /// Runs until the host stops. Configuration is retried each minute until it loads once and
        /// is never reloaded afterwards, so edits to param.json take effect only after a restart.
        /// Exceptions from ProcessFiles are caught here so one bad cycle cannot end the loop.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Log("==============================================");
            Log("EvmeRia ishga tushdi");
            Log("Folder: " + _folderPath);
            Log("BaseDirectory: " + AppContext.BaseDirectory);
            Log("CurrentDirectory: " + Environment.CurrentDirectory);
            Log("Log papkasi: " + _logFolderPath);
            Log("==============================================");

            bool configLoaded = false;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Recreated every cycle so the folders come back if they are removed while
                    // running; a failure here skips the whole cycle.
                    Directory.CreateDirectory(_folderPath);
                    Directory.CreateDirectory(_logFolderPath);
                }
                catch (Exception ex)
                {
                    Log("PAPKA YARATISH XATOSI: " + ex.Message);
                    await DelayOneMinute(stoppingToken);
                    continue;
                }

                if (!configLoaded)
                {
                    try
                    {
                        LoadConfig();
                        configLoaded = true;
                        Log("Konfiguratsiya muvaffaqiyatli yuklandi.");
                    }
                    catch (Exception ex)
                    {
                        Log("param.json hali tayyor emas yoki xato: " + ex.Message + ". 1 daqiqadan keyin qayta tekshiriladi.");
                    }
                }

                if (configLoaded)
                {
                    try
                    {
                        ProcessFiles();
                    }
                    catch (Exception ex)
                    {
                        Log("ProcessFiles XATOLIK: " + ex);
                    }
                }
                else
                {
                    Log("param.json kutilmoqda; keyingi tekshiruv 1 daqiqadan keyin.");
                }

                // Runs after every cycle, so the time a cycle takes adds to the one-minute gap
                // between scans.
                await DelayOneMinute(stoppingToken);
            }

            Log("Worker to'xtatildi.");
        }

        /// <summary>
        /// Swallows the cancellation raised when the host stops, so ExecuteAsync leaves through its
        /// while condition and logs the stop message instead of ending with an exception.
        /// </summary>
        private async Task DelayOneMinute(CancellationToken stoppingToken)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Searches the program's base directory, then the current directory, then the watched
        /// folder, and loads the first param.json found. A missing file, unparsable JSON or blank
        /// setting is logged and rethrown, which ExecuteAsync treats as not loaded yet.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                var baseDirParam = Path.Combine(AppContext.BaseDirectory, "param.json");
                var currentDirParam = Path.Combine(Environment.CurrentDirectory, "param.json");
                var defaultConfigFilePath = Path.Combine(_folderPath, "param.json");

                var candidates = new[] { baseDirParam, currentDirParam, defaultConfigFilePath };
                // Order matters: a copy next to the executable wins over the others.
                var configFilePath = candidates.FirstOrDefault(File.Exists);

                Log("param.json qidirilayotgan joylar: " + string.Join(" | ", candidates));

                if (configFilePath == null)
                {
                    throw new FileNotFoundException("param.json topilmadi. Uni EXE yoniga yoki C:\\solvilio papkasiga joylashtiring.");
                }

                Log("Config yuklanmoqda: " + configFilePath);

                var raw = File.ReadAllText(configFilePath);
                _config = JsonConvert.DeserializeObject<PluginConfig>(raw)
                    ?? throw new Exception("param.json deserialize qilib bo'lmadi.");

                // The trailing slash is removed so that appending FiscalApiPath leaves exactly one
                // slash before api, even if the configured base ends in one or more slashes.
                _baseUrl = _config.BaseUrlzoomrad?.TrimEnd('/') ?? string.Empty;
                _apiKey = _config.ApiKey?.Trim() ?? string.Empty;
                _secretKey = _config.SecretKey?.Trim() ?? string.Empty;
                _merchantId = _config.MerchantId?.Trim() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(_baseUrl))
                {
                    throw new Exception("BaseUrlzoomrad bo'sh.");
                }

                if (string.IsNullOrWhiteSpace(_apiKey))
                {
                    throw new Exception("ApiKey bo'sh.");
                }

                if (string.IsNullOrWhiteSpace(_secretKey))
                {
                    throw new Exception("SecretKey bo'sh.");
                }

                if (string.IsNullOrWhiteSpace(_merchantId))
                {
                    throw new Exception("MerchantId bo'sh.");
                }

                Log("Config muvaffaqiyatli yuklandi.");
                Log("BaseUrl: " + _baseUrl);
                Log("MerchantId: " + _merchantId);
                Log("ApiKey: [yashirildi]");
            }
            catch (Exception ex)
            {
                Log("Config XATOLIK: " + ex);
                throw;
            }
        }

        /// <summary>
        /// Lists only top-level cpay_*.json files and processes them one by one; an exception from
        /// one file is logged and the loop moves on, so a single bad file does not block the rest.
        /// </summary>
        private void ProcessFiles()
        {
            // ExecuteAsync creates this folder before calling here, so this branch only runs if
            // the folder vanishes in between.
            if (!Directory.Exists(_folderPath))
            {
                Log("Folder topilmadi: " + _folderPath);
                return;
            }

            string[] cpayFiles;

            try
            {
                cpayFiles = Directory.GetFiles(
                    _folderPath,
                    "cpay_*.json",
                    SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                Log("CPAY fayllarni olishda XATOLIK: " + ex);
                return;
            }

            if (cpayFiles.Length == 0)
            {
                Log("Tekshiruv: " + _folderPath + " ichida cpay_*.json fayli topilmadi. Keyingi tekshiruv 1 daqiqadan keyin.");
                return;
            }

            Log("Topilgan CPAY fayllar soni: " + cpayFiles.Length);

            foreach (var filePath in cpayFiles)
            {
                try
                {
                    ProcessCpayFile(filePath);
                }
                catch (Exception ex)
                {
                    Log("CPAY processing XATOLIK: " + filePath);
                    Log(ex.ToString());
                }
            }
        }

        /// <summary>
        /// 1) cpay_*.json ichidan order_id + paymentid olinadi.
        /// 2) order_id orqali C:\solvilio\ord_fiskal_{order_id}.json qidiriladi.
        /// 3) Aynan shu order_id'ga tegishli FISCAL fayl bo'lsa url olinadi.
        /// 4) paymentid + merchantId + url orqali API'ga so'rov yuboriladi.
        /// 5) Muvaffaqiyatli bo'lsa CPAY va FISCAL fayllar o'chiriladi.
        /// 6) Muvaffaqiyatsiz bo'lsa fayllar qoladi, keyingi tekshiruvda retry qilinadi.
        /// </summary>
        private void ProcessCpayFile(string cpayFilePath)
        {
            Log("----------------------------------------------");
            Log("CPAY fayl ishlanmoqda: " + cpayFilePath);

            // Every early return from here on leaves the CPAY file untouched, so it is checked
            // again on the next scan; this one covers a file removed after Directory.GetFiles
            // listed it.
            if (!File.Exists(cpayFilePath))
            {
                Log("CPAY fayl mavjud emas.");
                return;
            }

            string cpayJson;

            try
            {
                cpayJson = File.ReadAllText(cpayFilePath);
            }
            catch (Exception ex)
            {
                Log("CPAY faylni o'qishda XATOLIK: " + ex);
                return;
            }

            Log("CPAY RAW JSON: " + cpayJson);

            CpayFileData? cpayData;

            try
            {
                cpayData = JsonConvert.DeserializeObject<CpayFileData>(cpayJson);
            }
            catch (Exception ex)
            {
                Log("CPAY JSON parse XATOLIK: " + ex);
                return;
            }

            // A JSON document that is just null yields no object, so it is rejected before any
            // field is read.
            if (cpayData == null)
            {
                Log("XATOLIK: CPAY JSON deserialize natijasi null.");
                return;
            }

            Log("CPAY order_id: " + cpayData.OrderId);
            Log("CPAY paymentid: " + cpayData.PaymentId);
            Log("CPAY status: " + cpayData.Status);

            if (string.IsNullOrWhiteSpace(cpayData.OrderId))
            {
                Log("XATOLIK: CPAY faylda order_id yo'q: " + cpayFilePath);
                return;
            }

            if (string.IsNullOrWhiteSpace(cpayData.PaymentId))
            {
                Log("XATOLIK: CPAY faylda paymentid yo'q: " + cpayFilePath);
                return;
            }

            // Files with any other status, such as pending, stay in the folder and are rechecked
            // each minute until the file's status reads PAID.
            if (!string.Equals(cpayData.Status, "PAID", StringComparison.OrdinalIgnoreCase))
            {
                Log("CPAY status PAID emas: " + cpayData.Status + ". Fayl keyingi urinish uchun qoldirildi.");
                return;
            }

            // The receipt file is matched purely by name. For order_id 123 the path is
            // C:\solvilio\ord_fiskal_123.json, whose parent C:\solvilio equals baseFolder, so the
            // check passes. An order_id containing a separator, such as a\b, gives parent
            // C:\solvilio\ord_fiskal_a, which differs and is rejected, keeping reads and deletes
            // inside the folder.
            var fiscalFileName = "ord_fiskal_" + cpayData.OrderId + ".json";
            var fiscalFilePath = Path.GetFullPath(Path.Combine(_folderPath, fiscalFileName));
            // Trailing separators are trimmed because Path.GetDirectoryName returns the parent
            // without one; the comparison ignores case, as Windows paths do.
            var baseFolder = Path.GetFullPath(_folderPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (!string.Equals(Path.GetDirectoryName(fiscalFilePath), baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                Log("XATOLIK: order_id papkadan tashqaridagi fayl nomini beradi: " + cpayData.OrderId);
                return;
            }

            Log("Fiscal fayl qidirilmoqda: " + fiscalFilePath);

            // The receipt may be written later than the payment file; if it is not there yet, the
            // pair is simply retried on the next scan.
            if (!File.Exists(fiscalFilePath))
            {
                Log("Fiscal fayl hali mavjud emas: " + fiscalFilePath);
                return;
            }

            string fiscalJson;

            try
            {
                fiscalJson = File.ReadAllText(fiscalFilePath);
            }
            catch (Exception ex)
            {
                Log("Fiscal faylni o'qishda XATOLIK: " + fiscalFilePath);
                Log(ex.ToString());
                return;
            }

            Log("FISCAL RAW JSON: " + fiscalJson);

            FiscalFileData? fiscalData;

            try
            {
                fiscalData = JsonConvert.DeserializeObject<FiscalFileData>(fiscalJson);
            }
            catch (Exception ex)
            {
                Log("Fiscal JSON parse XATOLIK: " + ex);
                return;
            }

            if (fiscalData == null)
            {
                Log("XATOLIK: Fiscal JSON deserialize natijasi null.");
                return;
            }

            if (string.IsNullOrWhiteSpace(fiscalData.Url))
            {
                Log("XATOLIK: Fiscal faylda url yo'q: " + fiscalFilePath);
                return;
            }

            Log("Fiscal URL: " + fiscalData.Url);

            // Blocks this thread until the request finishes. SendRequestAsync reports every
            // failure as false instead of throwing, so this flag is the only branch point. The
            // identifier sent in the body comes from paymentid, not order_id.
            var success = SendRequestAsync(cpayData.PaymentId, fiscalData.Url).GetAwaiter().GetResult();

            if (success)
            {
                // The CPAY file is deleted first. If only its deletion fails, it stays behind, and
                // later scans stop at the missing receipt file check.
                DeleteFileSafe(cpayFilePath);
                DeleteFileSafe(fiscalFilePath);

                Log("CPAY va FISCAL fayllar muvaffaqiyatli o'chirildi.");
                return;
            }

            Log("API muvaffaqiyatsiz. CPAY va FISCAL fayllar qoldirildi. 1 daqiqadan keyin retry qilinadi.");
        }

        /// <summary>
        /// Builds a compact JSON body, signs the timestamp, method, path and body with the secret
        /// key, and posts the body with the API key, timestamp and signature as headers. Returns
        /// true only for a 2xx status; other statuses, timeouts, network errors and any other
        /// exception are logged and return false.
        /// </summary>
        private async Task<bool> SendRequestAsync(string paymentId, string fiscalUrl)
        {
            try
            {
                var payload = new
                {
                    orderId = paymentId,
                    merchantId = _merchantId,
                    fiscalUrl = fiscalUrl
                };

                // The same string is signed and sent as the body, so the signed bytes always match
                // what goes over the wire.
                var rawBody = JsonConvert.SerializeObject(payload, Formatting.None);

                Log("==============================================");
                Log("ZOOMRAD REQUEST");
                Log("paymentId: " + paymentId);
                Log("merchantId: " + _merchantId);
                Log("fiscalUrl: " + fiscalUrl);
                Log("RAW BODY: " + rawBody);

                // Milliseconds since the Unix epoch; the same value goes into the signed string
                // and the X-Timestamp header.
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // Four parts are joined by newlines: timestamp, POST, path and body. With
                // timestamp T and body B, the signed text is T\nPOST\n/api/v1/payment/fiscal\nB.
                var signaturePayload =
                    timestamp + "\nPOST\n" +
                    FiscalApiPath + "\n" +
                    rawBody;

                Log("Timestamp: " + timestamp);

                var signature = GenerateSignature(signaturePayload, _secretKey);

                Log("Signature: " + signature);

                var requestUrl = _baseUrl.TrimEnd('/') + FiscalApiPath;

                Log("Request URL: " + requestUrl);

                using var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);

                request.Content = new StringContent(
                    rawBody,
                    Encoding.UTF8,
                    "application/json");

                // TryAddWithoutValidation adds the values as given, without the header parser
                // reformatting them.
                request.Headers.TryAddWithoutValidation("X-Api-Key", _apiKey);
                request.Headers.TryAddWithoutValidation("X-Timestamp", timestamp.ToString());
                request.Headers.TryAddWithoutValidation("X-Signature", signature);

                // No cancellation token is passed, so a stop request waits for this call, up to
                // the client's 30-second timeout.
                using var response = await _httpClient.SendAsync(request);

                var responseText = await response.Content.ReadAsStringAsync();

                Log("HTTP STATUS: " + (int)response.StatusCode + " " + response.StatusCode);
                Log("RESPONSE: " + responseText);

                if (response.IsSuccessStatusCode)
                {
                    Log("ZOOMRAD API: SUCCESS");
                    return true;
                }

                Log("ZOOMRAD API: ERROR");
                return false;
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its own timeout as TaskCanceledException, so this branch
                // covers the 30-second limit.
                Log("ZOOMRAD API TIMEOUT: " + ex.Message);
                return false;
            }
            catch (HttpRequestException ex)
            {
                Log("ZOOMRAD HTTP XATOLIK: " + ex);
                return false;
            }
            catch (Exception ex)
            {
                Log("ZOOMRAD REQUEST XATOLIK: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Computes HMAC-SHA256 over the UTF-8 bytes of the payload, keyed by the UTF-8 secret; the
        /// 32-byte hash becomes 64 lowercase hex characters.
        /// </summary>
        private static string GenerateSignature(string payload, string secretKey)
        {
            var keyBytes = Encoding.UTF8.GetBytes(secretKey);
            var payloadBytes = Encoding.UTF8.GetBytes(payload);

            using var hmac = new HMACSHA256(keyBytes);
            var hash = hmac.ComputeHash(payloadBytes);

            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Deletes the file if it is present and logs any failure without throwing, so one failed
        /// delete does not stop the other or the caller.
        /// </summary>
        private void DeleteFileSafe(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    Log("Fayl o'chirildi: " + filePath);
                }
            }
            catch (Exception ex)
            {
                Log("Faylni o'chirishda XATOLIK: " + filePath);
                Log(ex.ToString());
            }
        }

        /// <summary>
        /// Writes a timestamped line to the console and to a per-day file named fiscal_worker_
        /// followed by the local date. If that write fails, the line plus the error text goes to
        /// ProgramData\EvmeRia\logs instead; if that also fails, the line is dropped. Log never
        /// throws, so callers can use it inside catch blocks.
        /// </summary>
        private void Log(string message)
        {
            var logLine = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] [INFO] " + message;

            try
            {
                Console.WriteLine(logLine);
            }
            catch
            {
                // Windows Service'da console yozuvi muammo bermasligi uchun.
            }

            try
            {
                // Created on each call because Log runs before ExecuteAsync creates the folders.
                Directory.CreateDirectory(_logFolderPath);

                var logFilePath = Path.Combine(
                    _logFolderPath,
                    "fiscal_worker_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");

                File.AppendAllText(logFilePath, logLine + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Fallback: C:\solvilio ishlamasa ProgramData ichiga logni yozadi.
                try
                {
                    var fallbackDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "EvmeRia",
                        "logs");

                    Directory.CreateDirectory(fallbackDir);

                    var fallbackLogFile = Path.Combine(
                        fallbackDir,
                        "fiscal_worker_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");

                    File.AppendAllText(
                        fallbackLogFile,
                        logLine + " [LOG FILE ERROR: " + ex.Message + "]" + Environment.NewLine,
                        Encoding.UTF8);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Disposes the HttpClient this worker created, then runs the base class cleanup.
        /// </summary>
        public override void Dispose()
        {
            _httpClient.Dispose();
            base.Dispose();
        }
    }
}
