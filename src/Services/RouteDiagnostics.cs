/*
 * Declares records for route diagnostics: a numbered snapshot of routing settings, and
 * per-connection flows. Each flow carries a settings_id, endpoints, the chosen route, and upload
 * and download totals.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Win32;

namespace PeldaRel.Services;

public sealed record RouteSettings(int id, long at, bool split_enabled, string split_mode, string[] applications, bool applications_truncated, bool dns_managed, bool dns_filter, bool ru_direct, bool process_lookup, string protocol, string location);
/// <summary>
/// When rule_kind is null, it is left out of the JSON on serialization.
/// </summary>
public sealed record RouteFlow(string flow_id, int settings_id, long first_at, long last_at, string process, string source_ip, int source_port, string destination_ip, int destination_port, string network, string route, long upload, long download, [property: System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string rule_kind=null);
