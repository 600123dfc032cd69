/*
 * Serves the cashier and administration requests of the agent. Each public method takes the
 * request fields plus the authenticated user, reads or writes through the SQLite providers, and
 * returns a JSON string or a short status word. A ticket's state comes from the code of its latest
 * action (enter, pay, exit, refund). That state decides whether a payment or refund is accepted
 * and where the due amount is read from. PayCashier and RefundCashier each write an action row and
 * then adjust the card's last credit, so the action log and credit balance change together.
 */
using System.Collections.Generic;
using System.Globalization;

using WebSocketSharp;

using PMS105CL;
using PMS105CL.Provider;
using PMS105CL.Provider.DAL;
using PMS105CL.Provider.Nodes;


namespace PMS105Agent.SVC_CODE
{
    /// <summary>
    /// Holds no instance state; every method creates its own providers, so calls do not depend on
    /// each other or on call order.
    /// </summary>
    public class WSCashierHandler
    {
        /// <summary>
        /// Action codes stored in action rows and compared with CardLastAction results; any other
        /// code falls to the default branches below.
        /// </summary>
        private const byte ACTION_ENTER = 1;
        private const byte ACTION_PAY = 2;
        private const byte ACTION_EXIT = 3;
        private const byte ACTION_REFUND = 5;

