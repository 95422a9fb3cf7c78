using System.Text.Json;
using PeldaRel.Services;
using Xunit;

namespace PeldaRel.Tests;

/// <summary>
/// FenteToClient against the stand-in FenteTo service. Each test (and each further "device" in a
/// test) gets its own app data folder through XDG_DATA_HOME / XDG_CONFIG_HOME, so these tests share
/// the "AppData" collection with the other tests that set the environment.
/// </summary>
[Collection("AppData")]
public class FenteToClientTests : IClassFixture<StandInService>, IDisposable
{
    private readonly StandInService _service;
    private readonly List<string> _homes = new();

    public FenteToClientTests(StandInService service)
    {
        _service = service;
        // Set before any client is created in the test.
        Environment.SetEnvironmentVariable("FENTETO_API_URL", service.BaseUrl);
        FreshAppData();
    }

    public void Dispose()
    {
        // Cleanup errors are swallowed so a leftover folder cannot fail a test.
        foreach (var home in _homes) try { Directory.Delete(home, true); } catch { }
    }

    private void FreshAppData()
    {
        var home = Directory.CreateTempSubdirectory("peldarel-api-").FullName;
        _homes.Add(home);
        // GetFolderPath answers "" for a folder that does not exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
    }

    private async Task<(FenteToClient Client, string Name)> RegisterAsync(string hwid = null)
    {
        var client = new FenteToClient();
        // The service fixture is shared by the whole class and taken usernames get 409, so every
        // registration uses a fresh name.
        var name = "u" + Guid.NewGuid().ToString("N")[..10];
        Assert.True(await client.SendVerificationCodeAsync(name + "@mail.localhost"));
        var code = _service.WaitForLine($"[mail] code for {name}@mail.localhost:");
        Assert.True(await client.RegisterAsync(name + "@mail.localhost", name, "pw-" + name, code, hwid ?? App.Hwid, null));
        return (client, name);
    }

    [Fact]
    public async Task PasswordSignInRegistrationAndStoredToken()
    {
        var client = new FenteToClient();
        Assert.False(client.IsAuthenticated);
        await client.SendVerificationCodeAsync("new@mail.localhost");
        var code = _service.WaitForLine("[mail] code for new@mail.localhost:");
        // Picks whichever of two six-digit codes differs from the real one, so the wrong code can
        // never match by chance.
        var wrong = await Assert.ThrowsAsync<Exception>(() =>
            client.RegisterAsync("new@mail.localhost", "newuser", "secret-1", code == "111111" ? "222222" : "111111", App.Hwid, null));
        Assert.StartsWith("API Error 400", wrong.Message);
        Assert.False(client.IsAuthenticated);
        Assert.True(await client.RegisterAsync("new@mail.localhost", "newuser", "secret-1", code, App.Hwid, null));
        Assert.True(client.IsAuthenticated);

        Assert.False(await client.LoginAsync("newuser", "secret-2"));
        Assert.True(await client.LoginAsync("newuser", "secret-1"));
        lock (FenteToClient.ApiLogs)
        {
            Assert.Contains(FenteToClient.ApiLogs, e => e.Url == "/api/auth/login" && e.StatusCode == 401);
            // ApiLogs is shared, so it is read under its lock. Neither the password nor the issued
            // token may appear in it.
            Assert.DoesNotContain(FenteToClient.ApiLogs, e => e.RequestBody.Contains("secret-1") || e.ResponseBody.Contains(client.AccessToken));
        }

        // A restart: the stored token signs the new client in.
        var restarted = new FenteToClient();
        // A client created without signing in must pick up the token stored in the same app data
        // folders.
        Assert.Equal(client.AccessToken, restarted.AccessToken);
        Assert.Equal("newuser", (await restarted.GetProfileAsync()).Username);
    }

    [Fact]
    public async Task BotSignInByConfirmedSessionOrCode()
    {
        var (_, name) = await RegisterAsync();

        // Fresh folders mean this client starts without the token stored at registration.
        FreshAppData();
        var polling = new FenteToClient();
        var session = await polling.CreateTelegramLoginSessionAsync();
        Assert.Equal("pending", (await polling.GetTelegramSessionStatusAsync(session.Token)).Status);
        await _service.StubPostAsync("/stub/telegram/confirm", JsonSerializer.Serialize(new { token = session.Token, username = name }));
        _service.WaitForLine($"[bot] code for {name}:");
        var status = await polling.GetTelegramSessionStatusAsync(session.Token);
        Assert.Equal("authorized", status.Status);
        // Polling an authorized session must leave the client holding the returned token.
        Assert.Equal(status.AccessToken, polling.AccessToken);

        FreshAppData();
        var byCode = new FenteToClient();
        session = await byCode.CreateTelegramLoginSessionAsync();
        await _service.StubPostAsync("/stub/telegram/confirm", JsonSerializer.Serialize(new { token = session.Token, username = name }));
        var code = _service.WaitForLine($"[bot] code for {name}:");
        // A rejected code must not leave the client signed in.
        Assert.False(await byCode.LoginWithTelegramOtpAsync(code == "111111" ? "222222" : "111111"));
        Assert.False(byCode.IsAuthenticated);
        Assert.True(await byCode.LoginWithTelegramOtpAsync(code));
        Assert.Equal(name, (await byCode.GetProfileAsync()).Username);
    }

