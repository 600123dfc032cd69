/*
 * Picks the UDP endpoint table form: basic, with owner PID, or with owner module.
 */
namespace PMS105CL.IpHlpApiDotnet
{
    public enum UDP_TABLE_CLASS
    {
        UDP_TABLE_BASIC,
        UDP_TABLE_OWNER_PID,
        UDP_TABLE_OWNER_MODULE
    }
}
