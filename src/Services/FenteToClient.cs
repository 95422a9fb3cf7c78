using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PeldaRel.Services
{
    // Placeholder until the API client lands: nobody is signed in and every call throws.
    public class FenteToClient
    {
        public static List<ApiLogEntry> ApiLogs { get; } = new();
        public static event EventHandler ApiLogsUpdated;

        public string AccessToken { get; private set; } = "";
        public bool IsAuthenticated => false;
        public UserProfile CachedProfile { get; private set; }
        public DnsFilterPolicy DnsFilter => new();
        public ClientDiagnostics Diagnostics { get; }
        public RouteDiagnosticService RouteDiagnostics { get; }

        public FenteToClient()
        {
        }

        public Task<bool> LoginAsync(string username, string password) => throw new NotImplementedException();
        public Task<bool> SendVerificationCodeAsync(string email) => throw new NotImplementedException();
        public Task<bool> RegisterAsync(string email, string username, string password, string code, string hwid, string referralCode) => throw new NotImplementedException();
        public Task<TelegramSessionResponse> CreateTelegramLoginSessionAsync() => throw new NotImplementedException();
        public Task<TelegramSessionStatusResponse> GetTelegramSessionStatusAsync(string token) => throw new NotImplementedException();
        public Task<bool> LoginWithTelegramOtpAsync(string code) => throw new NotImplementedException();
        public Task<UserProfile> GetProfileAsync() => throw new NotImplementedException();
        public Task VerifyAndRefreshLeaseAsync() => throw new NotImplementedException();
        public Task<ResetDevicesResponse> ResetDevicesAsync() => throw new NotImplementedException();
        public Task<DnsFilterPolicy> SetDnsFilterAsync(bool enabled) => throw new NotImplementedException();
        public Task<List<Ticket>> GetTicketsAsync() => throw new NotImplementedException();
        public Task<TicketCreateResponse> CreateTicketAsync(string text, string subject, string reason, string device) => throw new NotImplementedException();
        public Task<TicketDetail> GetTicketDetailAsync(int ticketId) => throw new NotImplementedException();
        public Task<bool> ReplyToTicketAsync(int ticketId, string text) => throw new NotImplementedException();
        public Task<TariffResponse> UpdateTariffAsync(int deviceLimit) => throw new NotImplementedException();
        public Task<PaymentResponse> CreatePaymentAsync(double amount, int method) => throw new NotImplementedException();
        public Task<PromoResponse> ActivatePromoCodeAsync(string code) => throw new NotImplementedException();
        public Task<(int StatusCode, string Body)> DiagnosticRequestAsync(string token, string path, string body) => throw new NotImplementedException();
    }
}
