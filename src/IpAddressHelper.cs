/*
 * Formats a proxy or gateway host for a host:port URL. IPv6 literals get brackets, so ::1 with
 * port 3128 becomes [::1]:3128, while IPv4 addresses and names pass through unchanged.
 */
namespace lorviNia.LiveUpdate;

internal static class IpAddressHelper
{
    
    internal static string ResolveAddressType(string proxyHost)
    {
        try
        {
            return Uri.CheckHostName(proxyHost) switch
            {
                UriHostNameType.IPv4 => proxyHost,
                UriHostNameType.IPv6 => FormatIPv6Address(proxyHost),
                _ => proxyHost
            };
        }
        catch (Exception e)
        {
            throw new Exception("Unable to validate proxy address");
        }
    }
    
    static private string FormatIPv6Address(string proxyHost)
    {
        return $"[{proxyHost}]";
    }
}
