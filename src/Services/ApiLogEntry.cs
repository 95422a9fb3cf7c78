/*
 * Holds one recorded API call and renders it as a text block for display or logs.
 */
using System;

namespace PeldaRel.Services
{
    public class ApiLogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Method { get; set; } = "";
        public string Url { get; set; } = "";
        public int StatusCode { get; set; }
        public string RequestBody { get; set; } = "";
        public string ResponseBody { get; set; } = "";
        public string Error { get; set; } = "";

        /// <summary>
        /// Gives a header line like "[14:03:07] GET /x -&gt; 200", then Req and Resp lines; the Err
        /// line is added only when Error is non-empty.
        /// </summary>
        public string FormattedText => $"[{Timestamp:HH:mm:ss}] {Method} {Url} -> {StatusCode}\nReq: {RequestBody}\nResp: {ResponseBody}{(string.IsNullOrEmpty(Error) ? "" : "\nErr: " + Error)}";
    }
}
