/*
 * User and activation storage on top of DataAccess, using the sys_users and pms_activation tables.
 * Each public method brackets its work with StartSQLiteConnection and EndSQLiteConnection, so
 * calls made inside another Start on the same instance reuse that connection. Login checks
 * credentials against the database and maintains two process-wide caches: names that were not
 * found are remembered for an hour to skip repeat queries, and users who logged in go into
 * knownUsers, which VerifyLogin reads without touching the database. AddOrUpdate keeps both caches
 * in step with the saved row, and the four activation methods store a request statement and a
 * license per guid, swallowing every exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Runtime.Caching;
using PMS105CL.Provider.Nodes;

namespace PMS105CL.Provider
{

    public class SQLiteUserProvider : DataAccess
    {

        /// <summary>
        /// Holds users who logged in successfully, so VerifyLogin can check signatures without a
        /// database query. Logins and checks on several sessions use it at once.
        /// </summary>
        public static ConcurrentDictionary<string, UserNode> knownUsers = new ConcurrentDictionary<string, UserNode>();
        /// <summary>
        /// MemoryCache.Default is shared by the whole process, so these entries, keyed by plain
        /// user name, sit beside any other entries stored there.
        /// </summary>
        public static ObjectCache unknownUsers = MemoryCache.Default;

        public SQLiteUserProvider() : base()
        {

        }

        public SQLiteUserProvider(string connectionString) : base(connectionString)
        {

        }

        #region Protected DAL methods.
        /// <summary>
        /// Builds a user from the current reader row.
        /// </summary>
        /// <returns></returns>
        protected UserNode GetNodeFromReader()
        {
            // All reads, including the audit columns read by ReadCommonFields, come from the
            // current row of the reader stored by ExecuteReader.
            UserNode u = new UserNode();
            ReadCommonFields(u);
            u.id = (long)ReadFromReader("id", -1);
            u.UserName = (string)ReadFromReader("username", "");
            u.Password = (string)ReadFromReader("password", "");
            // The default is boxed as long so that the cast succeeds on a NULL or missing
            // permission column.
            u.Permissions = (long)ReadFromReader("permission", (long)0);

            u.full_name = (string)ReadFromReader("full_name", "");
            u.national_id = (string)ReadFromReader("national_id", "");
            u.address = (string)ReadFromReader("address", "");
            u.mobile = (string)ReadFromReader("mobile", "");
            return u;
        }

        /// <summary>
        /// Reads all remaining rows as users and closes the reader.
        /// </summary>
        /// <returns></returns>
        protected List<UserNode> GetNodeCollectionFromReader()
        {
            List<UserNode> _users = new List<UserNode>();
            // Must follow an ExecuteReader on this instance; an unset or failed reader makes
            // ReaderNext return false, which gives an empty list.
            while (ReaderNext())
            {
                _users.Add(GetNodeFromReader());
            }
            ReaderClose();
            return _users;
        }
        #endregion

        #region Public interface
        /// <summary>
        /// Returns all users.
        /// </summary>
        /// <returns></returns>
        public List<UserNode> GetAllUsers()
        {
            // A connection that cannot open gives an empty list, the same result as an empty
            // table.
            if (!StartSQLiteConnection()) return new List<UserNode>();
            string qry = "SELECT * FROM sys_users";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            ExecuteReader(qry, parameters);
            List<UserNode> _users = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _users;
        }

        /// <summary>
        /// Returns the user with the given name, or a new user if none exists.
        /// </summary>
        /// <returns></returns>
        public UserNode GetUserByName(string userName)
        {
            if (!StartSQLiteConnection()) return new UserNode();
            string qry = @"SELECT * FROM sys_users WHERE username=@username";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@username", userName));

            ExecuteReader(qry, parameters);
            List<UserNode> _users = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            // When several rows share the name, the first one read wins. No row gives a fresh
            // UserNode, which Login tells apart through IsNew.
            return _users.Count > 0 ? _users[0] : new UserNode();
        }

        /// <summary>
        /// Inserts a new user or updates an existing one.
        /// </summary>
        /// <param name="usr"></param>
        /// <param name="authUser"></param>
        public void AddOrUpdate(UserNode usr, UserNode authUser)
        {
            // If the connection cannot open, nothing is saved and no error is raised, so a new
            // user keeps id -1.
            if (!StartSQLiteConnection()) return;
            // IsNew chooses between insert and update, so a user read from the database carries
            // its row id and is updated in place.
            bool isnew = usr.IsNew;
            string qryUpd = @"
                UPDATE 
                    sys_users
                SET
                    id = @id,
                    username = @username,
                    password = @password,
                    permission = @permission,

                    full_name = @full_name,
                    national_id = @national_id,
                    address = @address,
                    mobile = @mobile,
                    modification_date = CURRENT_TIMESTAMP,
                    modified_by = @modified_by

                WHERE
                    id = @id;
                ";
            // The following SELECT reads the id this connection's insert was given. The row is tagged
            // with id_helper, and the tag is cleared right after the insert.
            string qryAdd = @"
                INSERT INTO sys_users
                    (
                        id_helper,
                        username,
                        password,
                        permission,
                        full_name,
                        national_id,
                        address,
                        mobile,
                        created_by,
                        modified_by
                    )
                VALUES
                    (
                        @id_helper,
                        @username,
                        @password,
                        @permission,
                        @full_name,
                        @national_id,
                        @address,
                        @mobile,
                        @created_by,
                        @modified_by

                    );
                SELECT last_insert_rowid();
                ";
            string qry = isnew?qryAdd : qryUpd;
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@username", usr.UserName));
            parameters.Add(new KeyValuePair<string, object>("@password", usr.Password));
            parameters.Add(new KeyValuePair<string, object>("@permission", usr.Permissions));
            parameters.Add(new KeyValuePair<string, object>("@full_name", usr.full_name));
            parameters.Add(new KeyValuePair<string, object>("@national_id", usr.national_id));
            parameters.Add(new KeyValuePair<string, object>("@address", usr.address));
            parameters.Add(new KeyValuePair<string, object>("@mobile", usr.mobile));
            // authUser must not be null, since it also supplies created_by for inserts. The update
            // sets modification_date from SQLite's CURRENT_TIMESTAMP.
            parameters.Add(new KeyValuePair<string, object>("@modified_by", authUser.UserName));
            if (isnew)
            {
                // id_helper is one random value per process, so every insert from this process
                // uses the same tag until the clearing update below removes it.
                parameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                parameters.Add(new KeyValuePair<string, object>("@created_by", authUser.UserName));
                object newId = ExecuteScalar(qry, parameters);
                // If the SELECT gives no id, id stays -1 and IsNew stays true.
                usr.id = (newId == null || newId.GetType() == typeof(DBNull)) ? -1 : (long)newId;

                List<KeyValuePair<string, object>> helperParameters = new List<KeyValuePair<string, object>>();
                helperParameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                // Runs after usr.id has been read, so the row carries its tag only between the two
                // statements.
                ExecuteNonQuery("UPDATE sys_users SET id_helper=null WHERE id_helper=@id_helper;", helperParameters);
            }
            else
            {
                // The update matches on usr.id; an id with no row changes nothing and raises no
                // error.
                parameters.Add(new KeyValuePair<string, object>("@id", usr.id));
                ExecuteNonQuery(qry, parameters);
            }

            UserNode local = null;
            // The knownUsers entry is refreshed only if the user has already logged in; a user who
            // never logged in is not added here.
            if (knownUsers.TryGetValue(usr.UserName, out local))
            {
                knownUsers[usr.UserName] = usr;
            }

            // Removing the name lets a just-added user log in at once instead of waiting out the
            // hour-long unknown entry.
            if (unknownUsers.Contains(usr.UserName))
                unknownUsers.Remove(usr.UserName);

            EndSQLiteConnection();
        }


        /// <summary>
        /// login routine for browser entry requests.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool Login(string name, string password, out UserNode dbUser)
        {
            bool result = false;
            dbUser = null;

            // A name cached as unknown returns false without a query and leaves dbUser null; the
            // entry lasts one hour from the failed lookup.
            if (!unknownUsers.Contains(name))
            {
                dbUser = GetUserByName(name);

                if (dbUser.IsNew)
                {
                    // Only names missing from the table are cached; a wrong password for an
                    // existing name is not.
                    CacheItemPolicy p = new CacheItemPolicy();
                    p.AbsoluteExpiration = DateTime.Now.AddHours(1);
                    unknownUsers.Add(name, name, p);
                }
                else
                {
                    UserNode nodeFromCache = null;
                    UserNode requestUser = new UserNode(name, password, 0);
                    // The outcome is whatever UserNode.Equals decides between the stored user and
                    // one built from the supplied name, password and 0.
                    result = dbUser.Equals(requestUser);
                    // A successful login adds the database copy only when the name is absent; an
                    // entry already there is kept as it is.
                    if (result && !knownUsers.TryGetValue(requestUser.UserName, out nodeFromCache))
                    {
                        knownUsers.TryAdd(dbUser.UserName, dbUser);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// login check for other agents. only use signature.
        /// </summary>
        /// <param name="inUser"></param>
        /// <returns></returns>
        public bool VerifyLogin(UserNode inUser)
        {
            bool result = false;
            // A timed-out user fails before any lookup. A user who never logged in through Login
            // in this process fails too, because only knownUsers is checked.
            if (!inUser.IsTimedout)
            {
                UserNode cacheUser = null;
                if (knownUsers.TryGetValue(inUser.UserName, out cacheUser))
                {
                    result = inUser.Equals(cacheUser);
                }
            }
            return result;
        }
        #endregion
        #region Activation

        public void SetLicenseRequest(string guid, string statement)
        {
            try
            {
                // Every failure, including a failed insert, ends with no log entry and no signal
                // to the caller.
                if (!StartSQLiteConnection()) return;
                string qry = @"
                    INSERT INTO pms_activation
                        (
                            guid,
                            statement
                        )
                    VALUES
                        (
                            @guid,
                            @statement
                        );
                    ";
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                parameters.Add(new KeyValuePair<string, object>("@guid", guid));
                parameters.Add(new KeyValuePair<string, object>("@statement", statement));
                ExecuteNonQuery(qry, parameters);

                EndSQLiteConnection();
            }
            catch (Exception)
            {
            }
        }
        public void SetLicense(string guid, string license)
        {
            try
            {
                if (!StartSQLiteConnection()) return;

                // A guid with no row changes nothing, so a license is stored only on a row that
                // SetLicenseRequest has already inserted.
                string qry = @" UPDATE pms_activation SET  license = @license WHERE guid = @guid; ";
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                parameters.Add(new KeyValuePair<string, object>("@guid", guid));
                parameters.Add(new KeyValuePair<string, object>("@license", license));
                ExecuteNonQuery(qry, parameters);

                EndSQLiteConnection();
            }
            catch (Exception)
            {
            }
        }
        public string GetLicenseRequest(string guid)
        {
            object obj = "";
            try
            {
                if (!StartSQLiteConnection()) return "";
                string qry = @"
                    SELECT 
                        statement
                    FROM 
                        pms_activation
                    WHERE
                        guid = @guid;
                    ";
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                parameters.Add(new KeyValuePair<string, object>("@guid", guid));
                obj = ExecuteScalar(qry, parameters);

                // A missing row gives null and a NULL statement gives DBNull; both become "", as
                // does an error thrown before this point, so the caller gets the statement or an
                // empty string.
                if (obj == null || obj.GetType() == typeof(DBNull))
                    obj = "";

                EndSQLiteConnection();
            }
            catch (Exception)
            {

            }

            if (!string.IsNullOrEmpty((string)obj))
                return (string)obj;
            else
                return "";
        }

        public string GetLicense(string guid)
        {
            object obj = "";
            try
            {
                if (!StartSQLiteConnection()) return "";
                string qry = @"
                    SELECT 
                        license
                    FROM 
                        pms_activation
                    WHERE
                        guid = @guid;
                    ";
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                parameters.Add(new KeyValuePair<string, object>("@guid", guid));
                // This follows the same flow as GetLicenseRequest but on the license column, so a
                // request whose license was never set returns "".
                obj = ExecuteScalar(qry, parameters);

                if (obj == null || obj.GetType() == typeof(DBNull))
                    obj = "";

                EndSQLiteConnection();
            }
            catch (Exception)
            {

            }

            if (!string.IsNullOrEmpty((string)obj))
                return (string)obj;
            else
                return "";
        }
        #endregion
    }

}
