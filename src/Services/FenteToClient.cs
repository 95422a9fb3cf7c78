/*
 * Wraps every call to the FenteTo service over one shared HttpClient and keeps the signed-in
 * session. Each public call goes through CallAsync or SignInAsync into SendAsync, which attaches
 * the bearer token, logs the request into the static ApiLogs list and reports it to Diagnostics;
 * CallAsync turns non-2xx answers into exceptions and deserializes the body. After construction
 * SetToken is the one method that changes the token: it drops the cached profile and DNS policy,
 * rewrites the encrypted session file and tells Diagnostics. The constructor reads that file back,
 * so a saved session survives restarts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PeldaRel.Services
{
    /// <summary>
    /// Client of the FenteTo service: sign-in, profile and lease, support tickets, billing and the
    /// diagnostics uploads. The access token is kept encrypted in the app data folder.
    /// </summary>
    public class FenteToClient
    {
        /// <summary>
        /// Shared by every client instance; a request longer than 30 seconds is cancelled and
        /// surfaces as an exception from SendAsync.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Case-insensitive, so PascalCase models such as Ticket.Status bind to lower-case JSON
        /// names.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// The last 500 requests of every client, newest last; readers lock the list itself.
        /// </summary>
        public static List<ApiLogEntry> ApiLogs { get; } = new();
        /// <summary>
        /// Raised after each request, success or failure, with a null sender, on the thread that
        /// finished the request.
        /// </summary>
        public static event EventHandler ApiLogsUpdated;

        private readonly string _baseUrl;
        private readonly string _tokenPath;
        /// <summary>
        /// Null until a profile or a filter change answers in this run; SetToken clears it.
        /// </summary>
        private DnsFilterPolicy _dnsFilter;
        // Session of the current messenger-bot sign-in, sent with the bot's code.
        private string _telegramSessionToken;

        /// <summary>
        /// Empty, never null, when signed out, so IsAuthenticated only checks for emptiness.
        /// </summary>
        public string AccessToken { get; private set; } = "";
        public bool IsAuthenticated => !string.IsNullOrEmpty(AccessToken);
        /// <summary>
        /// Set by GetProfileAsync and cleared by SetToken, so a new session never shows the
        /// previous account's profile.
        /// </summary>
        public UserProfile CachedProfile { get; private set; }
        /// <summary>
        /// The last policy the server gave in this run, else the one cached for this token.
        /// </summary>
        public DnsFilterPolicy DnsFilter => _dnsFilter ?? DnsFilterCache.Read(AccessToken);
        public ClientDiagnostics Diagnostics { get; }
        public RouteDiagnosticService RouteDiagnostics { get; }

        public FenteToClient()
        {
            // A non-empty FENTETO_API_URL overrides the built-in address; a trailing slash is
            // trimmed because every path starts with one, so host/ plus /api/tickets gives
            // host/api/tickets.
            _baseUrl = (Environment.GetEnvironmentVariable("FENTETO_API_URL") is { Length: > 0 } url ? url : "https://vpn-service.example").TrimEnd('/');
            var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteTo");
            _tokenPath = Path.Combine(appDir, "session.dat");
            // An unreadable token file (another user, damaged) leaves the client signed out.
            try { if (File.Exists(_tokenPath)) AccessToken = SecretStorage.Read(_tokenPath).Trim(); }
            catch { AccessToken = ""; }
            // Both services get this client and are built after the token is read; SetToken relies
            // on Diagnostics already existing.
            Diagnostics = new ClientDiagnostics(this);
            RouteDiagnostics = new RouteDiagnosticService(this);
        }

        private void SetToken(string token)
        {
            // A null token is stored as empty, which the constructor later reads back as signed
            // out.
            AccessToken = token ?? "";
            CachedProfile = null;
            _dnsFilter = null;
            // The app data folder may not exist before the first sign-in.
            Directory.CreateDirectory(Path.GetDirectoryName(_tokenPath)!);
            SecretStorage.Write(_tokenPath, AccessToken);
            Diagnostics.SessionChanged();
        }

        /// <summary>
        /// Sends one request and logs it; calls outside /api/diagnostics/ are also recorded in
        /// Diagnostics as API_HTTP or, when no answer came, as the network failure.
        /// </summary>
        private async Task<(int StatusCode, string Body)> SendAsync(HttpMethod method, string path, object body, string token)
        {
            // A string body is taken as ready JSON and sent unchanged, any other object is
            // serialized, and null means no content.
            var json = body == null ? null : body as string ?? JsonSerializer.Serialize(body);
            // Bodies and errors pass through LogRedactor before they enter the log that readers
            // see.
            var entry = new ApiLogEntry { Timestamp = DateTime.Now, Method = method.Method, Url = path, RequestBody = LogRedactor.Redact(json ?? "") };
            // Ordinal prefix test; diagnostics uploads still go into ApiLogs but are not recorded
            // in Diagnostics.
            var record = !path.StartsWith("/api/diagnostics/", StringComparison.Ordinal);
            // The duration covers sending and reading the body, and is taken on both the success
            // and the failure path.
            var watch = Stopwatch.StartNew();
            try
            {
                using var request = new HttpRequestMessage(method, _baseUrl + path);
                // SignInAsync passes null, so sign-in requests carry no Authorization header.
                if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // Any status code returns normally here; only transport failures and timeouts
                // throw.
                using var response = await _http.SendAsync(request);
                var text = await response.Content.ReadAsStringAsync();
                entry.StatusCode = (int)response.StatusCode;
                entry.ResponseBody = LogRedactor.Redact(text);
                if (record) Diagnostics.Record(DiagnosticCode.API_HTTP, operation: DiagnosticApiOperation.Classify(path),
                    status: entry.StatusCode, duration: watch.ElapsedMilliseconds);
                // The raw text is returned, not the redacted copy kept in the log.
                return (entry.StatusCode, text);
            }
            catch (Exception ex)
            {
                entry.Error = LogRedactor.Redact(ex.Message);
                if (record) Diagnostics.Record(DiagnosticFailure.Api(ex), operation: DiagnosticApiOperation.Classify(path),
                    duration: watch.ElapsedMilliseconds);
                // Rethrown with its stack after recording; the finally still adds the log entry.
                throw;
            }
            finally
            {
                lock (ApiLogs)
                {
                    ApiLogs.Add(entry);
                    // Keeps at most 500 entries: the 501st add drops the oldest at index 0.
                    if (ApiLogs.Count > 500) ApiLogs.RemoveAt(0);
                }
                ApiLogsUpdated?.Invoke(null, EventArgs.Empty);
            }
        }

        private async Task<T> CallAsync<T>(HttpMethod method, string path, object body = null)
        {
            // Uses the token current at call time, so a call made right after SetToken already
            // carries the new one.
            var (code, text) = await SendAsync(method, path, body, AccessToken);
            // Any status outside 200 to 299 throws with the code and body, so a 404 becomes an
            // exception whose message starts with API Error 404.
            if (code is < 200 or > 299) throw new Exception($"API Error {code}: {text}");
            return JsonSerializer.Deserialize<T>(text, _json);
        }

        /// <summary>
        /// Only access_token is read by the code here.
        /// </summary>
        private sealed class TokenResponse
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
        }

        private sealed class LeaseResponse
        {
            public bool device_limit_exceeded { get; set; }
        }

        /// <summary>
        /// Sends credentials and adopts the token; false when the service refuses them (401).
        /// </summary>
        private async Task<bool> SignInAsync(string path, object body)
        {
            var (code, text) = await SendAsync(HttpMethod.Post, path, body, null);
            // 401 means refused credentials and is a normal false, not an error.
            if (code == 401) return false;
            if (code is < 200 or > 299) throw new Exception($"API Error {code}: {text}");
            var answer = JsonSerializer.Deserialize<TokenResponse>(text, _json);
            // A 2xx answer without a token also counts as failure and leaves the current session
            // untouched.
            if (string.IsNullOrEmpty(answer?.access_token)) return false;
            SetToken(answer.access_token);
            return true;
        }

        public Task<bool> LoginAsync(string username, string password) =>
            SignInAsync("/api/auth/login", new { username, password });

        public async Task<bool> SendVerificationCodeAsync(string email)
        {
            // JsonElement accepts whatever body comes back; success is the absence of an
            // exception, so the method returns true or throws.
            await CallAsync<JsonElement>(HttpMethod.Post, "/api/auth/send-code", new { email });
            return true;
        }

        public Task<bool> RegisterAsync(string email, string username, string password, string code, string hwid, string referralCode) =>
            SignInAsync("/api/auth/register", new { email, username, password, code, hwid, referral_code = referralCode });

        public async Task<TelegramSessionResponse> CreateTelegramLoginSessionAsync()
        {
            var session = await CallAsync<TelegramSessionResponse>(HttpMethod.Post, "/api/auth/telegram/session");
            // Stored for LoginWithTelegramOtpAsync, which therefore has to follow this call.
            _telegramSessionToken = session.Token;
            return session;
        }

        /// <summary>
        /// Polls a bot session; once it is authorized, its access token becomes this client's.
        /// </summary>
        public async Task<TelegramSessionStatusResponse> GetTelegramSessionStatusAsync(string token)
        {
            // The token is escaped because it becomes a path segment.
            var status = await CallAsync<TelegramSessionStatusResponse>(HttpMethod.Get, "/api/auth/telegram/session/" + Uri.EscapeDataString(token));
            // Only a new token is adopted, so repeated polls after authorization do not rewrite
            // the file or clear the profile again.
            if (status.Status == "authorized" && !string.IsNullOrEmpty(status.AccessToken) && status.AccessToken != AccessToken)
                SetToken(status.AccessToken);
            return status;
        }

        /// <summary>
        /// Sends the session token saved by CreateTelegramLoginSessionAsync; before any session
        /// exists it is null.
        /// </summary>
        public Task<bool> LoginWithTelegramOtpAsync(string code) =>
            SignInAsync("/api/auth/telegram/otp", new { token = _telegramSessionToken, code });

        public async Task<UserProfile> GetProfileAsync()
        {
            var profile = await CallAsync<UserProfile>(HttpMethod.Get, "/api/user/me");
            CachedProfile = profile;
            // A profile without a policy keeps the one already held instead of clearing it.
            if (profile.DnsFilter != null)
            {
                _dnsFilter = profile.DnsFilter;
                // Cached under the current token, so DnsFilter can return it on a later run before
                // the profile loads.
                DnsFilterCache.Write(AccessToken, profile.DnsFilter);
            }
            return profile;
        }

        /// <summary>
        /// Leases this device (App.Hwid) and sets App.IsDeviceLimitExceeded from the answer, which
        /// is also returned.
        /// </summary>
        public async Task<bool> VerifyAndRefreshLeaseAsync()
        {
            var lease = await CallAsync<LeaseResponse>(HttpMethod.Post, "/api/user/device/lease", new { hwid = App.Hwid });
            // Set only when the current application is App; the answer is returned either way.
            if (Microsoft.UI.Xaml.Application.Current is App app) app.IsDeviceLimitExceeded = lease.device_limit_exceeded;
            return lease.device_limit_exceeded;
        }

        public Task<ResetDevicesResponse> ResetDevicesAsync() =>
            CallAsync<ResetDevicesResponse>(HttpMethod.Post, "/api/user/devices/reset");

        public async Task<DnsFilterPolicy> SetDnsFilterAsync(bool enabled)
        {
            // The policy the server returns, not the requested flag, becomes the held one and the
            // cached copy.
            var policy = await CallAsync<DnsFilterPolicy>(HttpMethod.Post, "/api/user/dns-filter", new { enabled });
            _dnsFilter = policy;
            DnsFilterCache.Write(AccessToken, policy);
            return policy;
        }

        public Task<List<Ticket>> GetTicketsAsync() => CallAsync<List<Ticket>>(HttpMethod.Get, "/api/tickets");

        public Task<TicketCreateResponse> CreateTicketAsync(string text, string subject, string reason, string device) =>
            CallAsync<TicketCreateResponse>(HttpMethod.Post, "/api/tickets", new { text, subject, reason, device });

        public Task<TicketDetail> GetTicketDetailAsync(int ticketId) =>
            CallAsync<TicketDetail>(HttpMethod.Get, $"/api/tickets/{ticketId}");

        public async Task<bool> ReplyToTicketAsync(int ticketId, string text)
        {
            await CallAsync<JsonElement>(HttpMethod.Post, $"/api/tickets/{ticketId}/reply", new { text });
            return true;
        }

        public Task<TariffResponse> UpdateTariffAsync(int deviceLimit) =>
            CallAsync<TariffResponse>(HttpMethod.Post, "/api/billing/tariff", new { device_limit = deviceLimit });

        public Task<PaymentResponse> CreatePaymentAsync(double amount, int method) =>
            CallAsync<PaymentResponse>(HttpMethod.Post, "/api/billing/payments", new { amount, method });

        public Task<PromoResponse> ActivatePromoCodeAsync(string code) =>
            CallAsync<PromoResponse>(HttpMethod.Post, "/api/billing/promo", new { code });

        /// <summary>
        /// Diagnostics upload with the token the caller captured: GET without a body, else POST of
        /// the JSON text; the status and body are returned as they came.
        /// </summary>
        public Task<(int StatusCode, string Body)> DiagnosticRequestAsync(string token, string path, string body) =>
            SendAsync(body == null ? HttpMethod.Get : HttpMethod.Post, path, body, token);
    }
}
