/*
 * Binds hashed tokens to 64-hex-digit account names, keeps those bindings in accounts.json and
 * caches one DiagnosticQueue per account. The constructor reloads recent bindings and prunes stale
 * files. ResolveHash finds a token's latest binding, and Confirm rebinds the token and migrates
 * the legacy queue.json once. Bindings expire after 604800 seconds.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace PeldaRel.Services;

public sealed class DiagnosticAccounts
{
    public sealed record Bound(string Owner, DiagnosticQueue Queue);
    public sealed record Binding(string token, string account, long at);
    private readonly string _directory;
    private readonly object _lock=new();
    private readonly Dictionary<string,DiagnosticQueue> _queues=[];
    private readonly Func<long> _now;
    private List<Binding> _bindings=[];
    private string Index=>Path.Combine(_directory,"accounts.json");
    /// <summary>
    /// Exactly 64 lowercase hex digits.
    /// </summary>
    private static bool Valid(string? s)=>s is not null&&Regex.IsMatch(s,"^[0-9a-f]{64}$");

    public DiagnosticAccounts(string directory, Func<long>? clock=null)
    {
        _directory=directory;
        _now=clock??(()=>DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // A missing, empty, over-8192-byte or unparsable index yields no bindings; entries dated
        // in the future or older than a week are dropped, and the last eight stay.
        try{if(new FileInfo(Index).Length is >0 and <=8192)_bindings=[..(JsonSerializer.Deserialize<List<Binding>>(File.ReadAllText(Index))??[])
            .Where(b=>b is not null&&Valid(b.token)&&Valid(b.account)&&b.at>=_now()-604800&&b.at<=_now()).TakeLast(8)];}catch{}
        try{foreach(var f in Directory.EnumerateFiles(directory))
        {
            var n=Path.GetFileName(f);var account=n.Split('.')[0];
            // Deletes week-old per-account queue files, their temp copies and the legacy
            // queue.json when their account has no binding.
            if((Regex.IsMatch(n,"^[0-9a-f]{64}\\.json(?:\\.tmp)?$")||n=="queue.json")&&
               !_bindings.Any(b=>b.account==account)&&new DateTimeOffset(File.GetLastWriteTimeUtc(f)).ToUnixTimeSeconds()<_now()-604800)File.Delete(f);
        }}catch{}
    }
    private Bound Queue(string account)
    {
        // Callers hold _lock; each account's queue is created once and then reused from the cache.
        if(!_queues.TryGetValue(account,out var q)) _queues[account]=q=new(Path.Combine(_directory,account+".json"),_now);
        q.Bind(account);return new(account,q);
    }
    public Bound? Resolve(string token)=>ResolveHash(DiagnosticQueue.Owner(token));
    public Bound? ResolveHash(string hash)
    {
        lock(_lock)
        {
            var b=_bindings.LastOrDefault(b=>b.token==hash&&b.at>=_now()-604800);
            return b is null?null:Queue(b.account);
        }
    }
    public Bound? Confirm(string token,string account)
    {
        lock(_lock)
        {
            if(!Valid(account))return null;Directory.CreateDirectory(_directory);
            var hash=DiagnosticQueue.Owner(token);
            var target=Path.Combine(_directory,account+".json");var legacy=Path.Combine(_directory,"queue.json");
            // Copies the legacy file only if the account has no file yet, the legacy file is at
            // most 128 KiB and MigrateOwner accepts the hash.
            if(!File.Exists(target)&&File.Exists(legacy)&&new FileInfo(legacy).Length<=131072&&
               new DiagnosticQueue(legacy,_now).MigrateOwner(hash,account))File.Copy(legacy,target,false);
            _bindings.RemoveAll(b=>b.token==hash||b.at<_now()-604800);
            _bindings.Add(new(hash,account,_now()));
            // Keeps the three most recent distinct accounts: with A,B,A,C,D bound oldest first,
            // this gives {D,C,A}, so B's bindings, files and cached queue are dropped.
            var keep=_bindings.AsEnumerable().Reverse().Select(b=>b.account).Distinct().Take(3).ToHashSet();
            _bindings=[.._bindings.Where(b=>keep.Contains(b.account)).TakeLast(8)];
            foreach(var f in Directory.EnumerateFiles(_directory))
            {
                var name=Path.GetFileName(f);
                if(Regex.IsMatch(name,"^[0-9a-f]{64}\\.json(?:\\.tmp)?$")&&!keep.Contains(name.Split('.')[0]))File.Delete(f);
            }
            foreach(var k in _queues.Keys.Where(k=>!keep.Contains(k)).ToArray())_queues.Remove(k);
            // Writing a temp file and then replacing the index means an interrupted write leaves
            // the old index.
            File.WriteAllText(Index+".tmp",JsonSerializer.Serialize(_bindings));
            File.Move(Index+".tmp",Index,true);
            return Queue(account);
        }
    }
}
