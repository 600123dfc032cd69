/*
 * Drives parking dispensers from the controller's IO-state messages and card-read messages.
 * ProcessIOState tracks each controller's gate direction, pick-ticket button and laser loop. From
 * these it prints tickets, moves the barrier and records entries. ProcessCardNumber sends each
 * card read to the entrance or exit handler, using the direction last seen for that controller IP.
 * The handlers share per-IP state through DispenserSession: allowIssueTicket is raised when a car
 * reaches an entrance loop, lastIssuedCard ties a printed ticket to the later loop-clear that logs
 * the entry, and isVipAction marks a member passage. History is stored through the SQLite
 * providers, and listeners get string notifications queued through Timeout.SetAsync rather than
 * called inline.
 */
using PMS105CL.Provider;
using PMS105CL.Provider.DAL;
using PMS105CL.Provider.Nodes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace PMS105CL
{
    /// <summary>
    /// Ticket text and tariff settings shared by every dispenser through Dispenser.config;
    /// ProcessIOState reads companyName, subName, note and url to fill each printed ticket.
    /// </summary>
    public class DispenserConfig
    {
        public string companyName = "Example Parking";
        public string subName = "No.: ";
        public string note = "1st Hour 10L.E.";
        public string url = "www.parking.example";
        public double shift0Price = 20;
        public double shift1Price = 20;
        public double shift2Price = 15;
        public double sleepoverFin = 500;
        public int finDays = 1;
        public int freeMin = 15;
        public bool calcFrectionAnHour = true;
        public bool payByFirstShift = true;
        public bool exitWhenPay = true;
        public string serverIP = "203.0.113.8";
        public int serverPort = 8008;
        public double gateOpenTimeOutInSec = 2.5;
    }

    /// <summary>
    /// Per-controller state, keyed by IP in dicDispSessions; a session is created by the first
    /// setter call for that IP, and reads for an unknown IP return null or false.
    /// </summary>
    public class DispenserSession
    {
        public CardNode lastIssuedCard;
        public bool allowIssueTicket;
        public bool isVipAction;
    }

    public class Dispenser
    {
        private static readonly object _lockPickButton = new object();
        public static DispenserConfig config = new DispenserConfig();
        /// <summary>
        /// IO and card events arrive on different threads, so the sessions are kept in a
        /// ConcurrentDictionary and a new IP's session is added once.
        /// </summary>
        static ConcurrentDictionary<string, DispenserSession> dicDispSessions = new ConcurrentDictionary<string, DispenserSession>();
        /// <summary>
        /// Updates the session in place when it exists; otherwise GetOrAdd creates it, so two
        /// threads racing on a new IP still write into one shared session object.
        /// </summary>
        private static void LastIssuedCard_Set(string dispIp, CardNode cardNode)
        {
            DispenserSession session;
            if (dicDispSessions.TryGetValue(dispIp, out session))
                session.lastIssuedCard = cardNode;
            else
                dicDispSessions.GetOrAdd(dispIp, ip => new DispenserSession()).lastIssuedCard = cardNode;
        }
        /// <summary>
        /// Null means no ticket is waiting for its car to drive through; the loop-clear branch of
        /// ProcessIOState and the visitor voices in ProcessEntranceCardNumber both branch on it.
        /// </summary>
        private static CardNode LastIssuedCard_Get(string dispIp)
        {
            DispenserSession session;
            if (dicDispSessions.TryGetValue(dispIp, out session))
                return session.lastIssuedCard;
            return null;
        }
        private static void AllowIssueTicket_Set(string dispIp, bool allowIssueTicket)
        {
            DispenserSession session;
            if (dicDispSessions.TryGetValue(dispIp, out session))
                session.allowIssueTicket = allowIssueTicket;
            else
                dicDispSessions.GetOrAdd(dispIp, ip => new DispenserSession()).allowIssueTicket = allowIssueTicket;
        }

        /// <summary>
        /// Reads false for a controller with no session, so no ticket or entrance card is accepted
        /// until a car has been seen on that entrance loop.
        /// </summary>
        private static bool AllowIssueTicket_Get(string dispIp)
        {
            DispenserSession session;
            if (dicDispSessions.TryGetValue(dispIp, out session))
                return session.allowIssueTicket;
            return false;
        }

        private static void IsVipAction_Set(string dispIp, bool isVipAction)
        {
            DispenserSession session;
            if (dicDispSessions.TryGetValue(dispIp, out session))
                session.isVipAction = isVipAction;
            else
                dicDispSessions.GetOrAdd(dispIp, ip => new DispenserSession()).isVipAction = isVipAction;
        }

        /// <summary>
        /// False for an unknown IP, so a loop-clear falls through to the ticket or plain-close
        /// branches of ProcessIOState.
        /// </summary>
        private static bool IsVipAction_Get(string dispIp)
        {
            DispenserSession session;
            if (dicDispSessions.TryGetValue(dispIp, out session))
                return session.isVipAction;
            return false;
        }

        /// <summary>
        /// Listener hooks, each given one string: a controller IP, a card number, a card number
        /// with "enter" or "exit", or a screen message.
        /// </summary>
        public static Action<string> OnLoopDetected = null;
        public static Action<string> OnSubscriber = null;
        public static Action<string> OnTicketIssued = null;
        public static Action<string> OnBarrierEntered = null;
        public static Action<string> OnUpdateScreen = null;
        public static Action<string> OnTicketCollected = null;
        public static Action<string> OnBarrierExit = null;
        /// <summary>
        /// Last gate direction per controller IP, true for an entrance; each IO message rewrites it
        /// and ProcessCardNumber reads it to choose a handler.
        /// </summary>
        private static Dictionary<string, bool> gateDirection = new Dictionary<string, bool>();
        /// <summary>
        /// Handles one IO snapshot in three steps: record the gate direction, handle a button
        /// press, then handle a loop change; the loop step may run in the same call as the press.
        /// </summary>
        public static void ProcessIOState(API.IO_STATE_MSG p_io_state_msg)
        {
            string dispIP = Common.ipStr(p_io_state_msg.ControllerIP);
            bool gateEnter = false;
            // isEntranceGate is true when the gate bit is high, meaning this controller is an entrance.
            bool isEntranceGate = SDK.IO_DATA[(int)IOData.MACHINE_GATE].IsBitHigh(Common.pack(p_io_state_msg.IO_Data));
            if (gateDirection.TryGetValue(Common.ipStr(p_io_state_msg.ControllerIP), out gateEnter))
            {
                gateDirection[Common.ipStr(p_io_state_msg.ControllerIP)] = isEntranceGate;
            }
            else
                gateDirection.Add(Common.ipStr(p_io_state_msg.ControllerIP), isEntranceGate);
            // The button bit must be both changed and high, so only the press edge issues a
            // ticket; a release, or another bit changing while the button is held, is ignored.
            if (SDK.IO_DATA[(int)IOData.PICK_TICKET_BUTTON].IsBitHigh(Common.pack(p_io_state_msg.ChangeBitBytes))
                && SDK.IO_DATA[(int)IOData.PICK_TICKET_BUTTON].IsBitHigh(Common.pack(p_io_state_msg.IO_Data)))
            {
                // One lock serves all controllers, so two presses cannot both pass the capacity
                // check before either ticket's card is stored.
                lock (_lockPickButton)
                {
                    // A low laser bit means a car is on the loop, and the flag is set only when
                    // such a car arrived at an entrance; either condition missing plays FULL and
                    // nothing is printed.
                    if (!SDK.IO_DATA[(int)IOData.LAZER].IsBitHigh(Common.pack(p_io_state_msg.IO_Data))
                        && AllowIssueTicket_Get(dispIP))
                    {
                        // Capacity is tickets inside plus active members; with total 100, 99
                        // occupied lets one ticket through and 100 plays FULL.
                        if (GetOccupiedPlaces() < D16Screen.config.total)
                        {
                            CardNode cardNode = new CardNode(p_io_state_msg);
                            // The generated identifier is both the stored card number and the
                            // printed barcode text.
                            cardNode.card = Common.identifier();
                            cardNode.plate = Plate.ReadPlateNumber(cardNode);
                            // Fixing en-US keeps the "MMM" month abbreviation in English whatever
                            // the machine's culture is.
                            CultureInfo cultureInfo = new CultureInfo("en-US");
                            var barcode = cardNode.card.ToString();
                            var companyName = config.companyName;
                            var subName = $"{config.subName}{cardNode.card}";
                            var printDateTime = DateTime.Now.ToString("MMM dd, yyyy HH:mm:ss", cultureInfo);
                            var note = config.note;
                            var url = config.url;
                            SDK.PrintTicket(dispIP, barcode, companyName, subName, printDateTime, note, url);
                            SDK.OpenBarrier(dispIP, false);
                            SQLiteCardProvider p = new SQLiteCardProvider();
                            p.AddOrUpdateCard(cardNode, BizObject.CurrentUser);
                            // The card is remembered for this controller so the loop-clear below
                            // can log ACTION_ENTERED once the car has gone through the barrier.
                            LastIssuedCard_Set(cardNode.ip, cardNode);
                            if (Dispenser.OnTicketIssued != null)
                                Timeout.SetAsync(25, param =>
                                {
                                    Dispenser.OnTicketIssued(param as string);
                                    return 0;
                                }, barcode);
                            UpdateScreen(D16Screen.ENTER);
                            // Clearing the flag makes a second press for the same car play FULL
                            // instead of printing another ticket.
                            AllowIssueTicket_Set(dispIP, false);
                        }
                        else
                        {
                            SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.FULL }));
                        }
                    }
                    else
                    {
                        SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.FULL }));
                    }
                }
            }
            // Runs on either edge of the laser bit; the current level then tells arrival from
            // departure.
            if (SDK.IO_DATA[(int)IOData.LAZER].IsBitHigh(Common.pack(p_io_state_msg.ChangeBitBytes)))
            {
                // The laser bit is inverted: low means a car is on the loop.
                bool carDetected = !SDK.IO_DATA[(int)IOData.LAZER].IsBitHigh(Common.pack(p_io_state_msg.IO_Data));
                if (OnLoopDetected != null)
                    Timeout.SetAsync(25, param =>
                    {
                        OnLoopDetected(param as string);
                        return 0;
                    }, Common.ipStr(p_io_state_msg.ControllerIP) ?? "");
                if (carDetected)
                {
                    // Light on and clock sync come first; ProcessVIP then may open the barrier for
                    // a member and set isVipAction, which decides whether the visitor prompts
                    // below run.
                    SDK.LightControl(dispIP, true);
                    SDK.SetTime(dispIP, DateTime.Now);
                    ProcessVIP(p_io_state_msg, isEntranceGate);
                    if (!IsVipAction_Get(dispIP))
                    {
                        // For a visitor the barrier is stopped, then an entrance invites a button
                        // press and allows a ticket, while an exit only greets and keeps tickets
                        // blocked.
                        SDK.StopBarrier(dispIP);
                        if (isEntranceGate)
                        {
                            SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.PRSS_BUTTON }));
                            AllowIssueTicket_Set(dispIP, true);
                        }
                        else
                        {
                            SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.WELCOM }));
                            AllowIssueTicket_Set(dispIP, false);
                        }
                    }
                }
                else
                {
                    bool pr = true;
                    SDK.LightControl(dispIP, false);
                    // Car left the loop; after a member passage the barrier closes and the VIP
                    // flag is cleared so the next car starts as a visitor.
                    if (IsVipAction_Get(dispIP) & pr)
                    {
                        SDK.CloseBarrier(dispIP);
                        UpdateScreen(D16Screen.ENTER);
                        IsVipAction_Set(dispIP, false);
                    }
                    else if (pr && LastIssuedCard_Get(dispIP) != null)
                    {
                        // A pending ticket means its car has driven through: ACTION_ENTERED is
                        // logged with zero due money and the pending card is cleared so later
                        // loop-clears do not log it again.
                        SQLiteActionProvider p = new SQLiteActionProvider();
                        ActionNode actionNode = new ActionNode();
                        actionNode.card = LastIssuedCard_Get(dispIP).card;
                        actionNode.action = ActionNode.ACTION_ENTERED;
                        actionNode.due_money = 0;
                        p.AddOrUpdate(actionNode, BizObject.CurrentUser);
                        LastIssuedCard_Set(dispIP, null);
                        SDK.CloseBarrier(dispIP);
                        AllowIssueTicket_Set(dispIP, false);
                        if (Dispenser.OnBarrierEntered != null)
                            Timeout.SetAsync(25, param =>
                            {
                                Dispenser.OnBarrierEntered(param as string);
                                return 0;
                            }, $"{actionNode.card}");
                        UpdateScreen(D16Screen.ENTER);
                    }
                    else if (pr)
                    {
                        // No member passage and no pending ticket, for example a car that backed
                        // off or left through an exit, so the barrier only closes.
                        SDK.CloseBarrier(dispIP);
                        UpdateScreen(D16Screen.ENTER);
                    }
                }
            }
        }

        /// <summary>
        /// Queues a screen message for OnUpdateScreen, sending an empty string in place of null.
        /// </summary>
        public static void UpdateScreen(string msg)
        {
            if (Dispenser.OnUpdateScreen != null)
                Timeout.SetAsync(25, param =>
                {
                    Dispenser.OnUpdateScreen(param as string);
                    return 0;
                }, msg ?? "");
        }

        /// <summary>
        /// Treats a plate read at the loop as a member pass. An active member whose access matches
        /// enters only if their last action was not ACTION_ENTERED, and exits only if it was not
        /// ACTION_EXITED. Either way the barrier opens, the card and action are stored and
        /// isVipAction is set. The flag is reset first so no earlier car's flag survives.
        /// </summary>
        private static void ProcessVIP(API.IO_STATE_MSG p_io_state_msg, bool isEntranceGate)
        {
            string dispIP = Common.ipStr(p_io_state_msg.ControllerIP);
            IsVipAction_Set(dispIP, false);
            CardNode cardNode = new CardNode(p_io_state_msg);
            cardNode.plate = Plate.ReadPlateNumber(cardNode);
            SQLiteMemberProvider p = new SQLiteMemberProvider();
            MemberNode memberNode = p.GetMemberByPlate(cardNode.plate);
            if (!memberNode.IsNew && IsActiveMember(memberNode) && memberNode.HasAccess(cardNode))
            {
                // The car is stored under the member's card number so the last-action checks on
                // plate and card reads share one history.
                cardNode.card = memberNode.card;
                SQLiteCardProvider card = new SQLiteCardProvider();
                SQLiteActionProvider action = new SQLiteActionProvider();
                ActionNode actionNode;
                if (isEntranceGate)
                {
                    if (action.CardLastAction(cardNode) == ActionNode.ACTION_ENTERED)
                    {
                        SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.CANT_ENTER_SUBS_TWICE }));
                    }
                    else
                    {
                        IsVipAction_Set(dispIP, true);
                        SDK.OpenBarrier(dispIP, false);
                        card.AddOrUpdateCard(cardNode, BizObject.CurrentUser);
                        actionNode = new ActionNode(cardNode.card, ActionNode.ACTION_ENTERED);
                        action.AddOrUpdate(actionNode, BizObject.CurrentUser);
                        if (OnSubscriber != null)
                            Timeout.SetAsync(25, param =>
                            {
                                OnSubscriber(param as string);
                                return 0;
                            }, $"{cardNode.card} enter");
                        UpdateScreen(D16Screen.ENTER);
                    }
                }
                else
                {
                    if (action.CardLastAction(cardNode) == ActionNode.ACTION_EXITED)
                    {
                        SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.CANT_LEAVE_SUBS_TWICE }));
                    }
                    else
                    {
                        // can exit at any time without payment
                        IsVipAction_Set(dispIP, true);
                        // Passing true opens in the exit direction, matching the card-based exit
                        // in ProcessExitCardNumber.
                        SDK.OpenBarrier(dispIP, true);
                        card.AddOrUpdateCard(cardNode, BizObject.CurrentUser);
                        actionNode = new ActionNode(cardNode.card, ActionNode.ACTION_EXITED);
                        action.AddOrUpdate(actionNode, BizObject.CurrentUser);

                        if (OnSubscriber != null)
                            Timeout.SetAsync(25, param =>
                            {
                                OnSubscriber(param as string);
                                return 0;
                            }, $"{cardNode.card} exit");
                        UpdateScreen(D16Screen.ENTER);
                    }
                }
            }
        }

        /// <summary>
        /// A controller that has sent no IO message yet has no stored direction and is treated as
        /// an entrance.
        /// </summary>
        public static void ProcessCardNumber(ref API.CARD_NUMBER_MSG p_card_msg)
        {
            // TRUE == gateEnter
            bool gateEnter = true;
            if (!gateDirection.TryGetValue(Common.ipStr(p_card_msg.ControllerIP), out gateEnter))
                gateEnter = true;
            // Gate entrance
            if (gateEnter)
                Dispenser.ProcessEntranceCardNumber(ref p_card_msg);
            else
                Dispenser.ProcessExitCardNumber(ref p_card_msg);
        }

        /// <summary>
        /// Entrance card read: only accepted after a car has been seen on the loop. Active members
        /// with access enter unless their last action was already an entry; anyone else only hears
        /// voices.
        /// </summary>
        public static void ProcessEntranceCardNumber(ref API.CARD_NUMBER_MSG p_card_msg)
        {
            string dispIP = Common.ipStr(p_card_msg.ControllerIP);
            API.CARD_NUMBER_MSG cardMsg = p_card_msg;
            uint id = 0;
            // The four ID bytes are little-endian: CardID bytes 0x01, 0x02, 0x03, 0x04 give
            // 0x04030201.
            id = (uint)cardMsg.CardID[3] << 24;
            id |= (uint)cardMsg.CardID[2] << 16;
            id |= (uint)cardMsg.CardID[1] << 8;
            id |= (uint)cardMsg.CardID[0];
            if (!AllowIssueTicket_Get(dispIP))
            {
                // do not action
                // permission not given to open barrier
                SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.FULL }));
            }
            else
            {
                SQLiteActionProvider am = new SQLiteActionProvider();
                SQLiteCardProvider ca = new SQLiteCardProvider();
                SQLiteMemberProvider mp = new SQLiteMemberProvider();
                MemberNode memberNode = mp.GetMemberByCard(id);
                if (IsActiveMember(memberNode))
                {
                    CardNode cardNode = new CardNode();
                    cardNode.ip = Common.ipStr(cardMsg.ControllerIP);
                    cardNode.card = id;
                    cardNode.sequence = cardMsg.CommandSeq;
                    cardNode.machine = cardMsg.ReaderID;
                    cardNode.plate = Plate.ReadPlateNumber(cardNode);
                    // The plate read at this moment must match the member's access, otherwise
                    // PLATE_NOT_FOUND plays and nothing is stored.
                    if (!memberNode.HasAccess(cardNode))
                    {
                        SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.PLATE_NOT_FOUND }));
                        return;
                    }
                    else if (am.CardLastAction(cardNode) == ActionNode.ACTION_ENTERED)
                    {
                        // cannot re-enter twice, must exit first
                        SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.CANT_ENTER_SUBS_TWICE }));
                    }
                    else
                    {
                        SDK.OpenBarrier(dispIP, false);
                        ca.AddOrUpdateCard(cardNode, BizObject.CurrentUser);
                        ActionNode actionNode = new ActionNode(cardNode.card, ActionNode.ACTION_ENTERED);
                        am.AddOrUpdate(actionNode, BizObject.CurrentUser);
                        if (OnSubscriber != null)
                            Timeout.SetAsync(25, param =>
                            {
                                OnSubscriber(param as string);
                                return 0;
                            }, $"{cardNode.card} enter");
                        UpdateScreen(D16Screen.ENTER);
                    }
                }
                else
                {
                    // Known members who are not active hear the card expiry and charge voices
                    // before the visitor messages.
                    if (!memberNode.IsNew)
                    {
                        SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)VOICE.card_expiry, (byte)VOICE.charge }));
                    }
                    // A non-member's voice depends on the pending ticket: none gives a visitor
                    // welcome, a card equal to the printed ticket gives DONE, and any other card
                    // gives FULL.
                    if (LastIssuedCard_Get(dispIP) is null)
                    {
                        SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.VISITOR_WLCM_G }));
                    }
                    else if (LastIssuedCard_Get(dispIP).card == id)
                    {
                        SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.DONE }));
                    }
                    else
                    {
                        SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.FULL }));
                    }
                }
            }
        }

        /// <summary>
        /// Occupancy counts tickets inside plus every active member, whether or not those members
        /// are parked; the total is compared with D16Screen.config.total before a ticket is
        /// printed.
        /// </summary>
        public static int GetOccupiedPlaces()
        {
            SQLiteActionProvider action = new SQLiteActionProvider();
            int tickets = action.HowManyTicketsInside();
            SQLiteCreditProvider credit = new SQLiteCreditProvider();
            int members = credit.HowManyActiveMembers();
            return tickets + members;
        }

        /// <summary>
        /// Active means a stored member whose card has a lump-sum credit that reports IsActive; a
        /// new member or a missing credit gives false.
        /// </summary>
        private static bool IsActiveMember(MemberNode member)
        {
            if (member.IsNew)
                return false;
            SQLiteCreditProvider credit = new SQLiteCreditProvider();
            CreditNode creditNode = credit.GetLampsumCreditOfCard(member.card);
            return !(creditNode is null) && creditNode.IsActive;
        }

        /// <summary>
        /// Exit card read, needing no loop permission. A stored member must be active, match by
        /// plate and not have exited already. A visitor card must be stored with a last action of
        /// ACTION_REGISTERED, while ACTION_EXITED plays CANT_LEAVE_TWICE and any other action plays
        /// INVALID_CARD.
        /// </summary>
        public static void ProcessExitCardNumber(ref API.CARD_NUMBER_MSG p_card_msg)
        {
            string dispIP = Common.ipStr(p_card_msg.ControllerIP);
            API.CARD_NUMBER_MSG cardMsg = p_card_msg;
            uint id = 0;
            id = (uint)cardMsg.CardID[3] << 24;
            id |= (uint)cardMsg.CardID[2] << 16;
            id |= (uint)cardMsg.CardID[1] << 8;
            id |= (uint)cardMsg.CardID[0];
            SQLiteCardProvider cardProvider = new SQLiteCardProvider();
            SQLiteActionProvider action = new SQLiteActionProvider();
            SQLiteMemberProvider mp = new SQLiteMemberProvider();
            MemberNode memberNode = mp.GetMemberByCard(id);
            if (!memberNode.IsNew)
            {
                if (!IsActiveMember(memberNode))
                {
                    SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.GOODBYE }));
                }
                else
                {
                    CardNode cardNode = new CardNode();
                    cardNode.ip = Common.ipStr(cardMsg.ControllerIP);
                    cardNode.card = id;
                    cardNode.sequence = cardMsg.CommandSeq;
                    cardNode.machine = cardMsg.ReaderID;
                    cardNode.plate = Plate.ReadPlateNumber(cardNode);
                    if (!memberNode.HasAccess(cardNode))
                    {
                        // Both voices go in one call, so the plate message is followed by the
                        // visitor greeting.
                        SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.PLATE_NOT_FOUND, (byte)Voice.VISITOR_WLCM_G }));
                        return;
                    }
                    else if (action.CardLastAction(cardNode) == ActionNode.ACTION_EXITED)
                    {
                        // cannot re-exit twice, must enter first
                        SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.CANT_LEAVE_SUBS_TWICE }));
                    }
                    else
                    {
                        // can exit at any time without payment
                        SDK.OpenBarrier(dispIP, true);
                        cardProvider.AddOrUpdateCard(cardNode, BizObject.CurrentUser);
                        ActionNode actionNode = new ActionNode(cardNode.card, ActionNode.ACTION_EXITED);
                        action.AddOrUpdate(actionNode, BizObject.CurrentUser);

                        if (OnSubscriber != null)
                            Timeout.SetAsync(25, param =>
                            {
                                OnSubscriber(param as string);
                                return 0;
                            }, $"{cardNode.card} exit");
                    }
                }
            }
            else
            {
                // Null and IsNew both count as an unknown card and only get the goodbye voice.
                CardNode cardNode = cardProvider.GetCardByID(id);
                if (cardNode == null || cardNode.IsNew)
                {
                    SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.GOODBYE }));
                }
                else
                {
                    int action_type = action.CardLastAction(cardNode);
                    if (action_type == ActionNode.ACTION_EXITED)
                    {
                        // cannot re-exit twice, must enter first
                        SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.CANT_LEAVE_TWICE }));
                    }
                    else if (action_type != ActionNode.ACTION_REGISTERED)
                    {
                        SDK.PlayVoice(dispIP, new List<byte>(new byte[] { (byte)Voice.INVALID_CARD }));
                    }
                    else
                    {
                        // After the barrier opens, ACTION_EXITED is stored, both the collected and
                        // exit listeners get the card number, and the screen switches to its exit
                        // message.
                        SDK.OpenBarrier(dispIP, true);
                        cardProvider.AddOrUpdateCard(cardNode, BizObject.CurrentUser);
                        ActionNode actionNode = new ActionNode(cardNode.card, ActionNode.ACTION_EXITED);
                        action.AddOrUpdate(actionNode, BizObject.CurrentUser);

                        if (Dispenser.OnTicketCollected != null)
                            Timeout.SetAsync(25, param =>
                            {
                                Dispenser.OnTicketCollected(param as string);
                                return 0;
                            }, $"{cardNode.card}");
                        if (Dispenser.OnBarrierExit != null)
                            Timeout.SetAsync(25, param =>
                            {
                                Dispenser.OnBarrierExit(param as string);
                                return 0;
                            }, $"{cardNode.card}");
                        UpdateScreen(D16Screen.EXIT);
                    }
                }
            }
        }

        public static void ProcessIcCard(ref API.IC_CARD_MSG p_ic_card_msg)
        {
            // partial implementation
            API.IC_CARD_MSG cardMsg = p_ic_card_msg;
            string dispIP = Common.ipStr(cardMsg.ControllerIP);
            int data = 0;
            data = (int)cardMsg.CardID[3] << 24;
            data |= (int)cardMsg.CardID[2] << 16;
            data |= (int)cardMsg.CardID[1] << 8;
            data |= (int)cardMsg.CardID[0];
            string s0 = string.Format("{0:G}", data);
            string s1 = $"{cardMsg.CommandSeq}";
            string s2 = $"{cardMsg.ReaderID}";
            string s3 = $"{cardMsg.ReadState}";
            string s4 = $"{cardMsg.SectorNum}";
            string s5 = "";
            for (int i = 0; i < cardMsg.SectorData.Length; i++)
            {
                s5 += cardMsg.SectorData[i];
            }
        }
    }
}
