using System;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PeldaRel.Services;

// Поддерживает точные протоколы OlcRtc WB и MTS Link и строит локальный SOCKS-профиль.
public static class OlcRtcConfig
{
    public const int SocksPort = 29813;
    public static VpnServer Parse(string value)
    {
        // The cap is checked before trimming, so surrounding whitespace counts toward the 512
        // characters. A null value throws here.
        if (value.Length > 512) return null;
        Match match = Regex.Match(value.Trim(), @"\Aolcrtc://(?:(wbstream)\?vp8channel@(?<room>[A-Za-z0-9_-]{1,128})|(mtslink)\?vp8channel@(?<room>https://my\.mts-link\.ru/j/[0-9]{1,20}/[0-9]{1,20}))#(?<key>[a-fA-F0-9]{64})(?:\$(?<label>[^\r\n]{0,160}))?\z", RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        // The 64-hex key is stored lowercased in Uuid, and the room id or meeting URL is stored in
        // Host. The label is URL-unescaped; without a label, the name is "OlcRtc".
        return new VpnServer { RawUri = value.Trim(), Protocol="OlcRtc", Host=match.Groups["room"].Value, Uuid=match.Groups["key"].Value.ToLowerInvariant(), Port=SocksPort, Name=match.Groups["label"].Success ? Uri.UnescapeDataString(match.Groups["label"].Value) : "OlcRtc" };
    }

    public static string Build(VpnServer server)
    {
        VpnServer valid=Parse(server.RawUri)??throw new ArgumentException("Некорректный профиль OlcRTC."); bool mts=valid.RawUri.StartsWith("olcrtc://mtslink?",StringComparison.OrdinalIgnoreCase);
        return JsonSerializer.Serialize(new { name="cnc", carrier=new{name=mts?"mtslink":"wbstream"}, room=new{id=valid.Host}, client=new{id=valid.Uuid}, link=new{transport="vp8channel",dns="1.1.1.1:53"}, vp8channel=new{enabled=true,batch_size=256}, socks5=new{host="127.0.0.1",port=SocksPort}});
    }

    public static string SafeLog(string line)
    {
        string value=line.ToLowerInvariant();
        // Matching is case-insensitive because the line is lowercased first. Lines that fit none
        // of the three categories return null.
        if(value.Contains("unauthorized")||value.Contains("forbidden"))return"[OlcRtc] Ошибка авторизации.";
        if(value.Contains("timeout")||value.Contains("timed out"))return"[OlcRtc] Истекло время ожидания.";
        if(value.Contains("panic")||value.Contains("fatal"))return"[OlcRtc] Ошибка ядра.";
        return null;
    }
}
