using System;
using System.Collections.Generic;
using PMS105CL.Provider.Nodes;

namespace PMS105CL.Provider.DAL
{

    public class SQLiteMemberProvider : DataAccess
    {

        public SQLiteMemberProvider() : base()
        {

        }

        public SQLiteMemberProvider(string connectionString) : base(connectionString)
        {

        }

        #region Protected DAL methods.
        /// <summary>
        /// Builds a member from the current reader row.
        /// </summary>
        /// <returns></returns>
        protected MemberNode GetNodeFromReader()
        {
            MemberNode m = new MemberNode();
            ReadCommonFields(m);
            m.id = Convert.ToInt64(ReadFromReader("id", (long)-1));
            m.card = Convert.ToUInt32(ReadFromReader("card", (long)0));
            m.first_name = (string)ReadFromReader("first_name", "");
            m.last_name = (string)ReadFromReader("last_name", "");
            m.national_id = (string)ReadFromReader("national_id", "");
            m.address = (string)ReadFromReader("address", "");
            m.tel = (string)ReadFromReader("tel", "");
            m.mobile = (string)ReadFromReader("mobile", "");
            m.plate = (string)ReadFromReader("plate", "");
            m.access = (string)ReadFromReader("access", "");
            return m;
        }

        /// <summary>
        /// Reads all remaining rows as members and closes the reader.
        /// </summary>
        /// <returns></returns>
        protected List<MemberNode> GetNodeCollectionFromReader()
        {
            List<MemberNode> _members = new List<MemberNode>();
            while (ReaderNext())
            {
                _members.Add(GetNodeFromReader());
            }
            ReaderClose();
            return _members;
        }
        #endregion

        #region Public interface
        /// <summary>
        /// Inserts a new member or updates an existing one.
        /// </summary>
        /// <param name="mb"></param>
        /// <param name="authUser"></param>
        public void AddOrUpdate(MemberNode mb, UserNode authUser)
        {
            if (!StartSQLiteConnection()) return;
            bool isnew = mb.IsNew;
            string qryUpd = @"
                UPDATE 
                    pms_members
                SET
                    card = @card,
                    first_name = @first_name,
                    last_name = @last_name,
                    national_id = @national_id,
                    address = @address,
                    tel = @tel,
                    mobile = @mobile,
                    plate = @plate,
                    access = @access,
                    modification_date = CURRENT_TIMESTAMP,
                    modified_by = @modified_by

                WHERE
                    id = @id;
                ";
            string qryAdd = @"
                INSERT INTO pms_members
                    (
                        id_helper,
                        card,
                        first_name,
                        last_name,
                        national_id,
                        address,
                        tel,
                        mobile,
                        plate,
                        access,
                        created_by,
                        modified_by
                    )
                VALUES
                    (
                        @id_helper,
                        @card,
                        @first_name,
                        @last_name,
                        @national_id,
                        @address,
                        @tel,
                        @mobile,
                        @plate,
                        @access,
                        @created_by,
                        @modified_by
                    );
                SELECT last_insert_rowid();
                ";
            string qry = isnew ? qryAdd : qryUpd;
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", mb.card));
            parameters.Add(new KeyValuePair<string, object>("@first_name", mb.first_name));
            parameters.Add(new KeyValuePair<string, object>("@last_name", mb.last_name));
            parameters.Add(new KeyValuePair<string, object>("@national_id", mb.national_id));
            parameters.Add(new KeyValuePair<string, object>("@address", mb.address));
            parameters.Add(new KeyValuePair<string, object>("@tel", mb.tel));
            parameters.Add(new KeyValuePair<string, object>("@mobile", mb.mobile));
            parameters.Add(new KeyValuePair<string, object>("@plate", mb.plate));
            parameters.Add(new KeyValuePair<string, object>("@access", mb.access));
            parameters.Add(new KeyValuePair<string, object>("@modified_by", authUser.UserName));
            if (isnew)
            {
                parameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                parameters.Add(new KeyValuePair<string, object>("@created_by", authUser.UserName));
                object newId = ExecuteScalar(qry, parameters);
                mb.id = (newId == null || newId.GetType() == typeof(DBNull)) ? -1 : (long)newId;

                List<KeyValuePair<string, object>> helperParameters = new List<KeyValuePair<string, object>>();
                helperParameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                ExecuteNonQuery("UPDATE pms_members SET id_helper=null WHERE id_helper=@id_helper;", helperParameters);
            }
            else
            {
                parameters.Add(new KeyValuePair<string, object>("@id", mb.id));
                ExecuteNonQuery(qry, parameters);
            }

            EndSQLiteConnection();
        }

        /// <summary>
        /// Returns the member holding the card, or a new member if none does.
        /// </summary>
        public MemberNode GetMemberByCard(uint card)
        {
            if (!StartSQLiteConnection()) return new MemberNode();
            string qry = @"SELECT * FROM pms_members WHERE card=@card ORDER BY id LIMIT 1";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", card));

            ExecuteReader(qry, parameters);
            List<MemberNode> _members = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _members.Count > 0 ? _members[0] : new MemberNode();
        }

        /// <summary>
        /// Returns the member with the plate, or a new member if none has it.
        /// </summary>
        public MemberNode GetMemberByPlate(string plate)
        {
            if (!StartSQLiteConnection()) return new MemberNode();
            string qry = @"SELECT * FROM pms_members WHERE plate=@plate ORDER BY id LIMIT 1";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@plate", plate));

            ExecuteReader(qry, parameters);
            List<MemberNode> _members = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _members.Count > 0 ? _members[0] : new MemberNode();
        }

        /// <summary>
        /// Returns all members.
        /// </summary>
        public List<MemberNode> GetAllMembers()
        {
            if (!StartSQLiteConnection()) return new List<MemberNode>();
            string qry = "SELECT * FROM pms_members ORDER BY id";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            ExecuteReader(qry, parameters);
            List<MemberNode> _members = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _members;
        }

        /// <summary>
        /// Returns the members whose record was added or changed in the last days, the oldest
        /// change first.
        /// </summary>
        public List<MemberNode> GetMemberHistory(int days)
        {
            if (!StartSQLiteConnection()) return new List<MemberNode>();
            string qry = @"
                SELECT * FROM pms_members
                WHERE modification_date >= datetime('now', '-' || @days || ' days')
                ORDER BY modification_date, id";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@days", days));

            ExecuteReader(qry, parameters);
            List<MemberNode> _members = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _members;
        }
        #endregion
    }

}
