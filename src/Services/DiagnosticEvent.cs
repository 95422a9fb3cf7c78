/*
 * Records one diagnostic event: when it happened and its code, plus optional context such as
 * protocol, location, API operation, HTTP status, duration and process details.
 */
using System.Text.Json.Serialization;
namespace PeldaRel.Services;
/// <summary>
/// Each nullable field is left out of the JSON output when it is null, so an event carries only the
/// context that was set; the non-nullable fields, such as status and duration_ms, have no such
/// attribute.
/// </summary>
public sealed record DiagnosticEvent(
    long at, DiagnosticCode code, DiagnosticProtocol protocol=DiagnosticProtocol.UNKNOWN,
    DiagnosticLocation location=DiagnosticLocation.UNKNOWN,
    DiagnosticOperation operation=DiagnosticOperation.none, int status=0,
    long duration_ms=0,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] int? count=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] int? previous_count=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] DiagnosticListFailure? failure=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? recovery_reason=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? probe=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] string? probe_result=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] DiagnosticComponent? component=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] DiagnosticProcessState? process_state=null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] int? exit_code=null);
