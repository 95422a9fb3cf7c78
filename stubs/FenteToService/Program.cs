// Stand-in for the FenteTo service: the API contract of DESIGN.md, kept in memory, on 127.0.0.1.
// Arguments: --port N [--servers FILE, by default servers.txt beside it] [--admin NAME:PASSWORD]
// [--update-version X.Y.Z --update-mandatory true --update-changelog TEXT --update-file PATH].
// Emailed codes, the messenger bot's codes, reports and payments are printed to the console.
// Stand-in-only calls: POST /stub/telegram/confirm {token,username} (the test or the person
// trying the app plays the bot); POST /stub/payments/{id}/paid and POST /stub/promo {code,amount}
// are for the tests alone (they play the payment provider; billing otherwise stays unpaid).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var config = builder.Configuration;
var port = int.Parse(config["port"] ?? "8787");
var self = $"http://127.0.0.1:{port}";
var app = builder.Build();
app.Urls.Add(self);

// Each line of the servers file is "<list> <link>"; vless and panel are served as subscription
// lists, olcrtc, naive, tt and awg go into the profile's direct links.
var servers = File.ReadAllLines(config["servers"] ?? Path.Combine(AppContext.BaseDirectory, "servers.txt"))
    .Where(l => l.Length > 0 && !l.StartsWith('#')).Select(l => l.Split(' ', 2)).Where(p => p.Length == 2)
    .ToLookup(p => p[0], p => p[1].Trim());
const string DohUrl = "https://dns-filter.example/dns-filter/query";

var gate = new object();
var users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
var tokens = new Dictionary<string, User>();
var emailCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var botSessions = new Dictionary<string, BotSession>();
var tickets = new List<Ticket>();
var payments = new List<Payment>();
var promos = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
string Code() => RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
IResult Fail(int status, string detail) => Results.Json(new { detail }, statusCode: status);
string Issue(User u) { var t = Hex(32); tokens[t] = u; return t; }
object TokenAnswer(User u) => new { access_token = Issue(u), token_type = "bearer" };
User Signed(HttpContext c)
{
    var h = c.Request.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ") && tokens.TryGetValue(h[7..], out var u) ? u : null;
}
// The daily cost is 100 per 30 days for up to 2 devices, plus 20 for each further device.
double DailyCost(int limit) => Math.Round((100.0 + Math.Max(0, limit - 2) * 20.0) / 30.0, 2);
User NewUser(string name, string email, string password, bool admin) => users[name] = new User
{
    Username = name, Email = email, Password = password, IsAdmin = admin, WebUid = Hex(8),
    ReferralCode = Hex(4).ToUpperInvariant(),
};
if (config["admin"] is { } admin && admin.Split(':', 2) is [var adminName, var adminPassword])
    NewUser(adminName, adminName + "@localhost", adminPassword, true);

// Signed-in calls: the handler runs under the lock with the caller's account, or 401.
void Auth(string method, string path, Func<User, HttpContext, JsonElement, IResult> handler) =>
    app.MapMethods(path, [method], async (HttpContext c) =>
    {
        var body = c.Request.ContentLength > 0 ? await JsonSerializer.DeserializeAsync<JsonElement>(c.Request.Body) : default;
        lock (gate) { var u = Signed(c); return u == null ? Fail(401, "Not authenticated") : handler(u, c, body); }
    });
string Str(JsonElement b, string name) => b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
bool Num(JsonElement b, string name, out double value)
{
    value = 0;
    return b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.TryGetDouble(out value);
}

