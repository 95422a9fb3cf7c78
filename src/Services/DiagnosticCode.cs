/*
 * Defines the enums that label diagnostic events and their context (event code, component, process
 * state, protocol, location, operation and list-failure kind) plus a connection state; every enum
 * here except ConnectionState is serialized by System.Text.Json as its member name.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Dispatching;

namespace PeldaRel.Services;

/// <summary>
/// Member names are the serialized text, so renaming one changes the JSON output and makes the old
/// string fail to deserialize.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DiagnosticCode
{
    APP_START,
    API_HTTP,
    API_NETWORK,
    API_TIMEOUT,
    API_CANCELLED,
    API_DNS,
    API_CONNECT,
    API_TLS,
    VPN_START,
    VPN_READY,
    VPN_STOP,
    VPN_ERROR,
    VPN_CANCELLED,
    VPN_ERROR_CORE_START,
    VPN_ERROR_TUNNEL,
    VPN_RECOVERING,
    VPN_RECOVERED,
    LIST_REFRESH,
    LIST_APPLIED,
    LIST_FAILED,
    LIST_CACHE,
    LIST_SOURCE_FAILED,
    SERVER_SELECTED,
    USER_CONNECT,
    USER_DISCONNECT,
    SESSION_END,
    QUEUE_DROPPED,
    VPN_PROBE
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DiagnosticComponent { SING_BOX, HELPER }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DiagnosticProcessState { EXITED };

/// <summary>
/// With no converter attribute, default System.Text.Json options write this as its integer
/// (Disconnected 0 through Disconnecting 3), so reordering members changes the output.
/// </summary>
public enum ConnectionState { Disconnected, Connecting, Connected, Disconnecting }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DiagnosticProtocol { UNKNOWN, VLESS, NAIVE, TRUSTTUNNEL, AWG, OLCRTC, CDN }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DiagnosticLocation { UNKNOWN, PL, CZ, DE, US, FI, IT }

/// <summary>
/// Lowercase names are kept exactly in JSON, e.g. "profile".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DiagnosticOperation { none, profile, locations, lease, auth, other }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DiagnosticListFailure { DNS, CONNECT, TLS, TIMEOUT, HTTP, EMPTY, OTHER }
