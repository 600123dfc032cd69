/*
 * Handles each text command that arrives on an agent WebSocket session. Process parses the message
 * into a PMSProtocol and handles login itself. For every other command it checks the auth token
 * and passes verified commands to Exec, whose switch forwards most of them to the cashier handler
 * and sends the result back through handler.Confirm. Verified users are kept in
 * verifiedClientsDic, keyed by session ID, which ties each user node to its session. The On* hooks
 * and OnLicenseVerify use that dictionary to push server-side events from background tasks, after
 * first dropping entries that timed out or whose socket is no longer open.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Configuration;
using WebSocketSharp;

using PMS105CL;
using PMS105CL.Provider;
using PMS105CL.Provider.Nodes;

namespace PMS105Agent.SVC_CODE
{
    class WSSessionCmds
    {
        /// <summary>
        /// Replies go out only through handler.Confirm, and the method returns nothing. rslt
        /// collects the text written to the audit log at the end. Login is the exception: it
        /// returns early, so it writes no Result line.
        /// </summary>
        public static void Process(WSSession handler, string message)
        {
            PMSProtocol protocol = PMSProtocol.Analyze(message);
            string rslt = "";

            // toks stays null unless the log loud form matches, so the general space split below
            // covers every other command.
            string[] toks = null;
            string logLoudCmd = "log loud ";
            // The log loud form is matched case-insensitively. It is kept as exactly three tokens
            // so the message text can keep its spaces, which a plain split would break apart.
            if (protocol.command.ToLower().StartsWith(logLoudCmd))
            {
                // Example: for "log loud warn disk full", the appended space guarantees IndexOf
                // finds a space at index 13, so dir takes length 13-9=4 and becomes "warn".
                string dir = protocol.command.Substring(logLoudCmd.Length, ((protocol.command + " ").IndexOf(' ', logLoudCmd.Length) - logLoudCmd.Length));
                // Continuing the example: the length 23 is greater than 9+4, so msg is the
                // substring from index 14, "disk full". For "log loud warn" alone the length is
                // 13, which is not greater, so msg is empty.
                string msg = (protocol.command.Length > logLoudCmd.Length + dir.Length ? protocol.command.Substring(logLoudCmd.Length + dir.Length + 1) : "");
                toks = new string[] { "logloud", dir, msg };
            }

            toks = toks ?? protocol.command.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // An empty or all-space command gives no tokens, so command becomes empty.
            string command = (toks.Length > 0 ? toks[0] : "");
            // user stays empty until the token is verified, so audit lines for unverified requests
            // carry no user name.
            string user = "";


            if (command.ToLower().Equals("login"))
            {
                // Only the command and the user name are logged; the password token is left out of
                // the audit log.
                SimpleLog.Log("WS" + user + ".Command(" + string.Join(" ", toks.Take(2)) + ")", SimpleLog.Severity.Audit);

                // A login with any other token count gets no reply at all.
                if (toks.Length == 3)
                {
                    var usrProvider = new PMS105CL.Provider.SQLiteUserProvider();
                    UserNode node = null;
                    // On success the token text holds the credential plus the license activation
                    // flag. On failure rslt is empty and node stays null, so the client gets an
                    // empty authtoken and an empty permissions response.
                    rslt = (usrProvider.Login(toks[1], toks[2], out node) ? $"authtoken:{node?.Credential} {PMSLicense.IsActivated}" : "");

                    protocol.command = "login";
                    protocol.authtoken = rslt;
                    protocol.response = $"{node?.Permissions}";
                    handler.Confirm(protocol.Message);
                }

                return;
            }

            if (!string.IsNullOrEmpty(protocol.authtoken))
            {
                // The node is rebuilt from the token text on every command, and VerifyLogin
                // decides whether that token is still valid.
                var node = new UserNode(protocol.authtoken);
                var usrProvider = new PMS105CL.Provider.SQLiteUserProvider();

                if (usrProvider.VerifyLogin(node))
                {
                    user = ".User(" + node.UserName + ")";
                    SimpleLog.Log("WS" + user + ".Command(" + protocol.command + ")", SimpleLog.Severity.Audit);

                    // Entries are keyed by the session ID string, so one session holds at most one
                    // user node.
                    if (!verifiedClientsDic.ContainsKey(handler.ID.ToString()))
                    {
                        node.WSSessionHandler = handler;
                        verifiedClientsDic.TryAdd(handler.ID.ToString(), node);
                    }
                    else
                    {
                        node.WSSessionHandler = handler;
                        // The fresh node replaces the stored one, but it inherits the
                        // isActiveClient flag set by an earlier state command. This keeps the
                        // session on the Distribute list across later commands.
                        node.isActiveClient = verifiedClientsDic[handler.ID.ToString()].isActiveClient;
                        verifiedClientsDic[handler.ID.ToString()] = node;
                    }

                    // Every verified reply carries the current credential and license flag, in the
                    // same format as the login reply.
                    protocol.authtoken = string.Format("authtoken:{0} {1}", node.Credential, PMSLicense.IsActivated);
                    protocol.command = command;
                    Exec(ref rslt, ref command, ref toks, handler, node, protocol);
                }
                else
                {
                    SimpleLog.Log("WS" + user + ".Command(" + protocol.command + ")", SimpleLog.Severity.Audit);
                    // A token that no longer verifies gets a relogin reply with the authtoken
                    // cleared.
                    rslt = "relogin:";
                    protocol.command = "relogin";
                    protocol.authtoken = "";
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                }
            }
            else
            {
                SimpleLog.Log("WS" + user + ".Command(" + protocol.command + ")", SimpleLog.Severity.Audit);
                // Requests without any token get a "missing" reply and never reach Exec.
                rslt = "missing authtoken";
                protocol.command = "missing";
                protocol.response = rslt;
                handler.Confirm(protocol.Message);
            }

            // Long results are cut for the log. A 500-character result logs only its first 128
            // characters, while shorter results are logged whole.
            SimpleLog.Log("WS" + user + ".Result(" + rslt.Substring(0,Math.Min(128,rslt.Length)) + ")", SimpleLog.Severity.Audit);
        }
        /// <summary>
        /// Entered with rslt empty, because Process assigns it only on the login path, which
        /// returns early. Each replying case sets protocol.response and calls Confirm itself, while
        /// log, logloud and verify send nothing back. Arguments are read by position from args, so
        /// a command missing one throws out of Exec before any reply is sent.
        /// </summary>
        public static void Exec(ref string rslt, ref string command, ref string[] args, WSSession handler, UserNode authUser, PMSProtocol protocol)
        {
            // Only the command name is lowercased, so command names are case-insensitive but their
            // arguments are compared and passed exactly as sent.
            var cmd = command.ToLower();
            switch (cmd)
            {
                case "help":
                    rslt = PMS105CL.Properties.Resources.cli_help;
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "log":
                    // "log server enable" sets the flag to true and "log server disable" sets it
                    // to false. Any other third token, or different casing, leaves the flag
                    // unchanged.
                    if (args.Length > 2 && args[1] == "server")
                        WSSession.enableAgentBroadcastLog = (args[2] == "enable" ? true : (args[2] == "disable" ? false : WSSession.enableAgentBroadcastLog));
                    break;
                case "logloud":
                    // args[2] is the message text split off in Process; the direction token in
                    // args[1] is not used here.
                    WSSessionLog.Broadcast(args[2]);
                    break;
                case "state":
                    // Marks this user node as active so that Distribute includes its session. The
                    // flag survives later commands because Process copies it onto each new node.
                    authUser.isActiveClient = true;
                    rslt = "ok";
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "verify":
                    // No reply is sent from this case.
                    PMSLicense.Verify();
                    break;
                case "license":
                    // The reply has the form license:<approved>:<request>, joined with colons.
                    rslt = "license:" + PMSLicense.LicenseApproved + ":" + PMSLicense.LicenseFactory.LicenseRequest;
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "activate":
                    var licenseString = args[1];
                    rslt = Program.Agent.Server.CashierHandler.ActivateLicense(licenseString, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "cashier":
                    var ticket = args[1];
                    var step = args[2];
                    rslt = Program.Agent.Server.CashierHandler.Cashier(authUser, ticket, step);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "paycashier":
                    var payTicket = args[1];
                    var payAmount = args[2];
                    var payFin = args[3];
                    var payFinReason = args[4];
                    rslt = Program.Agent.Server.CashierHandler.PayCashier(payTicket, payAmount, payFin, payFinReason, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "refundcashier":
                    var refundTicket = args[1];
                    var refundAmount = args[2];
                    rslt = Program.Agent.Server.CashierHandler.RefundCashier(refundTicket, refundAmount, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "insiders":
                    rslt = Program.Agent.Server.CashierHandler.Insiders(authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "getmember":
                    rslt = Program.Agent.Server.CashierHandler.GetMember(protocol.request, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "savemember":
                    rslt = Program.Agent.Server.CashierHandler.SaveMember(protocol.request, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "getusers":
                    rslt = Program.Agent.Server.CashierHandler.GetUsers(authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "getuser":
                    rslt = Program.Agent.Server.CashierHandler.GetUser(protocol.request, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "saveuser":
                    rslt = Program.Agent.Server.CashierHandler.SaveUser(protocol.request, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "is_reserved_intersected":
                    rslt = Program.Agent.Server.CashierHandler.IsReservedIntersected(protocol.request, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "getrcards":
                    rslt = Program.Agent.Server.CashierHandler.GetReservedCards(authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "getrcard":
                    var crid = args[1];
                    // The card id must parse as uint; otherwise uint.Parse throws and no reply is
                    // sent.
                    rslt = Program.Agent.Server.CashierHandler.GetReservedCard(uint.Parse(crid), authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "savercard":
                    rslt = Program.Agent.Server.CashierHandler.SaveReservedCard(protocol.request, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "getmembers":
                    rslt = Program.Agent.Server.CashierHandler.GetMembers(authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "getcredits":
                    var memberCard = args[1];
                    rslt = Program.Agent.Server.CashierHandler.GetCredits(uint.Parse(memberCard), authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "get_card_payments":
                    var crd = args[1];
                    rslt = Program.Agent.Server.CashierHandler.GetCardPayments(uint.Parse(crd), authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "get_credit_payments":
                    var creditId = args[1];
                    // The credit id is parsed as long, unlike the uint card ids above.
                    rslt = Program.Agent.Server.CashierHandler.GetCreditPayments(long.Parse(creditId), authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "savecredit":
                    rslt = Program.Agent.Server.CashierHandler.SaveCredit(protocol.request, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "paycredit":
                    var amount = args[1];
                    // double.Parse uses the current culture, so the decimal separator in amount
                    // must match the host's settings.
                    rslt = Program.Agent.Server.CashierHandler.PayCredit(protocol.request, double.Parse(amount), authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "ticket_history":
                    int days;
                    // A missing or non-numeric day count falls back to 1. For example,
                    // "ticket_history 7" gives 7 days and "ticket_history abc" gives 1.
                    if (args.Length < 2 || !int.TryParse(args[1], out days))
                        days = 1;
                    rslt = Program.Agent.Server.CashierHandler.TicketHistory(days, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "member_history":
                    int memberDays;
                    // Same fallback as ticket_history: a missing or unparsable count means one
                    // day.
                    if (args.Length < 2 || !int.TryParse(args[1], out memberDays))
                        memberDays = 1;
                    rslt = Program.Agent.Server.CashierHandler.MemberHistory(memberDays, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "ticket":
                    var ticketId = args[1];
                    rslt = Program.Agent.Server.CashierHandler.Ticket(ticketId, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "print":
                    var printTicket = args[1];
                    var printCtrlIP = args[2];
                    rslt = Program.Agent.Server.CashierHandler.PrintTicket(printTicket, printCtrlIP, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "openbarrier":
                    var barrierAddr = args[1];
                    rslt = Program.Agent.Server.CashierHandler.OpenBarrier(barrierAddr, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "closebarrier":
                    var cbarrierAddr = args[1];
                    rslt = Program.Agent.Server.CashierHandler.CloseBarrier(cbarrierAddr, authUser);
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "reconfig":
                    // RefreshSection makes the next AppSettings read go back to the config file,
                    // so Restart sees values edited on disk.
                    ConfigurationManager.RefreshSection("appSettings");
                    Program.Agent.Restart();
                    // rslt is still empty here, so the reply carries an empty response.
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "refresh":
                    ConfigurationManager.RefreshSection("appSettings");
                    // Because rslt starts empty, the response is exactly what Refresh returns.
                    rslt += Program.Agent.Refresh();
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "setconfigs":
                    rslt = Configs.set(protocol.request);
                    protocol.response = rslt;
                    // The client is answered before the settings are saved and the dispenser
                    // screen is told about the change.
                    handler.Confirm(protocol.Message);
                    Configs.Save();
                    Dispenser.UpdateScreen("configured");
                    break;
                case "updatescreen":
                    rslt = "ok";
                    Dispenser.UpdateScreen("refresh");
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                case "getconfigs":
                    rslt = Configs.get();
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
                default:
                    // For example, "foo" replies "foo is a wrong command.", and an empty command
                    // replies " is a wrong command.".
                    rslt = command + " is a wrong command.";
                    protocol.response = rslt;
                    handler.Confirm(protocol.Message);
                    break;
            }//switch
        }
        /// <summary>
        /// Shared by session threads and the background broadcast tasks, hence the concurrent
        /// dictionary.
        /// </summary>
        public static ConcurrentDictionary<string, UserNode> verifiedClientsDic = new ConcurrentDictionary<string, UserNode>();
        /// <summary>
        /// Removes users whose node reports a timeout or whose session socket is no longer Open, so
        /// broadcasts skip dead sessions.
        /// </summary>
        private static void CleanTimedoutSessions()
        {
            var noResponseMsg = new PMSProtocol(PMSProtocol.PERMINANTE_SESSION_OF_AGENT);
            noResponseMsg.command = "relogin";
            noResponseMsg.response = "";
            // ToArray takes a snapshot first, so entries can be removed while walking the matches.
            foreach (var keyvalue in verifiedClientsDic.Where(item => item.Value.IsTimedout || ((WSSession)item.Value.WSSessionHandler).State != WebSocketState.Open).ToArray())
            {
                verifiedClientsDic.TryRemove(keyvalue.Key, out _);
            }

        }

        /// <summary>
        /// Sends the license state to every verified session, whether or not it has sent state, on
        /// a thread-pool task so the caller is not held up.
        /// </summary>
        public static void OnLicenseVerify(bool isActive)
        {
            Task.Run(() =>
            {
                CleanTimedoutSessions();

                var protocol = new PMSProtocol(PMSProtocol.PERMINANTE_SESSION_OF_AGENT);
                protocol.command = "verify";
                protocol.response = $"{PMSLicense.IsActivated}";

                foreach (var verfUserKv in verifiedClientsDic)
                {
                    var session = (WSSession)verfUserKv.Value.WSSessionHandler;
                    session.Confirm(protocol.Message);
                }
            });
        }

        /// <summary>
        /// Pushes an event only to sessions that announced themselves with the state command, after
        /// cleaning out stale entries. It runs on a thread-pool task.
        /// </summary>
        private static void Distribute(string cmd, string msg)
        {
            Task.Run(() =>
            {
                CleanTimedoutSessions();

                // One protocol object is reused for every recipient, with its command and response
                // set before each send.
                var protocol = new PMSProtocol(PMSProtocol.PERMINANTE_SESSION_OF_AGENT);
                foreach (var verfUserKv in verifiedClientsDic)
                {
                    var client = verfUserKv.Value;
                    var session = (WSSession)client.WSSessionHandler;
                    if (client.isActiveClient)
                    {
                        protocol.command = cmd;
                        protocol.response = msg;
                        session.Confirm(protocol.Message);
                    }

                }
            });
        }

        /// <summary>
        /// Each hook below forwards its message under a fixed event name: loop, member, issued,
        /// enter, collect or exit.
        /// </summary>
        public static void OnLoopDetected(string msg)
        {
            Distribute("loop", msg);
        }

        internal static void OnSubscriber(string msg)
        {
            Distribute("member", msg);
        }

        internal static void OnTicketIssued(string msg)
        {
            Distribute("issued", msg);
        }

        internal static void OnBarrierEntered(string msg)
        {
            Distribute("enter", msg);
        }
        internal static void OnTicketCollected(string msg)
        {
            Distribute("collect", msg);
        }
        internal static void OnBarrierExit(string msg)
        {
            Distribute("exit", msg);
        }
    }
}