app.MapPost("/api/auth/send-code", (JsonElement b) =>
{
    var email = Str(b, "email");
    if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return Fail(400, "Некорректный email");
    var code = Code();
    lock (gate) emailCodes[email] = code;
    Console.WriteLine($"[mail] code for {email}: {code}");
    return Results.Json(new { status = "sent" });
});
app.MapPost("/api/auth/register", (JsonElement b) =>
{
    string email = Str(b, "email"), name = Str(b, "username"), password = Str(b, "password"), hwid = Str(b, "hwid");
    lock (gate)
    {
        if (email == null || !emailCodes.TryGetValue(email, out var code) || code != Str(b, "code")) return Fail(400, "Неверный код подтверждения");
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(password)) return Fail(400, "Укажите имя пользователя и пароль");
        if (users.ContainsKey(name)) return Fail(409, "Имя пользователя занято");
        emailCodes.Remove(email);
        var referrer = users.Values.FirstOrDefault(u => u.ReferralCode == Str(b, "referral_code"));
        if (referrer != null) referrer.ReferralCount++;
        var user = NewUser(name, email, password, false);
        if (!string.IsNullOrEmpty(hwid)) user.Hwids.Add(hwid);
        Console.WriteLine($"[auth] registered {name}");
        return Results.Json(TokenAnswer(user));
    }
});
app.MapPost("/api/auth/login", (JsonElement b) =>
{
    lock (gate)
        return users.TryGetValue(Str(b, "username") ?? "", out var u) && u.Password == Str(b, "password")
            ? Results.Json(TokenAnswer(u)) : Fail(401, "Неверное имя пользователя или пароль");
});
app.MapPost("/api/auth/telegram/session", () =>
{
    var s = new BotSession { Token = Hex(16), Created = DateTime.UtcNow };
    lock (gate) botSessions[s.Token] = s;
    Console.WriteLine($"[bot] session {s.Token} waits for /stub/telegram/confirm");
    return Results.Json(new { token = s.Token, bot_username = "fenteto_standin_bot" });
});
app.MapGet("/api/auth/telegram/session/{token}", (string token) =>
{
    lock (gate)
    {
        if (!botSessions.TryGetValue(token, out var s)) return Fail(404, "Сессия не найдена");
        var status = s.AccessToken != null ? "authorized" : DateTime.UtcNow - s.Created > TimeSpan.FromMinutes(10) ? "expired" : "pending";
        return Results.Json(new { status, access_token = s.AccessToken ?? "", token_type = s.AccessToken == null ? "" : "bearer" });
    }
});
app.MapPost("/api/auth/telegram/otp", (JsonElement b) =>
{
    lock (gate)
        return botSessions.TryGetValue(Str(b, "token") ?? "", out var s) && s.User != null && s.Code == Str(b, "code")
            ? Results.Json(TokenAnswer(s.User)) : Fail(401, "Неверный код");
});
// Plays the messenger bot: the user opened the bot with this session and is known as username.
app.MapPost("/stub/telegram/confirm", (JsonElement b) =>
{
    lock (gate)
    {
        if (!botSessions.TryGetValue(Str(b, "token") ?? "", out var s) || !users.TryGetValue(Str(b, "username") ?? "", out var u)) return Fail(404, "Нет такой сессии или пользователя");
        s.User = u; s.Code = Code(); s.AccessToken = Issue(u);
        Console.WriteLine($"[bot] code for {u.Username}: {s.Code}");
        return Results.Json(new { status = "authorized" });
    }
});

Auth("GET", "/api/user/me", (u, c, b) => Results.Json(new
{
    username = u.Username, email = u.Email, web_uid = u.WebUid,
    status = u.Balance >= DailyCost(u.DeviceLimit) ? "active" : "disabled",
    balance = u.Balance, daily_cost = DailyCost(u.DeviceLimit), device_limit = u.DeviceLimit,
    active_devices_count = u.Hwids.Count, referral_code = u.ReferralCode, referral_count = u.ReferralCount,
    is_admin = u.IsAdmin, vless_sub_url = $"{self}/sub/{u.WebUid}/vless", panel_sub_url = $"{self}/sub/{u.WebUid}/panel",
    links = new { olcrtc = servers["olcrtc"], naive = servers["naive"], tt = servers["tt"], awg = servers["awg"] },
    dns_filter = new { enabled = u.DnsFilter, available = true, doh_url = DohUrl },
}));
// The lease counts distinct hwids against the tariff's device limit.
Auth("POST", "/api/user/device/lease", (u, c, b) =>
{
    var hwid = Str(b, "hwid");
    if (string.IsNullOrEmpty(hwid)) return Fail(400, "hwid обязателен");
    var exceeded = !u.Hwids.Contains(hwid) && u.Hwids.Count >= u.DeviceLimit;
    if (!exceeded) u.Hwids.Add(hwid);
    return Results.Json(new { device_limit_exceeded = exceeded, active_devices_count = u.Hwids.Count, device_limit = u.DeviceLimit });
});
Auth("POST", "/api/user/devices/reset", (u, c, b) =>
{
    u.Hwids.Clear();
    return Results.Json(new { message = "Все устройства отвязаны." });
});
Auth("POST", "/api/user/dns-filter", (u, c, b) =>
{
    u.DnsFilter = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True;
    return Results.Json(new { enabled = u.DnsFilter, available = true, doh_url = DohUrl });
});
app.MapGet("/sub/{uid}/{list}", (string uid, string list) =>
{
    lock (gate) if (!users.Values.Any(u => u.WebUid == uid)) return Fail(404, "Подписка не найдена");
    var text = string.Join("\n", servers[list]);
    // The vless list is served base64-encoded, the panel list as plain lines.
    return Results.Text(list == "vless" ? Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) : text);
});

