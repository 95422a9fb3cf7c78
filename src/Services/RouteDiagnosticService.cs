/*
 * Records which route each connection took, together with the routing settings in force, in
 * windows of up to 900 seconds. Finished windows become reports, up to four are queued per
 * account, and the queue is saved as a DPAPI-protected file for the current user. The oldest
 * queued report is uploaded at most once every 300 seconds. RouteCapture holds one open window:
 * Configure appends settings records, Sample merges connection rows keyed by id, and Finish takes
 * a report snapshot. RouteDiagnosticService owns the capture and the queue under one lock; Rotate
 * closes and opens windows, Save persists them, and FlushAsync sends them.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PeldaRel.Services;

/// <summary>
/// The property names are snake_case, so System.Text.Json writes them unchanged both in the upload
/// body and in the disk file.
/// </summary>
public sealed record RouteReport(int schema,string report_id,string client,string version,long started_at,long ended_at,int sample_seconds,bool truncated,RouteSettings[] settings,RouteFlow[] connections);

public sealed class RouteCapture
{
    /// <summary>
    /// Caps the number of distinct flows in one capture. It is also used to reject oversized
    /// reports when the disk file is loaded.
    /// </summary>
    public const int Limit=500;
    private readonly long _start;
    private long _lastSample;
    private bool _truncated;
    /// <summary>
    /// Set once the settings list is full; Sample then ignores all further input.
    /// </summary>
    private bool _settingsExhausted;
    private readonly object _gate=new();
    private readonly Dictionary<string,RouteFlow> _flows=new();
    private readonly List<RouteSettings> _settings=new();
    public string Id {get;private set;}=Guid.NewGuid().ToString();
    /// <summary>
    /// Restores a window from a persisted report so sampling can resume into it, with flows keyed
    /// again by flow_id.
    /// </summary>
    public RouteCapture(RouteReport report)
    {
        _start=report.started_at;Id=report.report_id;_truncated=report.truncated;_settings.AddRange(report.settings);
        foreach(var f in report.connections)_flows[f.flow_id]=f;
    }
    public RouteCapture(long start)=>_start=start;
    public void MarkTruncated(){lock(_gate)_truncated=true;}
    /// <summary>
    /// Normalizes backslashes, keeps the last path segment, strips one trailing " (…)" suffix, and
    /// requires 1 to 96 allowed characters before ".exe". For example, "C:\Tools\App.exe (2)"
    /// becomes "App.exe". Null or anything else becomes "UNKNOWN".
    /// </summary>
    public static string ProcessName(string value)
    {
        var n=(value??"").Replace('\\','/').Split('/').Last();
        n=Regex.Replace(n," \\([^)]*\\)$","");
        return Regex.IsMatch(n,@"\A[\p{L}\p{N}_. ()-]{1,96}\.exe\z",RegexOptions.IgnoreCase)?n:"UNKNOWN";
    }
    /// <summary>
    /// Appends a settings record whose id is its index, so at most 16 records exist; any later call
    /// marks the capture truncated and exhausted. App names are normalized, deduplicated
    /// case-insensitively and cut to 64, with a flag if more were given. Mode, protocol and
    /// location are reduced to fixed codes, with unmatched values becoming ALL or UNKNOWN.
    /// </summary>
    public void Configure(long now,bool split,string mode,IEnumerable<string> apps,bool dns,bool filter,string protocol,string location,bool lookup=true)
    {
        lock(_gate)
        {
            if(_settings.Count>=16){_truncated=true;_settingsExhausted=true;return;}
            string[]names=apps.Select(ProcessName).Where(x=>x!="UNKNOWN").Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            _settings.Add(new RouteSettings(_settings.Count,now,split,(mode=="ProxySelected"||mode=="BypassSelected")?mode:"ALL",names.Take(64).ToArray(),names.Length>64,dns,filter,true,lookup,
                protocol.ToUpperInvariant() switch{"VLESS"=>"VLESS","TRUSTTUNNEL"=>"TRUSTTUNNEL","AMNEZIAWG"=>"AWG","NAIVEPROXY"=>"NAIVE","OLCRTC"=>"OLCRTC","CDN"=>"CDN","XHTTP"=>"XHTTP",_=>"UNKNOWN"},
                location is "DE" or "FI" or "PL" or "US" or "IT" or "CZ" ? location : "UNKNOWN"));
        }
    }
    /// <summary>
    /// Returns "" when the key is missing or its value is not a JSON string.
    /// </summary>
    private static string Str(JsonElement e,string key)=>e.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()??"":"";
    /// <summary>
    /// Classifies a rule by the text before its last " =&gt; ". For example, "inbound=tun-in =&gt;
    /// proxy" gives TUN_DEFAULT. Text with no separator, or with the separator at position 0, gives
    /// UNKNOWN.
    /// </summary>
    private static string RuleKind(string rule)
    {
        if(rule=="final")return"FINAL";
        int i=rule.LastIndexOf(" => ",StringComparison.Ordinal);
        if(i<=0)return"UNKNOWN";
        var expression=rule[..i];
        return expression switch
        {
            "domain_suffix=[.ru .xn--p1ai]"=>"RU_DOMAIN",
            "process_name=olcrtc.exe"=>"OLCRTC_HELPER",
            "inbound=tun-in"=>"TUN_DEFAULT",
            "inbound=socks-in"=>"SOCKS_INBOUND",
            "port=53" or "inbound=[tun-in socks-in] port=53"=>"DNS_PORT",
            not null when expression.StartsWith("process_path_regex=",StringComparison.Ordinal)=>"PROCESS_RULE",
            not null when expression.StartsWith("ip_cidr=",StringComparison.Ordinal)=>"IP_RULE",
            _=>"UNKNOWN"
        };
    }
    /// <summary>
    /// Rejects addresses with a '%' scope suffix and returns the parsed address's canonical text.
    /// </summary>
    private static string Ip(JsonElement e,string key)=>IPAddress.TryParse(Str(e,key),out var ip)&&!Str(e,key).Contains('%')?ip.ToString():"";
    /// <summary>
    /// Accepts both JSON numbers and numeric strings, because the element's text is parsed. Values
    /// outside 0–65535 become 0.
    /// </summary>
    private static int Port(JsonElement e,string key)=>int.TryParse(e.TryGetProperty(key,out var v)?v.ToString():"",out var p)&&p is >=0 and <=65535?p:0;
    /// <summary>
    /// Only integer JSON numbers count, clamped to 0..2^50; anything else is 0.
    /// </summary>
    private static long Bytes(JsonElement e,string key)=>e.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt64(out var n)?Math.Clamp(n,0,1L<<50):0;
    /// <summary>
    /// Skips samples before any settings record exists, samples less than 5 seconds apart, and
    /// samples more than 900 seconds past the window start.
    /// </summary>
    public void Sample(JsonElement root,long now)
    {
        lock(_gate)
        {
            if(_settings.Count==0||_settingsExhausted||now<_lastSample+5||now>_start+900)return;
            _lastSample=now;
            if(!root.TryGetProperty("connections",out var rows)||rows.ValueKind!=JsonValueKind.Array)return;
            int n=0;
            foreach(var c in rows.EnumerateArray())
            {
                // A snapshot with more than 2000 rows is cut off here. Rows merged before that
                // point stay.
                if(++n>2000){_truncated=true;return;}
                if(!c.TryGetProperty("metadata",out var m)||m.ValueKind!=JsonValueKind.Object)continue;
                string id=Str(c,"id");
                // Rows whose id is not a GUID are skipped, because the id is the flow key.
                if(!Guid.TryParse(id,out _))continue;
                string route="UNKNOWN";
                if(c.TryGetProperty("chains",out var ch)&&ch.ValueKind==JsonValueKind.Array&&ch.GetArrayLength()>0)
                    route=ch[0].ValueKind==JsonValueKind.String?ch[0].GetString()switch{"direct-out"=>"DIRECT","proxy"=>"VPN","block-out"=>"BLOCK","dns-out"=>"DNS",_=>"UNKNOWN"}:"UNKNOWN";
                // Flows already known keep updating, but new ones past Limit are dropped.
                if(!_flows.TryGetValue(id,out var old)&&_flows.Count>=Limit){_truncated=true;continue;}
                // A known flow keeps its settings_id and first_at, so it stays tied to the
                // settings in force when it was first seen. Byte counters are replaced, not
                // summed.
                _flows[id]=new(id,old?.settings_id??_settings[^1].id,old?.first_at??now,now,ProcessName(Str(m,"processPath")),Ip(m,"sourceIP"),Port(m,"sourcePort"),Ip(m,"destinationIP"),Port(m,"destinationPort"),
                    (Str(m,"network").ToUpperInvariant() is "TCP" or "UDP")?Str(m,"network").ToUpperInvariant():"UNKNOWN",route,Bytes(c,"upload"),Bytes(c,"download"),RuleKind(Str(c,"rule")));
            }
        }
    }
    /// <summary>
    /// Returns a snapshot without closing the window, so it can be called repeatedly. ended_at is
    /// clamped into [start, start+900].
    /// </summary>
    public RouteReport Finish(string version,long now)
    {
        lock(_gate)return new RouteReport(1,Id,"windows",version,_start,Math.Clamp(now,_start,_start+900),5,_truncated,_settings.ToArray(),_flows.Values.ToArray());
    }
}

public sealed class RouteDiagnosticService
{
    /// <summary>
    /// _send lets only one FlushAsync run at a time; _gate guards all other state.
    /// </summary>
    private readonly FenteToClient _client;private readonly string _directory;private readonly Func<long> _clock;private readonly object _gate=new();private readonly SemaphoreSlim _send=new(1,1);
    private DiskState _state=new();private RouteCapture? _capture;
    /// <summary>
    /// The last settings are kept here so that each new capture Rotate opens can be configured at
    /// once.
    /// </summary>
    private string _owner="",_token="",_mode="ALL",_protocol="UNKNOWN",_location="UNKNOWN";private long _until,_nextSend,_lastPersist;private bool _split,_dns,_filter,_hasSettings,_lookup;private string[] _apps=Array.Empty<string>();
    public string Status {get;private set;}="Ожидается конфигурация диагностики.";
    private long Now=>_clock();
    /// <summary>
    /// Requires an account, the token that configured it still being current, and the 24-hour
    /// window set by Configure.
    /// </summary>
    public bool Active{get{lock(_gate)return _owner.Length>0&&_token==_client.AccessToken&&Now<_until;}}
    public RouteDiagnosticService(FenteToClient client,string? directory=null,Func<long>? clock=null,bool startWorker=true)
    {
        _client=client;_directory=directory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FenteTo","route-diagnostics");_clock=clock??(()=>DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // Background loop that calls FlushAsync every minute and swallows its errors.
        if(startWorker)_=Task.Run(async()=>{while(true){await Task.Delay(TimeSpan.FromMinutes(1));try{await FlushAsync();}catch{}}});
    }
    private string FileName=>Path.Combine(_directory,_owner+".bin");
    /// <summary>
    /// Calls with a stale token are ignored. An invalid config turns collection off, and a purge
    /// deletes the file only when it belongs to the current owner and token.
    /// </summary>
    public void Configure(string token,DiagnosticConfig config)
    {
        lock(_gate)
        {
            if(token!=_client.AccessToken)return;
            if(!config.enabled||config.routing_schema!=1||!Regex.IsMatch(config.account_key??"","^[0-9a-f]{64}$"))
            {
                _until=0;
                if(config.purge&&_owner.Length>0&&_token==token)
                {try{File.Delete(FileName);}catch{}_state=new();_capture=null;}
                Status="Сбор маршрутов выключен сервером.";return;
            }
            // On an account switch, Save runs while _owner still names the previous account, so
            // that account's queue is written before the state is reset.
            if(_owner!=config.account_key)
            {
                Save();_owner=config.account_key;_state=new();_capture=null;
                // Files for at most three accounts are kept. A fourth account is left without an
                // owner, so Active stays false.
                if(!File.Exists(FileName)&&Directory.Exists(_directory)&&Directory.GetFiles(_directory,"*.bin").Length>=3)
                {_owner="";_until=0;Status="Очереди трёх аккаунтов заполнены; сбор для нового аккаунта приостановлен.";return;}
                try
                {
                    // A missing file makes FileInfo.Length throw; the catch then leaves the empty
                    // state in place.
                    if(new FileInfo(FileName).Length<=1_536_000)
                    {
                        var plain=ProtectedData.Unprotect(File.ReadAllBytes(FileName),null,DataProtectionScope.CurrentUser);
                        var loaded=JsonSerializer.Deserialize<DiskState>(plain);
                        // Loaded state is kept only if it fits the queue and flow limits;
                        // otherwise it is discarded.
                        if(loaded!=null&&loaded.pending.Count<=4&&loaded.pending.All(r=>r.connections.Length<=RouteCapture.Limit)&&(loaded.current?.connections.Length??0)<=RouteCapture.Limit)
                        {_state=loaded;if(loaded.current!=null)_capture=new(loaded.current);}
                    }
                }catch{}
            }
            // Every valid Configure extends collection by 24 hours.
            _token=token;_until=Now+86400;Rotate();
            Status="Автоматический сбор маршрутов включён. Отправка каждые 5 минут при наличии данных.";
        }
    }
    private void Save()
    {
        if(_owner.Length==0)return;
        try
        {
            _state.current=_capture?.Finish(UpdateService.CurrentVersion,Now);
            // Over-size state is not written, so the previous file stays as it was.
            var json=JsonSerializer.SerializeToUtf8Bytes(_state);if(json.Length>1_500_000){Status="Очередь диагностики заполнена.";return;}
            // Writing a temporary file and then moving it over the target replaces the file in one
            // step.
            Directory.CreateDirectory(_directory);File.WriteAllBytes(FileName+".tmp",ProtectedData.Protect(json,null,DataProtectionScope.CurrentUser));
            File.Move(FileName+".tmp",FileName,true);
        }
        catch{Status="Не удалось сохранить очередь диагностики.";}
    }
    private void Rotate(bool seal=false)
    {
        // Closes the window when sealing or once 900 seconds have passed. With four reports
        // queued, the window stays open and is marked truncated.
        if(_capture!=null&&(seal||Now>=_capture.Finish(UpdateService.CurrentVersion,Now).started_at+900))
        {
            if(_state.pending.Count>=4){_capture.MarkTruncated();Status="Очередь заполнена; новые снимки не собираются до отправки.";return;}
            // A report without any settings record is not queued.
            var r=_capture.Finish(UpdateService.CurrentVersion,Now);if(r.settings.Length>0)_state.pending.Add(r);_capture=null;
        }
        // Opens a window only while active, with queue room and known settings, and configures it
        // immediately because Sample ignores captures without settings.
        if(_capture==null&&_state.pending.Count<4&&Active&&_hasSettings)
        {
            _capture=new(Now);
            if(_hasSettings)_capture.Configure(Now,_split,_mode,_apps,_dns,_filter,_protocol,_location,_lookup);
        }
    }
    public void Settings(bool split,string mode,IEnumerable<string> apps,bool dns,bool filter,string protocol,string location,bool lookup)
    {
        lock(_gate)
        {
            // Up to 65 names are kept, so that RouteCapture.Configure can still tell that more
            // than 64 were given.
            _split=split;_mode=mode;_apps=apps.Select(RouteCapture.ProcessName).Where(x=>x!="UNKNOWN").Take(65).ToArray();_dns=dns;_filter=filter;
            _protocol=protocol;_location=location;_hasSettings=true;_lookup=lookup;
            if(!Active)return;
            // A capture that Rotate opens is configured there already.
            var open=_capture;Rotate();if(_capture==open)_capture?.Configure(Now,split,mode,_apps,dns,filter,protocol,location,lookup);Save();
        }
    }
    public void Sample(JsonElement root)
    {
        lock(_gate)
        {
            if(!Active||Now<_lastPersist+5)return;
            // Rotate runs first so an expired window is closed before new rows arrive. Disk writes
            // are limited to one every 5 seconds.
            _lastPersist=Now;Rotate();_capture?.Sample(root,Now);Save();
        }
    }
    public void Disconnected()
    {
        // Clearing _hasSettings stops Rotate from opening a new window until Settings is called
        // again.
        lock(_gate){_hasSettings=false;if(!Active)return;Rotate(true);Save();}
    }
    public async Task FlushAsync()
    {
        // Returns at once if another send is in progress.
        if(!await _send.WaitAsync(0))return;
        try
        {
            RouteReport? report;string token,owner;
            lock(_gate)
            {
                if(!Active||Now<_nextSend)return;
                // Seals the open window, so every flush closes it even if it is younger than 900
                // seconds.
                Rotate(true);Save();
                report=_state.pending.FirstOrDefault();token=_token;owner=_owner;
                if(report==null)return;
                // The next attempt comes no sooner than 300 seconds later, whatever the outcome.
                _nextSend=Now+300;
            }
            var (code,body)=await _client.DiagnosticRequestAsync(token,"/api/diagnostics/routes",JsonSerializer.Serialize(report));
            using var doc=JsonDocument.Parse(body);
            lock(_gate)
            {
                // The reply is ignored if the account or token changed during the request.
                if(owner!=_owner||token!=_client.AccessToken)return;
                // A report leaves the queue only when the server echoes its id and accepted is
                // true. Codes 429 and 507 delay the next attempt by 6 hours; other failures keep
                // the report for a retry.
                if(code==200&&doc.RootElement.TryGetProperty("report_id",out var id)&&id.GetString()==report.report_id&&
                   doc.RootElement.GetProperty("accepted").GetBoolean())
                {
                    _state.pending.RemoveAll(r=>r.report_id==report.report_id);Save();Status="Маршруты отправлены и ожидают анализа на сервере.";
                }
                else if(code is 429 or 507){_nextSend=Now+21600;Status="Архив сервера заполнен; отчёты сохранены локально.";}
                else if(code==400)Status="Сервер отклонил формат отчёта; очередь сохранена.";
            }
        }
        catch{Status="Отправка отложена; отчёты сохранены локально.";}
        finally{_send.Release();}
    }
    /// <summary>
    /// The form persisted to disk: the open window's snapshot plus the queued reports.
    /// </summary>
    private sealed class DiskState{public RouteReport? current{get;set;}public List<RouteReport> pending{get;set;}=new();}
}
