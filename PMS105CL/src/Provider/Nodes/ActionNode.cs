namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// One movement of a card; the action numbers are those of CARD_ACTIONS.
    /// </summary>
    public class ActionNode : BizObject
    {
        public const int ACTION_ENTERED = 1;
        public const int ACTION_REGISTERED = 2;
        public const int ACTION_EXITED = 3;

        public uint card;
        public int action;
        public double due_money;
        public double fin;
        public int finReason;

        /// <summary>
        /// Filled from the card by SQLiteActionProvider.GetActionsOffTheLast: its plate and its
        /// controller ip.
        /// </summary>
        public string plate = "";
        public string disp_id = "";

        public ActionNode()
        {
        }

        public ActionNode(uint card, int action)
        {
            this.card = card;
            this.action = action;
        }

        public ActionNode(uint card, int action, double due_money, double fin, int finReason)
        {
            this.card = card;
            this.action = action;
            this.due_money = due_money;
            this.fin = fin;
            this.finReason = finReason;
        }
    }
}