object TicketRow(Ticket t) => new { id = t.Id, status = t.Status, created_at = t.CreatedAt, last_message = t.Messages[^1].Text, subject = t.Subject, reason = t.Reason, device = t.Device };
Ticket Find(User u, string id) => tickets.FirstOrDefault(t => t.Id.ToString() == id && (t.Owner == u || u.IsAdmin));
Auth("GET", "/api/tickets", (u, c, b) => Results.Json(tickets.Where(t => t.Owner == u || u.IsAdmin).Select(TicketRow)));
Auth("POST", "/api/tickets", (u, c, b) =>
{
    if (string.IsNullOrWhiteSpace(Str(b, "text")) || string.IsNullOrWhiteSpace(Str(b, "subject"))) return Fail(400, "Укажите тему и текст обращения");
    var t = new Ticket { Id = tickets.Count + 1, Owner = u, Status = "OPEN", CreatedAt = DateTime.Now.ToString("s"), Subject = Str(b, "subject"), Reason = Str(b, "reason") ?? "", Device = Str(b, "device") ?? "" };
    t.Messages.Add(new Message(Str(b, "text"), false, t.CreatedAt));
    tickets.Add(t);
    return Results.Json(new { ticket_id = t.Id, status = "ok" });
});
Auth("GET", "/api/tickets/{id}", (u, c, b) => Find(u, (string)c.Request.RouteValues["id"]) is { } t
    ? Results.Json(new { id = t.Id, status = t.Status, messages = t.Messages.Select(m => new { text = m.Text, is_admin = m.IsAdmin, created_at = m.CreatedAt }) })
    : Fail(404, "Обращение не найдено"));
// A reply by an admin to another user's ticket is the support side's answer.
Auth("POST", "/api/tickets/{id}/reply", (u, c, b) =>
{
    if (Find(u, (string)c.Request.RouteValues["id"]) is not { } t) return Fail(404, "Обращение не найдено");
    if (string.IsNullOrWhiteSpace(Str(b, "text"))) return Fail(400, "Пустое сообщение");
    var support = u.IsAdmin && t.Owner != u;
    t.Messages.Add(new Message(Str(b, "text"), support, DateTime.Now.ToString("s")));
    t.Status = support ? "ANSWERED" : "OPEN";
    return Results.Json(new { status = "ok" });
});

