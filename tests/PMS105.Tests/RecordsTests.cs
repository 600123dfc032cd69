using System;
using System.Linq;
using System.Threading;
using PMS105CL;
using PMS105CL.Provider;
using PMS105CL.Provider.DAL;
using PMS105CL.Provider.Nodes;
using Xunit;

namespace PMS105.Tests
{
    /// <summary>
    /// The records an administrator keeps over /pms: members, users, reserved ranges, credits.
    /// Card numbers 905000000 and up belong to this class.
    /// </summary>
    [Collection("agent")]
    public class RecordsTests
    {
        const uint Base = 905000000;

        /// <summary>Now in credit seconds (since Common.RefrenceTime, local time).</summary>
        static long Now => (long)(DateTime.Now - Common.RefrenceTime).TotalSeconds;

        static string Send(PmsClient c, string command, object node = null) =>
            c.Send(command, node?.JsonStringfy() ?? "").response;

        /// <summary>A reserved range holding just the card, and a member on it.</summary>
        static MemberNode Member(PmsClient c, uint card)
        {
            Send(c, "savercard", new ReservedCardNode { card_from = card, card_to = card });
            return Send(c, "savemember", new MemberNode { card = card, first_name = "Member" }).ToNode<MemberNode>();
        }

        static GVCreditNode Credit(uint card, long start, long end, double due) =>
            new GVCreditNode { card = card, start = start, end = end, due_money = due };

        [Fact]
        public void MemberInAReservedRangeIsSavedOnceAndReadBack()
        {
            using (var c = PmsClient.LoggedIn())
            {
                uint card = Base + 1;
                Send(c, "savercard", new ReservedCardNode { card_from = Base, card_to = Base + 9 });
                var saved = Send(c, "savemember", new MemberNode { card = card, first_name = "Ali", plate = "ABC 123" }).ToNode<MemberNode>();
                var again = Send(c, "savemember", new MemberNode { card = card, first_name = "Omar", plate = "ABC 123" }).ToNode<MemberNode>();
                Assert.False(saved.IsNew);
                Assert.Equal(saved.id, again.id);

                var read = c.Send("getmember", card.ToString()).response.ToNode<MemberNode>();
                Assert.Equal(("Omar", "ABC 123"), (read.first_name, read.plate));
                Assert.Single(Send(c, "getmembers").ToNode<MembersNode>().members, m => m.card == card);
                var csv = Send(c, "member_history 1").ToNode<MembersNode>().csvRecs;
                Assert.Contains(csv, r => r.card == card && r.first_name == "Omar" && r.username == "admin");
            }
        }

        [Fact]
        public void MemberOfAnUnknownCardIsRefusedAndOfAStoredCardKept()
        {
            using (var c = PmsClient.LoggedIn())
            {
                Assert.Equal("unknown", Send(c, "savemember", new MemberNode { card = Base + 100 }));
                Assert.True(c.Send("getmember", (Base + 100).ToString()).response.ToNode<MemberNode>().IsNew);

                new SQLiteCardProvider().AddOrUpdateCard(new CardNode { card = Base + 110 }, BizObject.CurrentUser);
                Assert.False(Send(c, "savemember", new MemberNode { card = Base + 110 }).ToNode<MemberNode>().IsNew);
            }
        }

        static string Token(string password)
        {
            using (var other = new PmsClient())
                return other.Login("records_clerk", password).authtoken;
        }

        [Fact]
        public void SavedUserLogsInWithItsPasswordAndAChangedOneReplacesIt()
        {
            using (var c = PmsClient.LoggedIn())
            {
                var user = new UserNode { UserName = "records_clerk", Password = "first", Permissions = 3, full_name = "Clerk" };
                var saved = Send(c, "saveuser", user).ToNode<UserNode>();
                Assert.False(saved.IsNew);
                saved.modified = false;
                Assert.False(saved.modified);
                Assert.StartsWith("authtoken:", Token("first"));

                user.Password = "second";
                Assert.Equal(saved.id, Send(c, "saveuser", user).ToNode<UserNode>().id);
                Assert.StartsWith("authtoken:", Token("second"));
                Assert.Equal("", Token("first"));

                var read = c.Send("getuser", "records_clerk").response.ToNode<UserNode>();
                Assert.Equal((saved.id, 3L, "Clerk"), (read.id, read.Permissions, read.full_name));
                Assert.Single(Send(c, "getusers").ToNode<UsersNode>().users, u => u.UserName == "records_clerk");
            }
        }

        [Fact]
        public void ReservedRangeIsStoredFoundByACardAndOverlapsAreTold()
        {
            using (var c = PmsClient.LoggedIn())
            {
                var range = Send(c, "savercard", new ReservedCardNode { card_from = Base + 200, card_to = Base + 209 }).ToNode<ReservedCardNode>();
                Assert.False(range.IsNew);
                Assert.Equal(range.id, Send(c, $"getrcard {Base + 205}").ToNode<ReservedCardNode>().id);
                Assert.Single(Send(c, "getrcards").ToNode<ReservedCardsNode>().rCards, r => r.id == range.id);

                Assert.Equal("True", Send(c, "is_reserved_intersected", new ReservedCardNode { card_from = Base + 209, card_to = Base + 220 }));
                Assert.Equal("False", Send(c, "is_reserved_intersected", new ReservedCardNode { card_from = Base + 210, card_to = Base + 220 }));
                Assert.Equal("False", Send(c, "is_reserved_intersected", range));
            }
        }

