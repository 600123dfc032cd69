/*
 * Lists reasons for finishing; NoN has value 0, so it is the default.
 */
namespace PMS105CL
{
    public enum FIN_REASON
    {
        NoN,
        SleepOver,
        MissedTicket
    }
}