    [Fact]
    public async Task ProfileLeaseDeviceResetAndDnsFilter()
    {
        // Registered from another PC, then the tariff is cut to one device: this PC is over it.
        var (client, _) = await RegisterAsync("other-pc");
        // With a limit of 1 there are no extra devices: 100 / 30 = 3.333, rounded to 3.33.
        Assert.Equal(3.33, (await client.UpdateTariffAsync(1)).DailyCost, 2);
        var profile = await client.GetProfileAsync();
        Assert.Same(profile, client.CachedProfile);
        // "other-pc" already fills the single slot. A balance of 0 is below 3.33, so the account
        // is disabled.
        Assert.Equal((1, 1, "disabled"), (profile.DeviceLimit, profile.ActiveDevicesCount, profile.Status));
        Assert.NotEmpty(profile.Links.AwgLinks);
        Assert.StartsWith(_service.BaseUrl, profile.VlessSubUrl);
        Assert.False(profile.DnsFilter.Enabled);

        // While over the limit the lease check answers true. After the reset this PC's hwid takes
        // the free slot and it answers false.
        Assert.True(await client.VerifyAndRefreshLeaseAsync());
        Assert.False(string.IsNullOrEmpty((await client.ResetDevicesAsync()).Message));
        Assert.False(await client.VerifyAndRefreshLeaseAsync());
        Assert.Equal(1, (await client.GetProfileAsync()).ActiveDevicesCount);

        Assert.True((await client.SetDnsFilterAsync(true)).Enabled);
        // A new client built on the same app data must see the stored filter state.
        Assert.True(new FenteToClient().DnsFilter.Enabled);
    }

    [Fact]
    public async Task TicketsCreateListDetailReply()
    {
        var (client, _) = await RegisterAsync();
        var created = await client.CreateTicketAsync("Не подключается", "Связь", "Техническая проблема", "PC");
        Assert.True(created.TicketId > 0);
        var listed = Assert.Single(await client.GetTicketsAsync());
        Assert.Equal((created.TicketId, "Связь", "Не подключается"), (listed.Id, listed.Subject, listed.LastMessage));

        Assert.True(await client.ReplyToTicketAsync(created.TicketId, "Ещё деталь"));
        var detail = await client.GetTicketDetailAsync(created.TicketId);
        Assert.Equal(new[] { "Не подключается", "Ещё деталь" }, detail.Messages.Select(m => m.Text));
        // Only an admin answering another user's ticket makes an admin message, so the owner's own
        // reply is not one.
        Assert.DoesNotContain(detail.Messages, m => m.IsAdmin);
    }

    [Fact]
    public async Task PaymentStaysUnpaidAndPromoCodes()
    {
        var (client, _) = await RegisterAsync();
        var payment = await client.CreatePaymentAsync(150, 2);
        Assert.StartsWith(_service.BaseUrl + "/pay/", payment.PayUrl);
        // A created payment stays unpaid, so the balance is 0 and the account is disabled.
        Assert.Equal(("disabled", 0.0), ((await client.GetProfileAsync()).Status, client.CachedProfile.Balance));
        // The payment id is the last segment of the pay URL.
        await _service.StubPostAsync($"/stub/payments/{payment.PayUrl.Split('/').Last()}/paid");
        // 150 covers the default two-device daily cost of 100 / 30 = 3.33, so the account turns
        // active.
        Assert.Equal(("active", 150.0), ((await client.GetProfileAsync()).Status, client.CachedProfile.Balance));

        // BillingPage shows the "detail" it finds in the message.
        var unknown = await Assert.ThrowsAsync<Exception>(() => client.ActivatePromoCodeAsync("NO-SUCH-CODE"));
        // The error message carries the JSON body after its first '{'.
        using (var body = JsonDocument.Parse(unknown.Message[unknown.Message.IndexOf('{')..]))
            Assert.Equal("Промокод не найден", body.RootElement.GetProperty("detail").GetString());
        await _service.StubPostAsync("/stub/promo", "{\"code\":\"GIFT50\",\"amount\":50}");
        var promo = await client.ActivatePromoCodeAsync("GIFT50");
        // 150 already paid plus 50 from the promo gives 200.
        Assert.Equal(("ok", 50.0, 200.0), (promo.Status, promo.Amount, promo.NewBalance));
    }

    [Fact]
    public async Task DiagnosticsReportIsAcknowledged()
    {
        var (client, name) = await RegisterAsync();
        await client.Diagnostics.FlushAsync(true);
        // The report may be sent in the background, so the test waits up to 20 seconds for the
        // service to log it.
        Assert.Matches(@"^\S+: \d+ events$", _service.WaitForLine($"[diagnostics] {name} reports", TimeSpan.FromSeconds(20)));
        Assert.True(client.Diagnostics.Active);

        // The acknowledged report leaves the account's queue with nothing pending.
        var folder = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "FenteTo", "diagnostics");
        // Besides accounts.json there must be exactly one queue file: this account's.
        var file = Directory.GetFiles(folder, "*.json").Single(f => Path.GetFileName(f) != "accounts.json");
        var state = JsonSerializer.Deserialize<DiagnosticQueueState>(File.ReadAllText(file));
        // Polls up to 50 × 100 ms = 5 seconds for the acknowledgement to clear the pending report.
        for (var i = 0; i < 50 && state.pending != null; i++)
        {
            await Task.Delay(100);
            state = JsonSerializer.Deserialize<DiagnosticQueueState>(File.ReadAllText(file));
        }
        Assert.Null(state.pending);
    }
}
