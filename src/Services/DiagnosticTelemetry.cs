/*
 * Maps location labels and server hosts to country codes and Russian display names. It also keeps
 * a file-backed queue of diagnostic events tied to one owner hash, which turns events into reports
 * and spaces out send attempts with backoff. Finally, it checks a DNS-filter policy against one
 * fixed endpoint and caches that policy under a fingerprint of the session token.
 */
using System; using System.Collections.Generic; using System.Linq;
using System.IO; using System.Net.Http; using System.Text; using System.Text.Json;
using System.Text.Json.Serialization; using System.Text.RegularExpressions;

namespace PeldaRel.Services;

public static class LocationNames
{
    static readonly Dictionary<string,string> Aliases=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["it"]="it",["italy"]="it",["италия"]="it",["pl"]="pl",["poland"]="pl",["польша"]="pl",["cz"]="cz",["czech"]="cz",["czechia"]="cz",["чехия"]="cz",["de"]="de",["germany"]="de",["германия"]="de",["us"]="us",["usa"]="us",["united states"]="us",["сша"]="us",["fi"]="fi",["fl"]="fi",["finland"]="fi",["финляндия"]="fi"};
    static readonly Dictionary<string,string> Names=new Dictionary<string,string>{["it"]="Италия",["pl"]="Польша",["cz"]="Чехия",["de"]="Германия",["us"]="США",["fi"]="Финляндия"};
    static readonly Dictionary<string,string> Endpoints=new Dictionary<string,string>{["203.0.113.11"]="pl",["203.0.113.12"]="cz",["203.0.113.13"]="de",["203.0.113.14"]="us",["203.0.113.15"]="fi"};
    public static string CountryCode(string name,string host="")
    {
        // Removes a trailing "· CDN" suffix, turns every character other than a letter, digit or
        // space into a space, and trims, so "Poland · CDN" becomes "Poland", which the
        // case-insensitive aliases map to "pl".
        string n=Regex.Replace(Regex.Replace(name??"",@"\s*·\s*CDN$","",RegexOptions.IgnoreCase),@"[^\p{L}\p{N} ]"," ").Trim();
        if(Aliases.TryGetValue(n,out string c))return c;
        string h=(host??"").TrimEnd('.').ToLowerInvariant();
        if(Endpoints.TryGetValue(h,out c))return c;
        // A host such as "de-web.nodes.example" is split at dots, its first label loses "-web" or
        // "-panel" to give "de", and that is looked up as an alias; every other case falls through
        // to "un".
        if(h.EndsWith(".nodes.example",StringComparison.Ordinal)&&Aliases.TryGetValue(h.Split('.')[0].Replace("-web","").Replace("-panel",""),out c))return c;
        return "un";
    }
    /// <summary>
    /// "un" has no entry in Names, so unknown locations return the caller's name unchanged; known
    /// ones get the Russian name, plus a white-flag marker and a " · CDN" suffix when the source
    /// name carries them.
    /// </summary>
    public static string Display(string name,string host=""){if(!Names.TryGetValue(CountryCode(name,host),out string display))return name;string flag=(name??"").Contains("🏳")?" 🏳\uFE0F":"";return display+flag+(Regex.IsMatch(name??"",@"·\s*CDN$",RegexOptions.IgnoreCase)?" · CDN":"");}
}
public sealed record DiagnosticReport(int schema,string report_id,string client,string version,int os_major,List<DiagnosticEvent> events);
public sealed record DiagnosticConfig(bool enabled=false,int schema=0,string policy_version="",string account_key="",
    bool purge=false,int routing_schema=0);
