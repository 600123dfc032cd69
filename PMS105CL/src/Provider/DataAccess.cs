/*
 * Abstract base for SQLite data providers. It parses a connection string into a database path
 * under Common.agentDBFolderPath, opens one connection per instance, and counts nested Start/End
 * calls so that the connection closes only when the outermost user ends. Execute methods bind
 * named parameters through GetCommand, prepare the shared connection and run on it;
 * ExecuteNonQuery, ExecuteScalar and ExecuteReader fall back to a fresh connection when the first
 * try throws. A reader is kept in a field and consumed through ReaderNext, ReadFromReader and
 * ReaderClose, so one instance walks one result at a time. MigrateDB creates the schema from an
 * embedded script when the database file is missing or empty.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using PMS105CL.Provider.Nodes;
using System.Configuration;
using System.Threading;
using System.Data.SQLite;
using PMS105CL.Properties;

namespace PMS105CL.Provider
{
    //
    // Synopsis:
    // This class provides a context for CRUD operations on
    // the local SQLite database.
    //
    public abstract class DataAccess
    {
        /// <summary>
        /// Name of the connectionStrings entry that the parameterless constructor reads.
        /// </summary>
        public static string appSetConKey = "ConnectionString";
        /// <summary>
        /// Null while no Start is outstanding; shared by every Execute call on this instance.
        /// </summary>
        public SQLiteConnection con;
        /// <summary>
        /// Holds the last reader from ExecuteReader; a new ExecuteReader overwrites it without
        /// closing the previous one.
        /// </summary>
        public IDataReader reader;
        /// <summary>
        /// Milliseconds between the opening and closing of the last connection, set when End
        /// actually closes it.
        /// </summary>
        public double elapsedTime = 0;

        private string _connectionString = "";
        private string _connectionStringPath = "";
        private string _username = "";
        private string _password = "";

        /// <summary>
        /// Number of Start calls not yet matched by an End; the connection closes when this drops
        /// to zero.
        /// </summary>
        protected int internalCounter = 0;
        private static string endConnectionLocker = "";
        private static string beginConnectionLocker = "";

        protected DateTime logLocalRefrenceTime = DateTime.Now;

        public string ConnectionStringPath { get { return _connectionStringPath; } }

        public string ConnectionString { get { return _connectionString; } set {
                // Splits on '=', ',' and ';' and walks the pieces as key, value pairs. For "Data
                // Source=agent.db;Version=3" the pieces are Data Source, agent.db, Version and 3,
                // and only the first pair matches. A recognised key must be followed by a value,
                // or reading pathParams[i + 1] throws.
                string[] pathParams = value.Split(new char[] { '=', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                int i = 0;
                foreach (var item in pathParams)
                {
                    switch (item.ToLower().Trim())
                    {
                        case "data source":
                            // The file name is rooted in Common.agentDBFolderPath, so agent.db
                            // lands in that folder. A rooted name replaces the folder, as
                            // Path.Combine does.
                            _connectionStringPath = Path.Combine(Common.agentDBFolderPath, pathParams[i + 1].Trim());
                            // The stored string keeps only the data source. Other keys such as
                            // Version, and the username and password read below, never reach
                            // SQLiteConnection.
                            _connectionString = item + " = " + _connectionStringPath;
                            break;
                        case "username":
                            _username = pathParams[i + 1].Trim();
                            break;
                        case "password":
                            _password = pathParams[i + 1].Trim();
                            break;
                    }
                    i++;
                }
            } }
        
        //
        // operation:	Constructor.
        // parameters:
        // returns: void
        //
        public DataAccess() : this(ConfigurationManager.ConnectionStrings[appSetConKey].ToString())
        {
            
        }


        //
        // operation:	Constructor.
        // parameters:
        // returns: void
        //
        public DataAccess(string connectionString)
        {
            // The setter resolves the path at construction. The parameterless constructor
            // therefore needs a "ConnectionString" entry in configuration, because a missing entry
            // leaves nothing to call ToString on.
            ConnectionString = connectionString;
                }


        //
        // operation:	StartSQLiteConnection
        // parameters:
        // returns: bool
        public bool StartSQLiteConnection()
        {
            // Only the first Start on an instance opens a connection; later ones just count.
            // Nested helpers that each call Start and End therefore share one connection.
            lock (beginConnectionLocker)
            {
                try
                {
                    internalCounter++;
                    if (con != null) return true;
                    // Open time is measured from here to the close in EndSQLiteConnection.
                    LogTime_Start();
                    con = new SQLiteConnection(ConnectionString);
                    con.Open();
                    return true;
                }
                catch (Exception ex)
                {
                    SimpleLog.Log(ex);
                    // A failed start is not counted and keeps no connection; its caller skips End.
                    internalCounter--;
                    con = null;
                    return false;
                }
            }
        }

        //
        // operation:	EndSQLiteConnection
        // parameters:
        // returns: bool
        public bool EndSQLiteConnection()
        {
            lock (endConnectionLocker)
            {
                try
                {
                    internalCounter--;
                    // Closes only once every Start has been matched; the reset to zero keeps the
                    // count from staying negative after the close.
                    if (internalCounter <= 0)
                    {
                        con.Close();
                        con.Dispose();
                        con = null;
                        internalCounter = 0;
                        LogTime_End();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    SimpleLog.Log(ex);
                    return false;
                }
            }
        }

        //
        // operation:	Convert a List of named parameters to a SQLiteCommand with its parameters
        // parameters:
        // returns: SQLiteCommand
        public static SQLiteCommand GetCommand(string qry, List<KeyValuePair<string, object>> parameters)
        {
            SQLiteCommand command = new SQLiteCommand(qry);
            // A null list gives a command with no parameters.
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> item in parameters)
                {
                    {
                        // Names must match the placeholders in qry, including the '@' prefix. A uint is bound as a
                        // long, which holds its whole range.
                        command.Parameters.AddWithValue(item.Key, item.Value is uint u ? (long)u : item.Value);
                    }
                }
            }
            return command;
        }

        //
        // operation:	CheckConnectionAvailability
        private void CheckConnectionAvailability(SQLiteConnection con)
        {
            // ConnectionState is tested as flags. While the connection is connecting, executing or
            // fetching, the method sleeps one second and checks again, with no limit on the number
            // of waits.
            if ((con.State & ConnectionState.Connecting) == ConnectionState.Connecting ||
                (con.State & ConnectionState.Executing) == ConnectionState.Executing ||
                (con.State & ConnectionState.Fetching) == ConnectionState.Fetching)
            {
                System.Threading.Thread.Sleep(1000);
                CheckConnectionAvailability(con);
            }
            // A broken connection is closed so that the Open check below reopens it.
            if ((con.State & ConnectionState.Broken) == ConnectionState.Broken)
            {
                con.Close();
            }
            if ((con.State & ConnectionState.Open) != ConnectionState.Open)
            {
                con.Open();
            }
        }

        //
        // operation:	ExecuteNonQuery
        // parameters:
        // returns: int
        //
        public int ExecuteNonQuery(string qry, List<KeyValuePair<string, object>> parameters)
        {
            SQLiteCommand command = null;
            try
            {
                command = GetCommand(qry, parameters);
                // Calling without StartSQLiteConnection leaves con null, so this throws and the
                // catch below runs the command on a new connection instead.
                CheckConnectionAvailability(con);
                command.Connection = con;

                // Returns the number of rows changed, as reported by SQLite.
                return command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                SimpleLog.Log(ex);
                // The retry runs on a new connection, closed when it ends. An exception thrown in
                // this second attempt reaches the caller.
                using (command.Connection = new SQLiteConnection(ConnectionString))
                {
                    command.Connection.Open();

                    return command.ExecuteNonQuery();
                }
            }
        }

        //
        // operation:	ExecuteScalar
        // parameters:
        // returns: object
        public object ExecuteScalar(string qry, List<KeyValuePair<string, object>> parameters)
        {
            SQLiteCommand command = null;
            try
            {
                command = GetCommand(qry, parameters);
                CheckConnectionAvailability(con);
                command.Connection = con;

                // Returns the first column of the first row; the callers in this program treat
                // null and DBNull both as no value.
                return command.ExecuteScalar();
            }
            catch (Exception ex)
            {
                SimpleLog.Log(ex);
                // As in ExecuteNonQuery, the retry uses a new connection that is disposed when the
                // using block ends, and an exception in it reaches the caller.
                using (command.Connection = new SQLiteConnection(ConnectionString))
                {
                    command.Connection.Open();

                    return command.ExecuteScalar();
                }
            }
        }

        //
        // operation:	ExecuteDataset
        // parameters:
        // returns: DataSet
        public DataSet ExecuteDataset(string qry, List<KeyValuePair<string, object>> parameters)
        {
            try
            {
                SQLiteCommand command = GetCommand(qry, parameters);
                CheckConnectionAvailability(con);
                command.Connection = con;

                SQLiteDataAdapter da = new SQLiteDataAdapter(command);

                DataSet ds = new DataSet();
                // Fill leaves the already open connection open; each result set of qry becomes one
                // table of ds.
                da.Fill(ds);
                return ds;
            }
            catch (Exception ex)
            {
                SimpleLog.Log(ex);
                // A failure reaches the caller, so it is not taken for no rows.
                throw;
            }
        }

        //
        // operation:	ExecuteReader
        // parameters:
        // returns: IDataReader
        public IDataReader ExecuteReader(string qry, List<KeyValuePair<string, object>> parameters)
        {
            SQLiteCommand command = null;
            try
            {
                command = GetCommand(qry, parameters);
                CheckConnectionAvailability(con);
                command.Connection = con;
                // The reader is stored for ReaderNext, ReadFromReader and ReaderClose. Closing it
                // leaves the shared connection open for the later End.
                this.reader = command.ExecuteReader();
                return this.reader;
            }
            catch (Exception ex)
            {
                SimpleLog.Log(ex);
                // This fallback connection is not con, so EndSQLiteConnection never closes it; it
                // closes only through the reader.
                command.Connection = new SQLiteConnection(ConnectionString);
                command.Connection.Open();
                // Closing the reader closes this connection too.
                this.reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                return this.reader;
            }
        }

        //
        // operation:	ReaderNext
        // parameters:
        // returns: bool
        public bool ReaderNext()
        {
            try
            {
                // Any failure, including a reader that was never set, ends the caller's read loop
                // instead of throwing.
                return this.reader.Read();
            }
            catch (Exception ex)
            {
                SimpleLog.Log(ex);
                return false;
            }
        }
        
        //
        // operation:	ReadFromReader
        // parameters:
        // returns: object
        public object ReadFromReader(string fieldName, object defValue)
        {
            return ReadFromReader(this.reader, fieldName, defValue);
        }

        //
        // operation:	ReadFromReader
        // parameters:
        // returns: object
        public object ReadFromReader(IDataReader reader, string fieldName, object defValue)
        {
            try
            {
                // GetOrdinal throws for a column the result lacks, so a missing column and SQL
                // NULL both yield defValue.
                int i = reader.GetOrdinal(fieldName);

                // The value comes back boxed as the provider typed it, so a caller's cast must
                // match the column type; an INTEGER column, for instance, comes back as long.
                return reader.IsDBNull(i) ? defValue : reader[fieldName];
            }
            catch
            {
                return defValue;
            }
        }

        //
        // operation:	ReadCommonFields
        // parameters:
        // returns: void
        public void ReadCommonFields(BizObject obj)
        {
            // Rows without the audit columns, or with NULL in them, get the current UTC time and
            // the name "agent".
            obj.creation_date = (DateTime)ReadFromReader("creation_date", DateTime.UtcNow);
            obj.modification_date = (DateTime)ReadFromReader("modification_date", DateTime.UtcNow);
            obj.created_by = (string)ReadFromReader("created_by", "agent");
            obj.modified_by = (string)ReadFromReader("modified_by", "agent");
        }

        //
        // operation:	ReaderClose
        // parameters:
        // returns: void
        public void ReaderClose()
        {
            try
            {
                // Errors are logged and dropped, so closing with no reader, or closing twice, does
                // not throw to the caller.
                this.reader.Close();
            }
            catch (Exception ex)
            {
                SimpleLog.Log(ex);
            }
        }

        public int RunNonQuery(string qryStatment)
        {
            // Returns 0 when the connection cannot open, the same value as a statement that
            // changed no rows.
            if (!StartSQLiteConnection()) return 0;

            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();

            try
            {
                return ExecuteNonQuery(qryStatment, parameters);
            }
            finally
            {
                // Runs even when both tries inside ExecuteNonQuery throw, so the successful Start
                // is always matched.
                EndSQLiteConnection();
            }
        }

        public object RunScalar(string qryStatment)
        {
            // Returns null when the connection cannot open, which the caller cannot tell apart
            // from an empty result.
            if (!StartSQLiteConnection())
                return null;

            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();

            try
            {
                return ExecuteScalar(qryStatment, parameters);
            }
            finally
            {
                EndSQLiteConnection();
            }
        }

        private void LogTime_Start()
        {
            logLocalRefrenceTime = DateTime.Now;
        }

        private double LogTime_End()
        {
            elapsedTime = DateTime.Now.Subtract(logLocalRefrenceTime).TotalMilliseconds;
            return elapsedTime;
        }

        public void MigrateDB()
        {
            try
            {
                SimpleLog.Log($"Checking if migration is required for DB({ConnectionString}).", SimpleLog.Severity.Info);
                SimpleLog.Log($"At Path: ({ConnectionStringPath}).", SimpleLog.Severity.Info);
                // The folder has to exist before Open can create the database file inside it.
                Common.InsureFolderExisting(Common.agentDBFolderPath);
                // The schema is created only when the database file does not exist yet or is still
                // empty, as a failed first migration leaves it. A file with data is never altered.
                if (!File.Exists( ConnectionStringPath) || new FileInfo(ConnectionStringPath).Length == 0)
                {
                    SimpleLog.Log($"Start migrating DB({ConnectionString}).", SimpleLog.Severity.Info);
                    // Opening the connection creates the file, and the whole schema script runs as
                    // one command. If the connection cannot open, no schema is written, yet the
                    // end message is still logged.
                    if (StartSQLiteConnection())
                    {
                        List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                        ExecuteNonQuery(Resources.schema_sql, parameters);
                        EndSQLiteConnection();
                    }
                    SimpleLog.Log($"End migrating DB({ConnectionString}).", SimpleLog.Severity.Info);
                }
                else
                {
                    SimpleLog.Log($"No need to migrate DB({ConnectionString}).", SimpleLog.Severity.Info);
                }
            }
            catch(Exception ex)
            {
                // Failures are only logged, so the caller gets no sign that the schema is missing;
                // a later call tries again while the file stays empty.
                SimpleLog.Log(ex);
            }
        }
    }
}
