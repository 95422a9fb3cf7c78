using System.Collections.Generic;

namespace PeldaRel.Services;

// Схлопывает только подряд идущие одинаковые исходы проверки; каждая смена состояния остается в журнале.
public sealed class ProbeLogThrottle
{
    readonly Dictionary<string,(string result,int status,long elapsed)> _last=new();
    public bool ShouldRecord(string probe,string result,int status,long elapsedMs)
    {
        // A repeat of the same result and status is dropped only within 30 000 ms of the last
        // recorded entry; a smaller time value counts as a change and is recorded.
        if(_last.TryGetValue(probe,out var p)&&p.result==result&&p.status==status&&elapsedMs>=p.elapsed&&(elapsedMs-p.elapsed)<30_000)return false;
        _last[probe]=(result,status,elapsedMs);return true;
    }
}
