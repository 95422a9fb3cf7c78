/*
 * Builds rule objects routing .ru and .xn--p1ai domains direct, picking the DNS server by
 * managedDns.
 */
namespace PeldaRel.Services;

public static class RuBypassPolicy
{
    public static object RouteRule()=>new{domain_suffix=new[]{".ru",".xn--p1ai"},outbound="direct-out"};
    public static object DnsRule(bool managedDns)=>new{domain_suffix=new[]{".ru",".xn--p1ai"},server=managedDns?"dns-proxy":"dns-direct"};
}
