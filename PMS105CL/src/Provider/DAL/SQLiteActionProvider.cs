using System;
using System.Collections.Generic;
using PMS105CL.Provider.Nodes;

namespace PMS105CL.Provider.DAL
{

    public class SQLiteActionProvider : DataAccess
    {
        /// <summary>
        /// The last action of each visitor ticket (a card no member holds), kept when the ticket
        /// is still inside: entered, paid, or paid and refunded.
        /// </summary>
        private const string qryInsiders = @"
                SELECT * FROM pms_actions
                WHERE id IN
                    (
                        SELECT MAX(id) FROM pms_actions
                        WHERE card NOT IN (SELECT card FROM pms_members)
                        GROUP BY card
                    )
                    AND action IN (@entered, @registered, @refunded)
                ";

        public SQLiteActionProvider() : base()
        {

        }

        public SQLiteActionProvider(string connectionString) : base(connectionString)
        {

        }

        #region Protected DAL methods.
        /// <summary>
        /// Builds an action from the current reader row; plate and disp_id are read when the
        /// query joins them.
        /// </summary>
        /// <returns></returns>
        protected ActionNode GetNodeFromReader()
        {
            ActionNode a = new ActionNode();
            ReadCommonFields(a);
            a.id = Convert.ToInt64(ReadFromReader("id", (long)-1));
            a.card = Convert.ToUInt32(ReadFromReader("card", (long)0));
            a.action = Convert.ToInt32(ReadFromReader("action", (long)0));
            a.due_money = Convert.ToDouble(ReadFromReader("due_money", 0.0));
            a.fin = Convert.ToDouble(ReadFromReader("fin", 0.0));
            a.finReason = Convert.ToInt32(ReadFromReader("fin_reason", (long)0));
            a.plate = (string)ReadFromReader("plate", "");
            a.disp_id = (string)ReadFromReader("disp_id", "");
            return a;
        }

        /// <summary>
        /// Reads all remaining rows as actions and closes the reader.
        /// </summary>
        /// <returns></returns>
        protected List<ActionNode> GetNodeCollectionFromReader()
        {
            List<ActionNode> _actions = new List<ActionNode>();
            while (ReaderNext())
            {
                _actions.Add(GetNodeFromReader());
            }
            ReaderClose();
            return _actions;
        }

        private List<KeyValuePair<string, object>> InsidersParameters()
        {
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@entered", ActionNode.ACTION_ENTERED));
            parameters.Add(new KeyValuePair<string, object>("@registered", ActionNode.ACTION_REGISTERED));
            parameters.Add(new KeyValuePair<string, object>("@refunded", (int)CARD_ACTIONS.UNPAY));
            return parameters;
        }
        #endregion

        #region Public interface
        /// <summary>
        /// Inserts a new action or updates an existing one.
        /// </summary>
        /// <param name="act"></param>
        /// <param name="authUser"></param>
        public void AddOrUpdate(ActionNode act, UserNode authUser)
        {
            if (!StartSQLiteConnection()) return;
            bool isnew = act.IsNew;
            string qryUpd = @"
                UPDATE 
                    pms_actions
                SET
                    card = @card,
                    action = @action,
                    due_money = @due_money,
                    fin = @fin,
                    fin_reason = @fin_reason,
                    modification_date = CURRENT_TIMESTAMP,
                    modified_by = @modified_by

                WHERE
                    id = @id;
                ";
            string qryAdd = @"
                INSERT INTO pms_actions
                    (
                        id_helper,
                        card,
                        action,
                        due_money,
                        fin,
                        fin_reason,
                        created_by,
                        modified_by
                    )
                VALUES
                    (
                        @id_helper,
                        @card,
                        @action,
                        @due_money,
                        @fin,
                        @fin_reason,
                        @created_by,
                        @modified_by
                    );
                SELECT last_insert_rowid();
                ";
            string qry = isnew ? qryAdd : qryUpd;
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", act.card));
            parameters.Add(new KeyValuePair<string, object>("@action", act.action));
            parameters.Add(new KeyValuePair<string, object>("@due_money", act.due_money));
            parameters.Add(new KeyValuePair<string, object>("@fin", act.fin));
            parameters.Add(new KeyValuePair<string, object>("@fin_reason", act.finReason));
            parameters.Add(new KeyValuePair<string, object>("@modified_by", authUser.UserName));
            if (isnew)
            {
                parameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                parameters.Add(new KeyValuePair<string, object>("@created_by", authUser.UserName));
                object newId = ExecuteScalar(qry, parameters);
                act.id = (newId == null || newId.GetType() == typeof(DBNull)) ? -1 : (long)newId;

                List<KeyValuePair<string, object>> helperParameters = new List<KeyValuePair<string, object>>();
                helperParameters.Add(new KeyValuePair<string, object>("@id_helper", BizObject.id_helper));
                ExecuteNonQuery("UPDATE pms_actions SET id_helper=null WHERE id_helper=@id_helper;", helperParameters);
            }
            else
            {
                parameters.Add(new KeyValuePair<string, object>("@id", act.id));
                ExecuteNonQuery(qry, parameters);
            }

            EndSQLiteConnection();
        }

