/*
 * Masks secrets in log text by running five regex replacements in a fixed order, each limited to
 * 100 ms. It covers VPN share links, JWTs, bearer tokens, secret query parameters and secret JSON
 * fields.
 */
using System;
using System.Text.RegularExpressions;

namespace PeldaRel.Services;

// Маскирует ключи, токены, пароли, ссылки и конфигурации в тексте журнала.
internal static class LogRedactor
{
    public static string Redact(string text)
    {
        // If any one replacement times out, the whole text becomes a placeholder, so a partly
        // masked line is never returned.
        try
        {
            // Null input becomes an empty string here. Links are masked first, so a token inside a
            // link disappears with the whole link.
            text = Regex.Replace(text ?? "", @"(?:vless|naive\+https?|tt|vpn|awg|amneziawg|olcrtc|hysteria2|hy2)://[^\s""<>]+", "[VPN LINK]", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
            text = Regex.Replace(text, @"eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+", "[JWT]", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
            text = Regex.Replace(text, @"Bearer\s+[^\s""]+", "Bearer [REDACTED]", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
            text = Regex.Replace(text, @"([?&](?:token|code|key|password|secret|lease_token|access_token)=)[^&\s]+", "$1[REDACTED]", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
            // Quoted values, including escaped quotes, and bare values up to a comma, brace or
            // whitespace are replaced by a quoted placeholder, which keeps the JSON shape.
            return Regex.Replace(text, @"(""(?:password|token|access_token|lease_token|secret|private_key|client_priv_key|psk_key|code|key|authorization|x-app-key)""\s*:\s*)(""(?:\\.|[^""\\])*""|[^,}\s]+)", "$1\"[REDACTED]\"", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
        }
        catch (RegexMatchTimeoutException) { return "[LOG OMITTED]"; }
    }
}
