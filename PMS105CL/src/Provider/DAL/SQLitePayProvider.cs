using System;
using System.Collections.Generic;
using PMS105CL.Provider.Nodes;

namespace PMS105CL.Provider.DAL
{

    public class SQLitePayProvider : DataAccess
    {

        public SQLitePayProvider() : base()
        {

        }

        public SQLitePayProvider(string connectionString) : base(connectionString)
        {

        }

        #region Protected DAL methods.
        /// <summary>
        /// Builds a payment from the current reader row.
        /// </summary>
        /// <returns></returns>
        protected PayNode GetNodeFromReader()
        {
            PayNode p = new PayNode();
            ReadCommonFields(p);
            p.id = Convert.ToInt64(ReadFromReader("id", (long)-1));
            p.credit_id = Convert.ToInt64(ReadFromReader("credit_id", (long)-1));
            p.card = Convert.ToUInt32(ReadFromReader("card", (long)0));
            p.ammount = Convert.ToDouble(ReadFromReader("ammount", 0.0));
            return p;
        }

        /// <summary>
        /// Reads all remaining rows as payments and closes the reader.
        /// </summary>
        /// <returns></returns>
        protected List<PayNode> GetNodeCollectionFromReader()
        {
            List<PayNode> _payments = new List<PayNode>();
            while (ReaderNext())
            {
                _payments.Add(GetNodeFromReader());
            }
            ReaderClose();
            return _payments;
        }
        #endregion

        #region Public interface
        /// <summary>
        /// Inserts a new payment or updates an existing one.
        /// </summary>
        /// <param name="pn"></param>
        /// <param name="authUser"></param>
        public void AddOrUpdate(PayNode pn, UserNode authUser)
        {
            if (!StartSQLiteConnection()) return;
            bool isnew = pn.IsNew;
            string qryUpd = @"
                UPDATE 
                    pms_payments
                SET
                    credit_id = @credit_id,
                    card = @card,
                    ammount = @ammount,
                    modification_date = CURRENT_TIMESTAMP,
                    modified_by = @modified_by

                WHERE
                    id = @id;
                ";
            string qryAdd = @"
                INSERT INTO pms_payments
                    (
                        id_helper,
                        credit_id,
                        card,
                        ammount,
                        created_by,
                        modified_by
                    )
                VALUES
                    (
                        @id_helper,
                        @credit_id,
                        @card,
                        @ammount,
                        @created_by,
                        @modified_by
                    );
                SELECT last_insert_rowid();
                ";
            string qry = isnew ? qryAdd : qryUpd;
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@credit_id", pn.credit_id));
            parameters.Add(new KeyValuePair<string, object>("@card", pn.card));
            parameters.Add(new KeyValuePair<string, object>("@ammount", pn.ammount));
            parameters.Add(new KeyValuePair<string, object>("@modified_by", authUser.UserName));
            if (isnew)
            {
                parameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                parameters.Add(new KeyValuePair<string, object>("@created_by", authUser.UserName));
                object newId = ExecuteScalar(qry, parameters);
                pn.id = (newId == null || newId.GetType() == typeof(DBNull)) ? -1 : (long)newId;

                List<KeyValuePair<string, object>> helperParameters = new List<KeyValuePair<string, object>>();
                helperParameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                ExecuteNonQuery("UPDATE pms_payments SET id_helper=null WHERE id_helper=@id_helper;", helperParameters);
            }
            else
            {
                parameters.Add(new KeyValuePair<string, object>("@id", pn.id));
                ExecuteNonQuery(qry, parameters);
            }

            EndSQLiteConnection();
        }

        /// <summary>
        /// Returns every payment made for the card, the oldest first.
        /// </summary>
        public List<PayNode> GetPaymentsOfCard(uint card)
        {
            if (!StartSQLiteConnection()) return new List<PayNode>();
            string qry = @"SELECT * FROM pms_payments WHERE card=@card ORDER BY id";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", card));

            ExecuteReader(qry, parameters);
            List<PayNode> _payments = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _payments;
        }

        /// <summary>
        /// Returns every payment made for the credit, the oldest first.
        /// </summary>
        public List<PayNode> GetPaymentsOfCredit(long credit_id)
        {
            if (!StartSQLiteConnection()) return new List<PayNode>();
            string qry = @"SELECT * FROM pms_payments WHERE credit_id=@credit_id ORDER BY id";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@credit_id", credit_id));

            ExecuteReader(qry, parameters);
            List<PayNode> _payments = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _payments;
        }
        #endregion
    }

}