        /// <summary>
        /// Fills only the csvRecs list with the CSV form of each member in the provider's history
        /// for the given period.
        /// </summary>
        public string MemberHistory(int period, UserNode authUser)
        {
            List<MemberNode> result = new SQLiteMemberProvider().GetMemberHistory(period);
            MembersNode mb = new MembersNode();
            foreach (MemberNode m in result)
                mb.csvRecs.Add(m.GetCsvMemberVersion());
            return mb.JsonStringfy();
        }
        /// <summary>
        /// Folds the action list into one CSV line per ticket visit. The first action seen for a
        /// card opens a line, and later enter, pay and exit actions stamp their times onto it. Exit
        /// removes the card from tsMap, so a later action for the same card opens a new line. For
        /// example, card 5 with enter, pay, exit, enter yields two lines. Lines are emitted in the
        /// order their first action appears in the result.
        /// </summary>
        public string TicketHistory(int period, UserNode authUser)
        {
            // Labels indexed by finReason; any value outside 0..2 uses index 0, so finReason 7
            // gives reason[0].
            string[] reason = new string[] { " ", "مبيت", "مفقود" };
            List<ActionNode> result = new SQLiteActionProvider().GetActionsOffTheLast(period);
            CsvNodes csvNodes = new CsvNodes();
            Dictionary<uint, CsvNode> tsMap = new Dictionary<uint, CsvNode>();
            foreach (ActionNode a in result)
            {
                CsvNode line;
                if (!tsMap.TryGetValue(a.card, out line))
                {
                    line = new CsvNode();
                    line.id = a.disp_id;
                    line.ticket = a.card;
                    line.plate = a.plate;
                    line.amount = a.due_money;
                    line.fin = a.fin;
                    line.finReason = reason[(a.finReason >= 0 && a.finReason <= 2) ? a.finReason : 0];

                    tsMap.Add(a.card, line);
                    csvNodes.lines.Add(line);
                }
                // Overwritten by each action, so a line ends up with the user of the last action
                // applied to it.
                line.username = a.modified_by ?? "";
                switch (a.action)
                {
                    case ACTION_ENTER:
                        line.enter_at = Common.PMS_To_UTC_UnixTimeSeconds(a.modification_date);
                        break;

                    case ACTION_PAY:
                        line.pay_at = Common.PMS_To_UTC_UnixTimeSeconds(a.modification_date);
                        // A pay action replaces the amount and fine taken from the line's first
                        // action with the paid values.
                        line.amount = a.due_money;
                        line.fin = a.fin;
                        line.finReason = reason[(a.finReason >= 0 && a.finReason <= 2) ? a.finReason : 0];
                        break;

                    case ACTION_EXIT:
                        line.exit_at = Common.PMS_To_UTC_UnixTimeSeconds(a.modification_date);
                        tsMap.Remove(a.card);
                        break;
                }
            }
            return csvNodes.JsonStringfy();
        }
        /// <summary>
        /// Clears the members list before filling it, so the result holds only the grid versions of
        /// what the provider returned.
        /// </summary>
        public string GetMembers(UserNode authUser)
        {
            MembersNode ms = new MembersNode();
            List<MemberNode> result = new SQLiteMemberProvider().GetAllMembers();
            ms.members.Clear();
            foreach (MemberNode m in result)
                ms.members.Add(m.GetGVVersion());
            return ms.JsonStringfy();
        }
        public string GetCredits(uint card, UserNode authUser)
        {
            MembersNode creds = new MembersNode();
            List<CreditNode> result = new SQLiteCreditProvider().GetCardCredits(card);
            creds.credits.Clear();
            foreach (CreditNode m in result)
                creds.credits.Add(m.GetGVVersion());
            return creds.JsonStringfy();
        }
        /// <summary>
        /// Card payments and credit payments are built the same way; only the provider query
        /// differs.
        /// </summary>
        public string GetCardPayments(uint card, UserNode authUser)
        {
            MembersNode pmnts = new MembersNode();
            List<PayNode> result = new SQLitePayProvider().GetPaymentsOfCard(card);
            pmnts.payments.Clear();
            foreach (PayNode m in result)
                pmnts.payments.Add(m.GetGVVersion());
            return pmnts.JsonStringfy();
        }
        public string GetCreditPayments(long credit_id, UserNode authUser)
        {
            MembersNode pmnts = new MembersNode();
            List<PayNode> result = new SQLitePayProvider().GetPaymentsOfCredit(credit_id);
            pmnts.payments.Clear();
            foreach (PayNode m in result)
                pmnts.payments.Add(m.GetGVVersion());
            return pmnts.JsonStringfy();
        }
        /// <summary>
        /// uint.Parse throws on a non-numeric or out-of-range ticket; an unknown card returns a
        /// default-constructed CardNode instead of null.
        /// </summary>
        public string Ticket(string ticket, UserNode authUser)
        {
            CardNode cn = new SQLiteCardProvider().GetCardByID(uint.Parse(ticket));
            if (cn != null)
                return cn.JsonStringfy();
            return new CardNode().JsonStringfy();
        }
        /// <summary>
        /// Sends the card number, configured company name, sub name, date, note and url to the
        /// printer at ctrlIP and returns "ok". It returns "none" without printing when the card is
        /// not found.
        /// </summary>
        public string PrintTicket(string ticket, string ctrlIP, UserNode authUser)
        {
            SQLiteCardProvider cp = new SQLiteCardProvider();
            CardNode cn = cp.GetCardByID(uint.Parse(ticket));
            if (cn != null)
            {
                bool isMember = cp.IsMember(cn.card);
                string ticketID = cn.card.ToString();
                string companyName = Dispenser.config.companyName;
                string subName = $"{Dispenser.config.subName}{cn.card}";
                // en-US culture keeps month names in English regardless of the machine's culture.
                var culture = new CultureInfo("en-US");
                // Members print the card's stored creation date converted to local time; other
                // tickets derive the date from the card number via
                // Common.datetime_from_identifier.
                string dTime = isMember ?
                    Common.PMS_LocalTime(cn.creation_date).ToString("MMM dd, yyyy  HH:mm:ss", culture) :
                    Common.datetime_from_identifier(cn.card).ToString("MMM dd, yyyy  HH:mm:ss", culture);
                string note = Dispenser.config.note;
                string url = Dispenser.config.url;
                SDK.PrintTicket(ctrlIP, ticketID, companyName, subName, dTime, note, url);
                return "ok";
            }
            return "none";
        }
        /// <summary>
        /// Builds the cashier-screen view of a ticket. It returns isValid=false as soon as the card
        /// is not found. Otherwise it sets the due amount by last action and adds the card's full
        /// action history, the current insiders and the print fields.
        /// </summary>
        public string Cashier(UserNode authUser, string ticket, string step = "0")
        {
            CashierNode node = new CashierNode();
            node.isValid = false;
            SQLiteCardProvider cp = new SQLiteCardProvider();
            uint id = 0;
            // A non-numeric ticket leaves id at 0, and the lookup still runs with that id and the
            // parsed step.
            try { id = uint.Parse(ticket); } catch { }
            CardNode card = cp.GetCardByID(id, int.Parse(step));
            if (card == null)
                return node.JsonStringfy();
            // From here on, id holds the found card's number rather than the parsed input, and the
            // history query and date below use it.
            id = card.card;
            node.isValid = true;
            node.isPaid = false;
            node.isExit = false;
            node.isMember = cp.IsMember(card.card);
            node.ip = card.ip;
            node.card = card.card;
            node.plate = card.plate;
            node.hours = Common.hours(card.card);
            SQLiteActionProvider ap = new SQLiteActionProvider();
            int last = ap.CardLastAction(card);
            // Entered but unpaid: the cost is computed live from the tariff. Paid or exited:
            // amount and fine come from the last pay action. Refunded: nothing is due and the
            // ticket counts as unpaid again. Any other code: nothing is due.
            if (last == ACTION_ENTER)
            {
                var tc = Tariff.CalcTicketCostByCard(node.card);
                node.due_money = tc.cost;
                node.fin = tc.fin;
                node.finReason = (int)tc.finReason;
            }
            else if (last == ACTION_PAY)
            {
                ActionNode paid = ap.GetCardLastPayAction(card);
                node.due_money = paid.due_money;
                node.fin = paid.fin;
                node.finReason = paid.finReason;
                node.isPaid = true;
            }
            else if (last == ACTION_REFUND)
            {
                node.due_money = 0;
                node.isPaid = false;
            }
            else if (last == ACTION_EXIT)
            {
                ActionNode paid = ap.GetCardLastPayAction(card);
                node.due_money = paid.due_money;
                node.fin = paid.fin;
                node.finReason = paid.finReason;
                node.isExit = true;
            }
            else
                node.due_money = 0;
            node.history = new List<HistoryNode>();
            var actions = ap.GetActionsByCard(id);
            foreach (var a in actions)
            {
                var h = new HistoryNode();
                h.at = Common.PMS_To_UTC_UnixTimeSeconds(a.modification_date);
                // Pay entries append the amount with two decimals; action 2 with due_money 12.5
                // logs the enum name followed by " 12.50".
                string action = a.action == ACTION_PAY ? $" {a.due_money:F2}" : "";
                h.log = $"{(CARD_ARBIC_ACTIONS)a.action}{action}";
                h.fin = a.fin;
                h.finReason = a.finReason;
                node.history.Add(h);
            }
            // Passes the existing action provider so GetInsiders reuses it instead of creating
            // one.
            node.insiders = GetInsiders(authUser, ap);

            var cultureInfo = new CultureInfo("en-US");
            node.companyName = Dispenser.config.companyName;
            node.subName = $"{Dispenser.config.subName}{node.card}";
            node.dateTime = node.isMember ?
                Common.PMS_LocalTime(card.creation_date).ToString("MMM dd, yyyy  HH:mm:ss", cultureInfo) :
                Common.datetime_from_identifier(id).ToString("MMM dd, yyyy  HH:mm:ss", cultureInfo);
            node.note = Dispenser.config.note;
            node.url = Dispenser.config.url;

            return node.JsonStringfy();
        }
        /// <summary>
        /// Records a cashier payment for an entered ticket. It refuses when the tendered amount is
        /// below the live tariff cost, or when the last action is not enter. It then updates the
        /// card's last credit, appends a pay action and, if configured, an exit action.
        /// </summary>
        public string PayCashier(string tkt, string amnt, string fn, string fnReason, UserNode authUser)
        {
            uint card = 0;
            double ammount = 0;
            double fin = 0;
            int finReason = 0;
            // All four fields are parsed in one try, so a failure stops at that field and leaves
            // it and the later ones at zero; a bad amount leaves ammount, fin and finReason at 0,
            // and a bad ticket looks up card 0.
            try {
                card = uint.Parse(tkt);
                ammount = double.Parse(amnt);
                fin = double.Parse(fn);
                finReason = int.Parse(fnReason);
            } catch { }
            CardNode c = new SQLiteCardProvider().GetCardByID(card);
            if (c != null)
            {
                double hours = Common.hours(c.card);
                double dueMoney = Tariff.CalcTicketCostByCard(c.card).cost;
                // With a tariff cost of 15, a tendered 10 is refused; a tendered 20 passes, and 20
                // is recorded on the credit and on the pay action.
                if (dueMoney > ammount)
                    return $"Lower cashier ammount refused ({tkt} {dueMoney}/{ammount})";
                SQLiteActionProvider sa = new SQLiteActionProvider();
                int last = sa.CardLastAction(c);
                // Pay or exit as last action means the ticket was already settled; anything other
                // than enter, such as refund, is also refused.
                if (last == ACTION_PAY || last == ACTION_EXIT)
                    return $"Pay again refused ({tkt} {ammount})";
                else if (last != ACTION_ENTER)
                    return $"Entrance problem of ticket ({tkt} {ammount}), review loop!";
                SQLiteCreditProvider sc = new SQLiteCreditProvider();
                CreditNode cr = sc.GetLastCreditOfCard(card);
                cr.card = card;
                // Integer division truncates before scaling: card 1234 gives (1234 / 10) * 60 =
                // 123 * 60 = 7380.
                cr.start = (card / 10) * 60;
                cr.end = Common.identifier_in_sec();
                cr.due_money = dueMoney;
                cr.paid = ammount;
                sc.AddOrUpdate(cr, authUser);
                // The credit is saved first, then Pay is called with the tariff cost rather than
                // the tendered amount.
                sc.Pay(cr, dueMoney);

                var a = new ActionNode();
                a.card = card;
                a.action = ACTION_PAY;
                a.due_money = ammount;
                a.fin = fin;
                a.finReason = finReason;
                sa.AddOrUpdate(a, authUser);

                // With exitWhenPay set, an exit action with zero amounts follows the payment at
                // once and the screen is told to refresh.
                if (Dispenser.config.exitWhenPay)
                {
                    a = new ActionNode(card, ACTION_EXIT, 0, 0, 0);
                    sa.AddOrUpdate(a, authUser);
                    Dispenser.UpdateScreen("payment");
                }
                return "ok";
            }
            return "invalid";
        }
        public string Insiders(UserNode authUser)
        {
            return GetInsiders(authUser).JsonStringfy();
        }
        /// <summary>
        /// Lists every card the provider reports as inside, each with its current tariff cost and
        /// fine, plus the counts of tickets inside and active members. The optional provider lets
        /// Cashier share its instance; Insiders passes none, so a new one is created.
        /// </summary>
        static private InsidersNode GetInsiders(UserNode authUser, SQLiteActionProvider provider = null)
        {
            if (provider == null)
                provider = new SQLiteActionProvider();
            InsidersNode iNode = new InsidersNode();

            List<ActionNode> result = provider.GetInsiders();
            foreach (ActionNode a in result)
            {
                string action = a.action == ACTION_PAY ? $" {a.due_money:F2}" : "";
                HistoryNode node = new HistoryNode();
                node.at = Common.PMS_To_UTC_UnixTimeSeconds(a.modification_date);
                node.log = $"{(CARD_ARBIC_ACTIONS)a.action}{action}";
                node.card = a.card;
                node.hours = Common.hours(a.card);
                var tc = Tariff.CalcTicketCostByCard(node.card);
                node.due_money = tc.cost;
                node.fin = tc.fin;
                node.finReason = (int)tc.finReason;
                iNode.insiders.Add(node);
            }
            SQLiteCreditProvider sc = new SQLiteCreditProvider();
            iNode.tickets = provider.HowManyTicketsInside();
            iNode.members = sc.HowManyActiveMembers();
            return iNode;
        }
        /// <summary>
        /// A refund is accepted only when the card's latest action is a pay. It appends a refund
        /// action that copies that pay's amount and fine, so a later Cashier call sees code 5 and
        /// reports nothing due. When the card has a stored credit, Pay is applied with the negated
        /// amount, for example -20 after a pay of 20.
        /// </summary>
        public string RefundCashier(string tkt, string amnt, UserNode authUser)
        {
            uint card = 0;
            double ammount = 0;
            try
            {
                card = uint.Parse(tkt);
                ammount = double.Parse(amnt);
            }
            catch { }
            CardNode c = new SQLiteCardProvider().GetCardByID(card);
            if (c != null)
            {
                SQLiteActionProvider sa = new SQLiteActionProvider();
                ActionNode last = sa.GetCardLastAction(c);
                if (last.IsNew || last.action != ACTION_PAY)
                    return $"Unable to refund ({tkt} {ammount})";
                var refund = new ActionNode();
                refund.card = card;
                refund.action = ACTION_REFUND;
                refund.due_money = last.due_money;
                refund.fin = last.fin;
                refund.finReason = last.finReason;
                sa.AddOrUpdate(refund, authUser);
                SQLiteCreditProvider sc = new SQLiteCreditProvider();
                CreditNode cr = sc.GetLastCreditOfCard(card);
                if (!cr.IsNew)
                    sc.Pay(cr, last.due_money*-1);
                return "ok";
            }
            return "invalid";
        }
        /// <summary>
        /// Stores a member only if the card already has a member record, has a reserved-card
        /// record, or exists as a card; otherwise it returns "unknown". The stored record is
        /// updated in place, so fields not copied here keep their values.
        /// </summary>
        public string SaveMember(string jsonMemberBase64, UserNode authUser)
        {
            MemberNode member = jsonMemberBase64.ToNode<MemberNode>();
            SQLiteMemberProvider mp = new SQLiteMemberProvider();
            MemberNode db = mp.GetMemberByCard(member.card);
            if (db.IsNew && new SQLiteReservedCardProvider().GetReservedByCard(member.card).IsNew
                    && (new SQLiteCardProvider().GetCardByID(member.card)?.IsNew ?? true))
                return "unknown";

            db.card = member.card;
            db.first_name = member.first_name;
            db.last_name = member.last_name;
            db.national_id = member.national_id;
            db.address = member.address;
            db.tel = member.tel;
            db.mobile = member.mobile;
            db.plate = member.plate;
            db.access = member.access;
            mp.AddOrUpdate(db, authUser);
            return db.JsonStringfy();
        }
        /// <summary>
        /// Returns "hold_to_pay" while the card's last credit is not marked paid, so a new credit
        /// is stored only after the previous one is settled.
        /// </summary>
        public string SaveCredit(string jsonCreditBase64, UserNode authUser)
        {
            GVCreditNode credit = jsonCreditBase64.ToNode<GVCreditNode>();
            SQLiteCreditProvider cp = new SQLiteCreditProvider();
            if (!cp.GetLastCreditOfCard(credit.card).IsPaid)
                return "hold_to_pay";
            CreditNode db = credit.GetOriginVersion();
            cp.AddOrUpdate(db, authUser);
            return db.GetGVVersion().JsonStringfy();
        }
        /// <summary>
        /// Returns "paid" for an already paid credit. A payment is stored and added to db.paid only
        /// when the stored credit exists and belongs to the same card; otherwise an unsaved empty
        /// payment node is returned.
        /// </summary>
        public string PayCredit(string jsonCreditBase64, double ammount, UserNode authUser)
        {
            GVCreditNode credit = jsonCreditBase64.ToNode<GVCreditNode>();
            SQLiteCreditProvider cp = new SQLiteCreditProvider();
            CreditNode db = cp.GetCreditById(credit.id);
            if (cp.IsCreditPaid(credit.id))
                return "paid";
            PayNode pn = new PayNode();
            if (!db.IsNew && db.card == credit.card)
            {
                pn.credit_id = credit.id;
                pn.card = credit.card;
                pn.ammount = ammount;
                new SQLitePayProvider().AddOrUpdate(pn, authUser);
                db.paid += pn.ammount;
                cp.AddOrUpdate(db, authUser);
            }
            return pn.GetGVVersion().JsonStringfy();
        }
        /// <summary>
        /// An empty request returns a blank MemberNode; a non-empty one is parsed as a card number
        /// and throws if it is not numeric.
        /// </summary>
        internal string GetMember(string request, UserNode authUser)
        {
            MemberNode mb = new MemberNode();
            if (!request.IsNullOrEmpty())
            {
                uint card = uint.Parse(request);
                mb = new SQLiteMemberProvider().GetMemberByCard(card);
            }
            return mb.JsonStringfy();
        }
        internal string GetUser(string request, UserNode authUser)
        {
            UserNode u = new UserNode();
            if (!request.IsNullOrEmpty())
            {
                u = new SQLiteUserProvider().GetUserByName(request);
            }
            return u.JsonStringfy();
        }
        /// <summary>
        /// Forwards the command to the controller at the given IP and reports "ok" without
        /// inspecting any result.
        /// </summary>
        public string OpenBarrier(string ctr_ip, UserNode authUser)
        {
            SDK.OpenBarrier(ctr_ip, false);
            return "ok";
        }
        public string CloseBarrier(string ctr_ip, UserNode authUser)
        {
            SDK.CloseBarrier(ctr_ip);
            return "ok";
        }
        /// --------- mange users
        public string GetUsers(UserNode authUser)
        {
            UsersNode ms = new UsersNode();
            List<UserNode> result = new SQLiteUserProvider().GetAllUsers();
            ms.users.Clear();
            foreach (UserNode m in result)
                ms.users.Add(m.GetGVVersion());
            return ms.JsonStringfy();
        }
        /// <summary>
        /// Loads the user by name and overwrites the editable fields, so saving an existing name
        /// updates that record; the password is copied exactly as received.
        /// </summary>
        public string SaveUser(string jsonUserBase64, UserNode authUser)
        {
            SQLiteUserProvider up = new SQLiteUserProvider();
            UserNode user = jsonUserBase64.ToNode<UserNode>();
            UserNode dbUser = up.GetUserByName(user.UserName);

            dbUser.UserName = user.UserName;
            dbUser.Password = user.Password;
            dbUser.Permissions = user.Permissions;

            dbUser.full_name = user.full_name;
            dbUser.national_id = user.national_id;
            dbUser.address = user.address;
            dbUser.mobile = user.mobile;

            up.AddOrUpdate(dbUser, authUser);

            return dbUser.JsonStringfy();
        }
        /// --------- mange reserved cards
        public string IsReservedIntersected(string jsonReservedCardBase64, UserNode authUser)
        {
            ReservedCardNode rCard = jsonReservedCardBase64.ToNode<ReservedCardNode>();
            bool rIntersect = new SQLiteReservedCardProvider().IsIntersectedWithAny(rCard);
            return $"{rIntersect}";
        }
        public string GetReservedCard(uint card, UserNode authUser)
        {
            ReservedCardNode rc = new SQLiteReservedCardProvider().GetReservedByCard(card);
            return rc.JsonStringfy();
        }
        public string GetReservedCards(UserNode authUser)
        {
            ReservedCardsNode rcMs = new ReservedCardsNode();
            List<ReservedCardNode> result = new SQLiteReservedCardProvider().GetAllReservedCards();
            rcMs.rCards.Clear();
            foreach (ReservedCardNode m in result)
                rcMs.rCards.Add(m.GetGVVersion());
            return rcMs.JsonStringfy();
        }
        /// <summary>
        /// Only the card_from and card_to bounds are copied onto the record fetched by id; other
        /// stored fields keep their values.
        /// </summary>
        public string SaveReservedCard(string jsonReservedCardBase64, UserNode authUser)
        {
            SQLiteReservedCardProvider rp = new SQLiteReservedCardProvider();
            ReservedCardNode rCard = jsonReservedCardBase64.ToNode<ReservedCardNode>();
            ReservedCardNode dbRCard = rp.GetReservedByID(rCard.id);
            dbRCard.card_from = rCard.card_from;
            dbRCard.card_to = rCard.card_to;
            rp.AddOrUpdate(dbRCard, authUser);

            return dbRCard.JsonStringfy();
        }
        /// --------- License
        public string ActivateLicense(string license, UserNode authUser)
        {
            PMSLicense.LicenseApproved = license;
            return "ok";
        }
    }
}
