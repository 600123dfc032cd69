using System;
using System.Collections.Generic;
using PMS105CL.Provider.Nodes;

namespace PMS105CL.Provider.DAL
{

    public class SQLiteCreditProvider : DataAccess
    {

        public SQLiteCreditProvider() : base()
        {

        }

        public SQLiteCreditProvider(string connectionString) : base(connectionString)
        {

        }

        /// <summary>
        /// Now in the unit of CreditNode.start and end: seconds since Common.RefrenceTime, local
        /// time.
        /// </summary>
        private static long Now()
        {
            return (long)(DateTime.Now - Common.RefrenceTime).TotalSeconds;
        }

        #region Protected DAL methods.
        /// <summary>
        /// Builds a credit from the current reader row.
        /// </summary>
        /// <returns></returns>
        protected CreditNode GetNodeFromReader()
        {
            CreditNode c = new CreditNode();
            ReadCommonFields(c);
            c.id = Convert.ToInt64(ReadFromReader("id", (long)-1));
            c.card = Convert.ToUInt32(ReadFromReader("card", (long)0));
            c.start = Convert.ToInt64(ReadFromReader("start", (long)0));
            c.end = Convert.ToInt64(ReadFromReader("end", (long)0));
            c.due_money = Convert.ToDouble(ReadFromReader("due_money", 0.0));
            c.paid = Convert.ToDouble(ReadFromReader("paid", 0.0));
            return c;
        }

        /// <summary>
        /// Reads all remaining rows as credits and closes the reader.
        /// </summary>
        /// <returns></returns>
        protected List<CreditNode> GetNodeCollectionFromReader()
        {
            List<CreditNode> _credits = new List<CreditNode>();
            while (ReaderNext())
            {
                _credits.Add(GetNodeFromReader());
            }
            ReaderClose();
            return _credits;
        }
        #endregion

        #region Public interface
        /// <summary>
        /// Inserts a new credit or updates an existing one.
        /// </summary>
        /// <param name="cr"></param>
        /// <param name="authUser"></param>
        public void AddOrUpdate(CreditNode cr, UserNode authUser)
        {
            if (!StartSQLiteConnection()) return;
            bool isnew = cr.IsNew;
            string qryUpd = @"
                UPDATE 
                    pms_credits
                SET
                    card = @card,
                    ""start"" = @start,
                    ""end"" = @end,
                    due_money = @due_money,
                    paid = @paid,
                    modification_date = CURRENT_TIMESTAMP,
                    modified_by = @modified_by

                WHERE
                    id = @id;
                ";
            string qryAdd = @"
                INSERT INTO pms_credits
                    (
                        id_helper,
                        card,
                        ""start"",
                        ""end"",
                        due_money,
                        paid,
                        created_by,
                        modified_by
                    )
                VALUES
                    (
                        @id_helper,
                        @card,
                        @start,
                        @end,
                        @due_money,
                        @paid,
                        @created_by,
                        @modified_by
                    );
                SELECT last_insert_rowid();
                ";
            string qry = isnew ? qryAdd : qryUpd;
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", cr.card));
            parameters.Add(new KeyValuePair<string, object>("@start", cr.start));
            parameters.Add(new KeyValuePair<string, object>("@end", cr.end));
            parameters.Add(new KeyValuePair<string, object>("@due_money", cr.due_money));
            parameters.Add(new KeyValuePair<string, object>("@paid", cr.paid));
            parameters.Add(new KeyValuePair<string, object>("@modified_by", authUser.UserName));
            if (isnew)
            {
                parameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                parameters.Add(new KeyValuePair<string, object>("@created_by", authUser.UserName));
                object newId = ExecuteScalar(qry, parameters);
                cr.id = (newId == null || newId.GetType() == typeof(DBNull)) ? -1 : (long)newId;

                List<KeyValuePair<string, object>> helperParameters = new List<KeyValuePair<string, object>>();
                helperParameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                ExecuteNonQuery("UPDATE pms_credits SET id_helper=null WHERE id_helper=@id_helper;", helperParameters);
            }
            else
            {
                parameters.Add(new KeyValuePair<string, object>("@id", cr.id));
                ExecuteNonQuery(qry, parameters);
            }

            EndSQLiteConnection();
        }

        /// <summary>
        /// Returns the newest credit of the card, or a new credit if it has none.
        /// </summary>
        public CreditNode GetLastCreditOfCard(uint card)
        {
            if (!StartSQLiteConnection()) return new CreditNode();
            string qry = @"SELECT * FROM pms_credits WHERE card=@card ORDER BY id DESC LIMIT 1";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", card));

            ExecuteReader(qry, parameters);
            List<CreditNode> _credits = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _credits.Count > 0 ? _credits[0] : new CreditNode();
        }

        /// <summary>
        /// Returns the credit of the card whose period covers now (the newest if several do), or
        /// null if none does.
        /// </summary>
        public CreditNode GetLampsumCreditOfCard(uint card)
        {
            if (!StartSQLiteConnection()) return null;
            string qry = @"
                SELECT * FROM pms_credits
                WHERE card=@card AND ""start"" <= @now AND ""end"" >= @now
                ORDER BY id DESC LIMIT 1";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", card));
            parameters.Add(new KeyValuePair<string, object>("@now", Now()));

            ExecuteReader(qry, parameters);
            List<CreditNode> _credits = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _credits.Count > 0 ? _credits[0] : null;
        }

        /// <summary>
        /// Returns every credit of the card, the oldest first.
        /// </summary>
        public List<CreditNode> GetCardCredits(uint card)
        {
            if (!StartSQLiteConnection()) return new List<CreditNode>();
            string qry = @"SELECT * FROM pms_credits WHERE card=@card ORDER BY id";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", card));

            ExecuteReader(qry, parameters);
            List<CreditNode> _credits = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _credits;
        }

        /// <summary>
        /// Returns the credit with the given id, or a new credit if none exists.
        /// </summary>
        public CreditNode GetCreditById(long id)
        {
            if (!StartSQLiteConnection()) return new CreditNode();
            string qry = @"SELECT * FROM pms_credits WHERE id=@id";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@id", id));

            ExecuteReader(qry, parameters);
            List<CreditNode> _credits = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _credits.Count > 0 ? _credits[0] : new CreditNode();
        }

        /// <summary>
        /// True when the stored credit is paid (paid covers due_money); false for an unknown id.
        /// </summary>
        public bool IsCreditPaid(long id)
        {
            CreditNode cr = GetCreditById(id);
            return !cr.IsNew && cr.IsPaid;
        }

        /// <summary>
        /// Records a payment of the amount for the credit; the credit itself is not changed.
        /// </summary>
        public void Pay(CreditNode cr, double ammount)
        {
            PayNode pn = new PayNode();
            pn.credit_id = cr.id;
            pn.card = cr.card;
            pn.ammount = ammount;
            new SQLitePayProvider().AddOrUpdate(pn, BizObject.CurrentUser);
        }

        /// <summary>
        /// The number of member cards holding a credit whose period covers now. Visitor tickets'
        /// credits are not counted.
        /// </summary>
        public int HowManyActiveMembers()
        {
            if (!StartSQLiteConnection()) return 0;
            string qry = @"
                SELECT COUNT(DISTINCT card) FROM pms_credits
                WHERE card IN (SELECT card FROM pms_members)
                    AND ""start"" <= @now AND ""end"" >= @now";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@now", Now()));
            object count = ExecuteScalar(qry, parameters);
            EndSQLiteConnection();
            return (count == null || count.GetType() == typeof(DBNull)) ? 0 : Convert.ToInt32(count);
        }
        #endregion
    }

}