public sealed record DiagnosticAck(bool accepted=false,string report_id="");
/// <summary>
/// Lower-case property names are also the JSON keys that Save writes and the constructor reads
/// back.
/// </summary>
public sealed class DiagnosticQueueState{public string owner{get;set;}="";public string policy{get;set;}="";public long enabledUntil{get;set;}public long nextAttempt{get;set;}public int failures{get;set;}public long urgentAfter{get;set;}public bool urgent{get;set;}public int dropped{get;set;}public DiagnosticReport pending{get;set;}public List<DiagnosticEvent> events{get;set;}=new();}
public sealed class DiagnosticQueue
{
    /// <summary>
    /// Interval is six hours in seconds, because the clock returns Unix seconds; _lock guards every
    /// read and write of _state.
    /// </summary>
    public const long Interval=6*60*60;readonly string _file;readonly Func<long> _now;readonly object _lock=new();DiagnosticQueueState _state=new();
    /// <summary>
    /// Gives a 64-character lower-case hex SHA-256, the only shape the loader and MigrateOwner
    /// accept; an empty token gives "", which Enabled and Due never match.
    /// </summary>
    public static string Owner(string token)=>string.IsNullOrEmpty(token)?"":Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
    public DiagnosticQueue(string file,Func<long> clock=null)
    {
        _file=file;_now=clock??(()=>DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // A file that is missing, empty or larger than 128 KiB leaves the fresh empty state; a
        // missing file throws, and the catch below absorbs that.
        try{var info=new FileInfo(file);if(info.Length<1||info.Length>128*1024)return;
            var loaded=JsonSerializer.Deserialize<DiagnosticQueueState>(File.ReadAllText(file));
            var pendingBounded=loaded?.pending is not { } pending||pending.events.Count<=128;
            // If any check fails, the whole file is ignored: too many events, an invalid event,
            // failures outside 0–8, or timestamps more than a day (enabledUntil) or one Interval
            // (nextAttempt) in the future.
            if(loaded==null||!System.Text.RegularExpressions.Regex.IsMatch(loaded.owner,"^[0-9a-f]{64}$")||loaded.events.Count>256||!pendingBounded
               ||!loaded.events.All(Valid)||!(loaded.pending?.events.All(Valid)??true)||loaded.failures is <0 or>8
               ||loaded.enabledUntil>_now()+24*60*60||loaded.nextAttempt>_now()+Interval)return;
            _state=loaded;
        }
        catch{}
    }
    /// <summary>
    /// Checks that each enum is defined and values fall in range: status 0–599, duration up to one
    /// day in ms, counts 0–10000. Probe fields must pass TunnelProbeFailure.Valid on VPN_PROBE
    /// events and must be null on all other events.
    /// </summary>
    static bool Valid(DiagnosticEvent e)=>e is not null&&Enum.IsDefined(e.code)&&Enum.IsDefined(e.protocol)&&Enum.IsDefined(e.location)
        &&Enum.IsDefined(e.operation)&&e.status is >=0 and<=599&&e.duration_ms is >=0 and<=86400000&&e.count is null or >=0 and <=10000
        &&e.previous_count is null or >=0 and <=10000&&(e.failure is null||Enum.IsDefined(e.failure.Value))&&(e.code!=DiagnosticCode.VPN_PROBE||TunnelProbeFailure.Valid(e.probe,e.probe_result))&&(e.code==DiagnosticCode.VPN_PROBE||e.probe is null&&e.probe_result is null);
    bool Save()
    {
        // A state over 128 KiB is not written and returns false, matching the limit the
        // constructor enforces on load.
        try{Directory.CreateDirectory(Path.GetDirectoryName(_file)!);byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(_state);if(bytes.Length>128*1024)return false;
            // Writes to a .tmp file flushed to disk, then moves it over the target, so a crash
            // mid-write leaves the previous file intact.
            using(var stream=new FileStream(_file+".tmp",FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);}File.Move(_file+".tmp",_file,true);return true;}catch{return false;}
    }
    /// <summary>
    /// A different owner resets everything: events, policy, backoff and pending report.
    /// </summary>
    public void Bind(string owner){lock(_lock){if(_state.owner!=owner){_state=new DiagnosticQueueState{owner=owner};Save();}}}
    /// <summary>
    /// Renames the owner only if it still equals previous; the queued events survive.
    /// </summary>
    public bool MigrateOwner(string previous,string confirmed){lock(_lock){if(_state.owner!=previous||!Regex.IsMatch(confirmed,"^[0-9a-f]{64}$"))return false;_state.owner=confirmed;return Save();}}
    public void RequestUrgent(string owner){lock(_lock){if(Enabled(owner)){_state.urgent=true;Save();}}}
    public bool Enabled(string owner){lock(_lock)return owner.Length>0&&owner==_state.owner&&_state.enabledUntil>_now();}
    public bool Due(string owner){lock(_lock)return owner.Length>0&&owner==_state.owner&&_state.nextAttempt<=_now();}
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the result is true when due, or when urgent with zero
    /// failures and past urgentAfter, or when a refresh is requested and no policy has been set
    /// yet.
    /// </summary>
    public bool ShouldAttempt(string owner,bool refreshDisabled=false){lock(_lock)return Due(owner)||Enabled(owner)&&_state.urgent&&_state.failures==0&&_now()>=_state.urgentAfter||refreshDisabled&&owner.Length>0&&owner==_state.owner&&_state.policy.Length==0;}
    public bool Configure(string owner,DiagnosticConfig config){lock(_lock){if(owner!=_state.owner)return false;
        // Disabling without purge only expires collection and keeps queued data.
        if(!config.enabled&&!config.purge){_state.enabledUntil=0;Save();return false;}
        bool active=config.enabled&&config.schema==1&&Regex.IsMatch(config.policy_version??"","^[A-Za-z0-9_.-]{1,64}$");
        // Pending and queued events are cleared when the config is inactive or the policy version
        // changes, so events gathered under one policy never ship under another.
        if(!active||_state.policy!=config.policy_version){_state.pending=null;_state.events.Clear();}
        _state.policy=active?config.policy_version:"";_state.enabledUntil=active?_now()+24*60*60:0;Save();return active;}}
    public void Record(string owner,DiagnosticEvent e){lock(_lock){if(!Enabled(owner)||!Valid(e))return;
        // At 256 events the oldest is evicted and counted in dropped, which is capped at 10000.
        if(_state.events.Count>=256){_state.events.RemoveAt(0);_state.dropped=Math.Min(10000,_state.dropped+1);}_state.events.Add(e);Save();}}
    public DiagnosticReport Batch(string owner,string version,int os)
    {
        lock(_lock)
        {
            if(!Enabled(owner)||!Regex.IsMatch(version,@"\A\d{1,3}\.\d{1,3}\.\d{1,3}(?:\.\d{1,5})?\z"))return null;
            // Events older than 29 days, or more than a day in the future, are discarded.
            long oldest=_now()-29*24*60*60;
            _state.events.RemoveAll(e=>e.at<oldest||e.at>_now()+24*60*60);
            // A pending report holding any stale event is dropped as a whole and rebuilt from the
            // queue.
            if(_state.pending?.events.Any(e=>e.at<oldest)==true)_state.pending=null;
            if(_state.pending==null&&_state.events.Count>0)
            {
                if(_state.dropped>0)
                {
                    // Makes room first, so inserting the QUEUE_DROPPED marker, whose count is the
                    // dropped total, keeps the queue at 256 or fewer.
                    if(_state.events.Count>=256){_state.events.RemoveAt(0);_state.dropped=Math.Min(10000,_state.dropped+1);}
                    _state.events.Insert(0,new(_now(),DiagnosticCode.QUEUE_DROPPED,DiagnosticProtocol.UNKNOWN,DiagnosticLocation.UNKNOWN,DiagnosticOperation.none,0,0,_state.dropped));
                    _state.dropped=0;
                }
                // The first 128 events form the report and the rest stay queued; the same pending
                // report is returned on each call until Acknowledge clears it.
                _state.pending=new DiagnosticReport(1,Guid.NewGuid().ToString(),"windows",version,Math.Clamp(os,0,100),[.._state.events.Take(128)]);
                _state.events=[.._state.events.Skip(128)];
            }
            // The report is returned only once it has been saved, so it can be resent after a
            // restart.
            return Save()?_state.pending:null;
        }
    }
    /// <summary>
    /// Clears pending only when the acknowledged id matches, so an ack for an older report is
    /// ignored.
    /// </summary>
    public void Acknowledge(string owner,string id){lock(_lock){if(_state.owner==owner&&_state.pending?.report_id==id){_state.pending=null;Save();}}}
    public void Finish(string owner,bool success){lock(_lock){if(owner!=_state.owner)return;
        _state.failures=success?0:Math.Min(8,_state.failures+1);_state.urgent=false;_state.urgentAfter=_now()+30*60;
        // On failure, the wait is 900·2^failures seconds capped at Interval: 1800 s after one
        // failure, 14400 s after four, then 21600 s. Success waits a full Interval, and urgent
        // sends are blocked for 30 minutes.
        _state.nextAttempt=_now()+((success?Interval:Math.Min(Interval,900L*(1L<<_state.failures))));Save();}}
}
public sealed class DnsFilterPolicy
{
    public const string Endpoint="https://dns-filter.example/dns-filter/query";
    [JsonPropertyName("enabled")]public bool Enabled{get;set;}
    [JsonPropertyName("available")]public bool Available{get;set;}
    [JsonPropertyName("doh_url")]public string DohUrl{get;set;}
    /// <summary>
    /// Returns null when the filter is disabled, and throws a user-facing error when the URL is not
    /// the fixed Endpoint.
    /// </summary>
    public string CheckedUrl(bool xbox=false)
    {
        if(!Enabled)return null;
        if(DohUrl!=Endpoint)throw new InvalidOperationException("DNS-фильтр недоступен. Отключите блокировку рекламы в настройках или повторите позже.");
        return DohUrl;
    }
}
static class DnsFilterCache
{
    static string CachePath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FenteTo","dns-filter.json");
    /// <summary>
    /// Upper-case hex SHA-256 of the token, so the cache file does not store the token itself.
    /// </summary>
    static string Fingerprint(string token)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    public static DnsFilterPolicy Read(string token)
    {
        if(string.IsNullOrEmpty(token)||!File.Exists(CachePath))return new();
        // A cache written for another token yields a default, disabled policy; any read or parse
        // failure becomes a message asking the user to refresh the profile.
        try{var e=JsonSerializer.Deserialize<Entry>(SecretStorage.Read(CachePath));return e?.Session==Fingerprint(token)?e.Policy:new();}catch{throw new InvalidOperationException("Не удалось прочитать настройку DNS. Обновите профиль в настройках приложения.");}
    }
    public static void Write(string token,DnsFilterPolicy policy)
    {Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);SecretStorage.Write(CachePath,JsonSerializer.Serialize(new Entry{Session=Fingerprint(token),Policy=policy}));}
    sealed class Entry{public string Session{get;set;}="";public DnsFilterPolicy Policy{get;set;}=new();}
}
