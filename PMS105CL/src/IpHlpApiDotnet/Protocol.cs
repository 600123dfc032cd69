/*
 * Names a transport protocol, or None; TCP is 0, so it is the default.
 */
namespace PMS105CL.IpHlpApiDotnet
{
    public enum Protocol
    {
        TCP,
        UDP,
        None
    }
}
