using System;
using System.Collections.Generic;
using PMS105CL.Provider.Nodes;

namespace PMS105CL.Provider.DAL
{

    public class SQLiteCardProvider : DataAccess
    {

        public SQLiteCardProvider() : base()
        {

        }

        public SQLiteCardProvider(string connectionString) : base(connectionString)
        {

        }

        #region Protected DAL methods.
        /// <summary>
        /// Builds a card from the current reader row.
        /// </summary>
        /// <returns></returns>
        protected CardNode GetNodeFromReader()
        {
            CardNode c = new CardNode();
            ReadCommonFields(c);
            c.id = Convert.ToInt64(ReadFromReader("id", (long)-1));
            c.card = Convert.ToUInt32(ReadFromReader("card", (long)0));
            c.plate = (string)ReadFromReader("plate", "");
            c.ip = (string)ReadFromReader("ip", "");
            c.sequence = Convert.ToByte(ReadFromReader("sequence", (long)0));
            c.machine = Convert.ToByte(ReadFromReader("machine", (long)0));
            return c;
        }

        /// <summary>
        /// Reads all remaining rows as cards and closes the reader.
        /// </summary>
        /// <returns></returns>
        protected List<CardNode> GetNodeCollectionFromReader()
        {
            List<CardNode> _cards = new List<CardNode>();
            while (ReaderNext())
            {
                _cards.Add(GetNodeFromReader());
            }
            ReaderClose();
            return _cards;
        }
        #endregion

        #region Public interface
        /// <summary>
        /// Returns the stored card whose number lies within step of card, the nearest first, or
        /// null when there is none.
        /// </summary>
        public CardNode GetCardByID(uint card, int step = 0)
        {
            if (!StartSQLiteConnection()) return null;
            string qry = @"
                SELECT * FROM pms_cards
                WHERE card BETWEEN @card_from AND @card_to
                ORDER BY ABS(card - @card), id DESC
                LIMIT 1";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", (long)card));
            parameters.Add(new KeyValuePair<string, object>("@card_from", (long)card - step));
            parameters.Add(new KeyValuePair<string, object>("@card_to", (long)card + step));

            ExecuteReader(qry, parameters);
            List<CardNode> _cards = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _cards.Count > 0 ? _cards[0] : null;
        }

        /// <summary>
        /// True when a member holds the card.
        /// </summary>
        public bool IsMember(uint card)
        {
            if (!StartSQLiteConnection()) return false;
            string qry = @"SELECT COUNT(*) FROM pms_members WHERE card=@card";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", card));
            object count = ExecuteScalar(qry, parameters);
            EndSQLiteConnection();
            return count != null && count.GetType() != typeof(DBNull) && Convert.ToInt64(count) > 0;
        }

        /// <summary>
        /// Updates the stored row of this card number, or inserts one; the node takes the id of
        /// the row.
        /// </summary>
        /// <param name="card"></param>
        /// <param name="authUser"></param>
        public void AddOrUpdateCard(CardNode card, UserNode authUser)
        {
            if (!StartSQLiteConnection()) return;
            List<KeyValuePair<string, object>> findParameters = new List<KeyValuePair<string, object>>();
            findParameters.Add(new KeyValuePair<string, object>("@card", card.card));
            object dbId = ExecuteScalar("SELECT id FROM pms_cards WHERE card=@card ORDER BY id LIMIT 1;", findParameters);
            bool isnew = (dbId == null || dbId.GetType() == typeof(DBNull));
            string qryUpd = @"
                UPDATE 
                    pms_cards
                SET
                    card = @card,
                    plate = @plate,
                    ip = @ip,
                    sequence = @sequence,
                    machine = @machine,
                    modification_date = CURRENT_TIMESTAMP,
                    modified_by = @modified_by

                WHERE
                    id = @id;
                ";
            string qryAdd = @"
                INSERT INTO pms_cards
                    (
                        id_helper,
                        card,
                        plate,
                        ip,
                        sequence,
                        machine,
                        created_by,
                        modified_by
                    )
                VALUES
                    (
                        @id_helper,
                        @card,
                        @plate,
                        @ip,
                        @sequence,
                        @machine,
                        @created_by,
                        @modified_by
                    );
                SELECT last_insert_rowid();
                ";
            string qry = isnew ? qryAdd : qryUpd;
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", card.card));
            parameters.Add(new KeyValuePair<string, object>("@plate", card.plate));
            parameters.Add(new KeyValuePair<string, object>("@ip", card.ip));
            parameters.Add(new KeyValuePair<string, object>("@sequence", card.sequence));
            parameters.Add(new KeyValuePair<string, object>("@machine", card.machine));
            parameters.Add(new KeyValuePair<string, object>("@modified_by", authUser.UserName));
            if (isnew)
            {
                parameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                parameters.Add(new KeyValuePair<string, object>("@created_by", authUser.UserName));
                object newId = ExecuteScalar(qry, parameters);
                card.id = (newId == null || newId.GetType() == typeof(DBNull)) ? -1 : (long)newId;

                List<KeyValuePair<string, object>> helperParameters = new List<KeyValuePair<string, object>>();
                helperParameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                ExecuteNonQuery("UPDATE pms_cards SET id_helper=null WHERE id_helper=@id_helper;", helperParameters);
            }
            else
            {
                card.id = (long)dbId;
                parameters.Add(new KeyValuePair<string, object>("@id", card.id));
                ExecuteNonQuery(qry, parameters);
            }

            EndSQLiteConnection();
        }
        #endregion
    }

}
