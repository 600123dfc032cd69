namespace PMS105CL.Provider.Nodes
{
    /// <summary>
    /// A ticket or member card seen at a gate: its number, the plate read with it, and the
    /// controller and reader that read it.
    /// </summary>
    public class CardNode : BizObject
    {
        public uint card;
        public string plate = "";
        public string ip = "";
        public byte sequence;
        public byte machine;

        public CardNode()
        {
        }

        public CardNode(API.IO_STATE_MSG msg)
        {
            ip = Common.ipStr(msg.ControllerIP);
            sequence = msg.CommandSeq;
        }
    }
}