        [Fact]
        public void CreditIsStoredPaidInPartsAndListed()
        {
            using (var c = PmsClient.LoggedIn())
            {
                uint card = Base + 300;
                Member(c, card);
                var credit = Send(c, "savecredit", Credit(card, Now, Now + 30 * 86400, 100)).ToNode<GVCreditNode>();
                Assert.False(credit.IsNew);
                var pay = Send(c, "paycredit 40", credit).ToNode<PayNode>();
                Assert.Equal((credit.id, card, 40.0), (pay.credit_id, pay.card, pay.ammount));
                Send(c, "paycredit 25", credit);

                var listed = Send(c, $"getcredits {card}").ToNode<MembersNode>().credits.Single();
                Assert.Equal((credit.id, 100.0, 65.0), (listed.id, listed.due_money, listed.paid));
                Assert.Equal(new[] { 40.0, 25.0 }, Send(c, $"get_card_payments {card}").ToNode<MembersNode>().payments.Select(p => p.ammount));
                Assert.Equal(2, Send(c, $"get_credit_payments {credit.id}").ToNode<MembersNode>().payments.Count);
            }
        }

        [Fact]
        public void NewPeriodWaitsForTheLastToBePaidAndAPaidCreditTakesNoMore()
        {
            using (var c = PmsClient.LoggedIn())
            {
                uint card = Base + 400;
                Member(c, card);
                var credit = Send(c, "savecredit", Credit(card, Now, Now + 86400, 50)).ToNode<GVCreditNode>();
                Assert.Equal("hold_to_pay", Send(c, "savecredit", Credit(card, Now + 86400, Now + 2 * 86400, 50)));

                Send(c, "paycredit 50", credit);
                Assert.Equal("paid", Send(c, "paycredit 50", credit));
                Assert.Single(Send(c, $"get_credit_payments {credit.id}").ToNode<MembersNode>().payments);
                Assert.False(Send(c, "savecredit", Credit(card, Now + 86400, Now + 2 * 86400, 50)).ToNode<GVCreditNode>().IsNew);
            }
        }

        [Fact]
        public void ThreePaymentsOfAThirdPayTheCredit()
        {
            using (var c = PmsClient.LoggedIn())
            {
                uint card = Base + 600;
                Member(c, card);
                var credit = Send(c, "savecredit", Credit(card, Now, Now + 86400, 99.90)).ToNode<GVCreditNode>();
                for (int i = 0; i < 3; i++)
                    Send(c, "paycredit 33.30", credit);
                Assert.Equal("paid", Send(c, "paycredit 33.30", credit));
                Assert.False(Send(c, "savecredit", Credit(card, Now + 86400, Now + 2 * 86400, 10)).ToNode<GVCreditNode>().IsNew);
            }
        }

        [Fact]
        public void CardNumbersFrom2Pow31UpAreStoredAndReadBackUnchanged()
        {
            using (var c = PmsClient.LoggedIn())
            {
                const uint card = 3000000050;
                var range = Send(c, "savercard", new ReservedCardNode { card_from = 3000000000, card_to = 3000000099 }).ToNode<ReservedCardNode>();
                Assert.Equal(range.id, Send(c, $"getrcard {card}").ToNode<ReservedCardNode>().id);
                Assert.Single(Send(c, "getrcards").ToNode<ReservedCardsNode>().rCards, r => r.card_from == 3000000000 && r.card_to == 3000000099);

                Assert.Equal(card, Member(c, card).card);
                Assert.Equal(card, c.Send("getmember", card.ToString()).response.ToNode<MemberNode>().card);
                var credit = Send(c, "savecredit", Credit(card, Now, Now + 86400, 10)).ToNode<GVCreditNode>();
                Send(c, "paycredit 10", credit);
                Assert.Equal(card, Send(c, $"getcredits {card}").ToNode<MembersNode>().credits.Single().card);
                Assert.Equal(card, Send(c, $"get_card_payments {card}").ToNode<MembersNode>().payments.Single().card);

                new SQLiteCardProvider().AddOrUpdateCard(new CardNode { card = 4294967295 }, BizObject.CurrentUser);
                Assert.False(new SQLiteCardProvider().GetCardByID(4294967295).IsNew);
            }
        }

        static (int insiders, int occupied) Counts(PmsClient c) =>
            (Send(c, "insiders").ToNode<InsidersNode>().members, Dispenser.GetOccupiedPlaces());

        [Fact]
        public void MemberCountsAsInsideWhileItsPeriodLasts()
        {
            using (var c = PmsClient.LoggedIn())
            {
                uint card = Base + 500;
                Member(c, card);
                var before = Counts(c);
                long end = Now + 3;
                Send(c, "savecredit", Credit(card, Now - 60, end, 0));
                Assert.Equal((before.insiders + 1, before.occupied + 1), Counts(c));

                while (Now <= end)
                    Thread.Sleep(250);
                Assert.Equal(before, Counts(c));
            }
        }

        [Fact]
        public void PeriodThatEndedOrHasNotBegunIsNotActive()
        {
            using (var c = PmsClient.LoggedIn())
            {
                uint card = Base + 600;
                Member(c, card);
                var before = Counts(c);
                Send(c, "savecredit", Credit(card, Now - 7200, Now - 3600, 0));
                Send(c, "savecredit", Credit(card, Now + 3600, Now + 7200, 0));
                Assert.Equal(2, Send(c, $"getcredits {card}").ToNode<MembersNode>().credits.Count);
                Assert.Equal(before, Counts(c));
            }
        }
    }
}