Auth("POST", "/api/billing/tariff", (u, c, b) =>
{
    if (!Num(b, "device_limit", out var l) || l != (int)l || l is < 1 or > 10) return Fail(400, "Лимит устройств от 1 до 10");
    u.DeviceLimit = (int)l;
    return Results.Json(new { daily_cost = DailyCost(u.DeviceLimit), device_limit = u.DeviceLimit });
});
// Payments stay unpaid; only POST /stub/payments/{id}/paid marks one paid.
Auth("POST", "/api/billing/payments", (u, c, b) =>
{
    if (!Num(b, "amount", out var amount) || amount < 100) return Fail(400, "Минимальная сумма 100 ₽");
    var p = new Payment { Id = payments.Count + 1, Owner = u, Amount = amount };
    payments.Add(p);
    Console.WriteLine($"[billing] payment {p.Id} for {u.Username}: {amount:F2}, unpaid");
    return Results.Json(new { payment_id = p.Id, status = "unpaid", pay_url = $"{self}/pay/{p.Id}" });
});
app.MapGet("/pay/{id:int}", (int id) =>
{
    lock (gate)
        return payments.FirstOrDefault(p => p.Id == id) is { } p
            ? Results.Content($"<html><meta charset=\"utf-8\"><body>Стенд сервиса: платёж {p.Id} на {p.Amount:F2} ₽ {(p.Paid ? "оплачен" : "не оплачен")}.</body></html>", "text/html")
            : Results.NotFound();
});
app.MapPost("/stub/payments/{id:int}/paid", (int id) =>
{
    lock (gate)
    {
        if (payments.FirstOrDefault(p => p.Id == id) is not { } p) return Fail(404, "Платёж не найден");
        if (!p.Paid) { p.Paid = true; p.Owner.Balance += p.Amount; }
        Console.WriteLine($"[billing] payment {p.Id} paid, balance of {p.Owner.Username}: {p.Owner.Balance:F2}");
        return Results.Json(new { status = "paid", new_balance = p.Owner.Balance });
    }
});
app.MapPost("/stub/promo", (JsonElement b) =>
{
    var code = Str(b, "code");
    if (string.IsNullOrEmpty(code) || !Num(b, "amount", out var amount)) return Fail(400, "Нужны code и amount");
    lock (gate) promos[code] = amount;
    return Results.Json(new { status = "created" });
});
Auth("POST", "/api/billing/promo", (u, c, b) =>
{
    var code = Str(b, "code") ?? "";
    if (!promos.TryGetValue(code, out var amount)) return Fail(404, "Промокод не найден");
    if (!u.UsedPromos.Add(code)) return Fail(400, "Промокод уже активирован");
    u.Balance += amount;
    return Results.Json(new { status = "ok", message = $"Промокод активирован: +{amount:F2} ₽", amount, new_balance = u.Balance });
});

// Diagnostics are on for every account; account_key is a hash of the user name.
Auth("GET", "/api/diagnostics/config", (u, c, b) => Results.Json(new
{
    enabled = true, schema = 1, policy_version = "standin-1", purge = false, routing_schema = 1,
    account_key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("user:" + u.Username))).ToLowerInvariant(),
}));
foreach (var (kind, items) in new[] { ("reports", "events"), ("routes", "connections") })
    Auth("POST", "/api/diagnostics/" + kind, (u, c, b) =>
    {
        if (Str(b, "report_id") is not { Length: > 0 } id || !b.TryGetProperty(items, out var list) || list.ValueKind != JsonValueKind.Array) return Fail(400, "Некорректный отчёт");
        Console.WriteLine($"[diagnostics] {u.Username} {kind} {id}: {list.GetArrayLength()} {items}");
        return Results.Json(new { accepted = true, report_id = id });
    });

// Updates: the version, flag and changelog given at start; the installer file is served here.
var updateFile = config["update-file"];
app.MapGet("/api/updates/latest", (HttpContext c) => Results.Json(new
{
    latest_version = config["update-version"] ?? c.Request.Query["version"].ToString(),
    mandatory = config["update-mandatory"] == "true",
    changelog = config["update-changelog"] ?? "",
    download_url = updateFile == null ? "" : $"{self}/updates/{Uri.EscapeDataString(Path.GetFileName(updateFile))}",
}));
app.MapGet("/updates/{name}", (string name) => updateFile != null && name == Path.GetFileName(updateFile)
    ? Results.File(Path.GetFullPath(updateFile), "application/octet-stream", name) : Results.NotFound());

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"FenteTo stand-in service on {self}"));
app.Run();

class User
{
    public string Username, Email, Password, WebUid, ReferralCode;
    public bool IsAdmin, DnsFilter;
    public double Balance;
    public int DeviceLimit = 2, ReferralCount;
    public HashSet<string> Hwids = new(), UsedPromos = new();
}
class BotSession { public string Token, Code, AccessToken; public DateTime Created; public User User; }
class Ticket
{
    public int Id; public User Owner; public string Status, CreatedAt, Subject, Reason, Device;
    public List<Message> Messages = new();
}
record Message(string Text, bool IsAdmin, string CreatedAt);
class Payment { public int Id; public User Owner; public double Amount; public bool Paid; }