        /// <summary>
        /// The action number of the card's last action, 0 when it has none.
        /// </summary>
        public int CardLastAction(CardNode card)
        {
            if (!StartSQLiteConnection()) return 0;
            string qry = @"SELECT action FROM pms_actions WHERE card=@card ORDER BY id DESC LIMIT 1";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", card.card));
            object action = ExecuteScalar(qry, parameters);
            EndSQLiteConnection();
            return (action == null || action.GetType() == typeof(DBNull)) ? 0 : Convert.ToInt32(action);
        }

        /// <summary>
        /// Returns the card's last action, or a new action if it has none.
        /// </summary>
        public ActionNode GetCardLastAction(CardNode card)
        {
            if (!StartSQLiteConnection()) return new ActionNode();
            string qry = @"SELECT * FROM pms_actions WHERE card=@card ORDER BY id DESC LIMIT 1";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", card.card));

            ExecuteReader(qry, parameters);
            List<ActionNode> _actions = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _actions.Count > 0 ? _actions[0] : new ActionNode();
        }

        /// <summary>
        /// Returns the card's last payment action, or a new action if it has none.
        /// </summary>
        public ActionNode GetCardLastPayAction(CardNode card)
        {
            if (!StartSQLiteConnection()) return new ActionNode();
            string qry = @"SELECT * FROM pms_actions WHERE card=@card AND action=@action ORDER BY id DESC LIMIT 1";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", card.card));
            parameters.Add(new KeyValuePair<string, object>("@action", ActionNode.ACTION_REGISTERED));

            ExecuteReader(qry, parameters);
            List<ActionNode> _actions = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _actions.Count > 0 ? _actions[0] : new ActionNode();
        }

        /// <summary>
        /// Returns every action of the card, the oldest first.
        /// </summary>
        public List<ActionNode> GetActionsByCard(uint card)
        {
            if (!StartSQLiteConnection()) return new List<ActionNode>();
            string qry = @"SELECT * FROM pms_actions WHERE card=@card ORDER BY id";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@card", card));

            ExecuteReader(qry, parameters);
            List<ActionNode> _actions = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _actions;
        }

        /// <summary>
        /// Returns the last action of each visitor ticket still inside, the oldest first.
        /// </summary>
        public List<ActionNode> GetInsiders()
        {
            if (!StartSQLiteConnection()) return new List<ActionNode>();
            string qry = qryInsiders + " ORDER BY id";

            ExecuteReader(qry, InsidersParameters());
            List<ActionNode> _actions = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _actions;
        }

        /// <summary>
        /// The number of visitor tickets still inside, as GetInsiders lists them.
        /// </summary>
        public int HowManyTicketsInside()
        {
            if (!StartSQLiteConnection()) return 0;
            string qry = "SELECT COUNT(*) FROM (" + qryInsiders + ")";
            object count = ExecuteScalar(qry, InsidersParameters());
            EndSQLiteConnection();
            return (count == null || count.GetType() == typeof(DBNull)) ? 0 : Convert.ToInt32(count);
        }

        /// <summary>
        /// Returns the actions of the last days, the oldest first, each with the plate and the
        /// controller ip (disp_id) of its card.
        /// </summary>
        public List<ActionNode> GetActionsOffTheLast(int days)
        {
            if (!StartSQLiteConnection()) return new List<ActionNode>();
            string qry = @"
                SELECT
                    a.*,
                    c.plate AS plate,
                    c.ip AS disp_id
                FROM
                    pms_actions a
                    LEFT JOIN pms_cards c ON c.card = a.card
                WHERE
                    a.creation_date >= datetime('now', '-' || @days || ' days')
                ORDER BY a.id
                ";
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            parameters.Add(new KeyValuePair<string, object>("@days", days));

            ExecuteReader(qry, parameters);
            List<ActionNode> _actions = GetNodeCollectionFromReader();
            EndSQLiteConnection();
            return _actions;
        }
        #endregion
    }

}
