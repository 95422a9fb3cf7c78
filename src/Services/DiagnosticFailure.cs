/*
 * Maps an exception thrown by an API call to a diagnostic failure code.
 */
namespace PeldaRel.Services;
public static class DiagnosticFailure
{
    /// <summary>
    /// Order matters: a cancellation wrapping a TimeoutException is a timeout, not a cancel.
    /// Anything unmatched is API_NETWORK.
    /// </summary>
    public static DiagnosticCode Api(Exception error)=>error switch
    {
        OperationCanceledException{InnerException:TimeoutException}=>DiagnosticCode.API_TIMEOUT,
        OperationCanceledException=>DiagnosticCode.API_CANCELLED,
        HttpRequestException{HttpRequestError:HttpRequestError.NameResolutionError}=>DiagnosticCode.API_DNS,
        HttpRequestException{HttpRequestError:HttpRequestError.SecureConnectionError}=>DiagnosticCode.API_TLS,
        HttpRequestException{HttpRequestError:HttpRequestError.ConnectionError}=>DiagnosticCode.API_CONNECT,
        _=>DiagnosticCode.API_NETWORK
    };
}
