/*
 * Holds a cost, a fin amount and its FIN_REASON as public fields.
 */
namespace PMS105CL
{
    public class TicketCost
    {
        public double cost;
        public double fin;
        public FIN_REASON finReason;
    }
}
