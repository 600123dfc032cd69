using System;
using System.Collections.Generic;
using PMS105CL.Provider.Nodes;

namespace PMS105CL.Provider.DAL
{

    public class SQLiteReservedCardProvider : DataAccess
    {

        public SQLiteReservedCardProvider() : base()
        {

        }

        public SQLiteReservedCardProvider(string connectionString) : base(connectionString)
        {

        }

        #region Protected DAL methods.
        /// <summary>
        /// Builds a reserved range from the current reader row.
        /// </summary>
        /// <returns></returns>
        protected ReservedCardNode GetNodeFromReader()
        {
            ReservedCardNode r = new ReservedCardNode();
            ReadCommonFields(r);
            r.id = Convert.ToInt64(ReadFromReader("id", (long)-1));
            r.card_from = Convert.ToUInt32(ReadFromReader("card_from", (long)0));
            r.card_to = Convert.ToUInt32(ReadFromReader("card_to", (long)0));
            return r;
        }

        /// <summary>
        /// Reads all remaining rows as reserved ranges and closes the reader.
        /// </summary>
        /// <returns></returns>
        protected List<ReservedCardNode> GetNodeCollectionFromReader()
        {
            List<ReservedCardNode> _rCards = new List<ReservedCardNode>();
            while (ReaderNext())
            {
                _rCards.Add(GetNodeFromReader());
            }
            ReaderClose();
            return _rCards;
        }
        #endregion

        #region Public interface
        /// <summary>
        /// Inserts a new reserved range or updates an existing one.
        /// </summary>
        /// <param name="rc"></param>
        /// <param name="authUser"></param>
        public void AddOrUpdate(ReservedCardNode rc, UserNode authUser)
        {
            if (!StartSQLiteConnection()) return;
            bool isnew = rc.IsNew;
            string qryUpd = @"
                UPDATE 
                    pms_reserved_cards
                SET
                    card_from = @card_from,
                    card_to = @card_to,
                    modification_date = CURRENT_TIMESTAMP,
                    modified_by = @modified_by

                WHERE
                    id = @id;
                ";
            string qryAdd = @"
                INSERT INTO pms_reserved_cards
                    (
                        id_helper,
                        card_from,
                        card_to,
                        created_by,
                        modified_by
                    )
                VALUES
                    (
                        @id_helper,
                        @card_from,
                        @card_to,
                        @created_by,
                        @modified_by
                    );
                SELECT last_insert_rowid();
                ";
            string qry = isnew ? qryAdd : qryUpd;
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card_from", rc.card_from));
            parameters.Add(new KeyValuePair<string, object>("@card_to", rc.card_to));
            parameters.Add(new KeyValuePair<string, object>("@modified_by", authUser.UserName));
            if (isnew)
            {
                parameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                parameters.Add(new KeyValuePair<string, object>("@created_by", authUser.UserName));
                object newId = ExecuteScalar(qry, parameters);
                rc.id = (newId == null || newId.GetType() == typeof(DBNull)) ? -1 : (long)newId;

                List<KeyValuePair<string, object>> helperParameters = new List<KeyValuePair<string, object>>();
                helperParameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                ExecuteNonQuery("UPDATE pms_reserved_cards SET id_helper=null WHERE id_helper=@id_helper;", helperParameters);
            }
            else
            {
                parameters.Add(new KeyValuePair<string, object>("@id", rc.id));
                ExecuteNonQuery(qry, parameters);
            }

            EndSQLiteConnection();
        }

        /// <summary>
        /// Returns the reserved range holding the card, or a new range if none does.
        /// </summary>
        public ReservedCardNode GetReservedByCard(uint card)
        {
            if (!StartSQLiteConnection()) return new ReservedCardNode();
            string qry = @"SELECT * FROM pms_reserved_cards WHERE card_from <= @card AND card_to >= @card ORDER BY id LIMIT 1";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", card));

            ExecuteReader(qry, parameters);
            List<ReservedCardNode> _rCards = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _rCards.Count > 0 ? _rCards[0] : new ReservedCardNode();
        }

        /// <summary>
        /// Returns the reserved range with the given id, or a new range if none exists.
        /// </summary>
        public ReservedCardNode GetReservedByID(long id)
        {
            if (!StartSQLiteConnection()) return new ReservedCardNode();
            string qry = @"SELECT * FROM pms_reserved_cards WHERE id=@id";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@id", id));

            ExecuteReader(qry, parameters);
            List<ReservedCardNode> _rCards = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _rCards.Count > 0 ? _rCards[0] : new ReservedCardNode();
        }

        /// <summary>
        /// Returns all reserved ranges.
        /// </summary>
        public List<ReservedCardNode> GetAllReservedCards()
        {
            if (!StartSQLiteConnection()) return new List<ReservedCardNode>();
            string qry = "SELECT * FROM pms_reserved_cards ORDER BY id";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            ExecuteReader(qry, parameters);
            List<ReservedCardNode> _rCards = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _rCards;
        }

        /// <summary>
        /// True when the range overlaps another stored range (one with another id).
        /// </summary>
        public bool IsIntersectedWithAny(ReservedCardNode rc)
        {
            if (!StartSQLiteConnection()) return false;
            string qry = @"
                SELECT COUNT(*) FROM pms_reserved_cards
                WHERE id <> @id AND card_from <= @card_to AND card_to >= @card_from";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@id", rc.id));
            parameters.Add(new KeyValuePair<string, object>("@card_from", rc.card_from));
            parameters.Add(new KeyValuePair<string, object>("@card_to", rc.card_to));
            object count = ExecuteScalar(qry, parameters);
            EndSQLiteConnection();
            return count != null && count.GetType() != typeof(DBNull) && Convert.ToInt64(count) > 0;
        }
        #endregion
    }

}
