/*
 * Holds one MySqlConnection built from the constructor's credentials, plus helpers that open it,
 * run a statement, turn rows into string lists keyed by column name and close it again.
 * OpenConnection and CloseConnection keep a DBstate flag. Closing never resets that flag, so every
 * open after the first closes the connection before reopening. Query derives its column keys by
 * parsing the SELECT text, so callers read results by the names or aliases written in their SQL.
 * Other methods read and write config rows, recreate the database through the mysql client, or
 * load a dump with MySqlScript.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using System.Diagnostics;
using MySql.Data.MySqlClient;

namespace MeltaNo
{
    public enum DBstate
    {
        Connected,
        ConnectedNoDB,
        NotConnected
    }

    public class DBConnect
    {
        public string DB_User { get; }
        public string DB_Name { get; }
        public string DB_Host { get; }
        public string DB_Password { get; }
        private string DB_Charset = "utf8mb4";

        public MySqlConnection connection;
        private const int QueryTimeout = 10000;
        public DBstate DBstate = DBstate.NotConnected;

        //Constructor
        public DBConnect(string db, string host, string user, string pass)
        {
            Initialize(db, host, user, pass);
            DB_User = user;
            DB_Name = db;
            DB_Host = host;
            DB_Password = pass;
        }

        //Used to test if parameters are accurate
        public void TestConnection()
        {
            OpenConnection();
            CloseConnection();
        }

        //Initialize values
        private void Initialize(string database, string host, string user, string password)
        {
            String constr;
            // The connection is only created here; nothing connects until OpenConnection or
            // another caller opens it.
            constr = "SERVER=" + host + ";" +
            "DATABASE=" + database + ";" +
            "UID=" + user + ";" +
            "PASSWORD=" + password + ";" +
            "charset=" + DB_Charset + ";";

            connection = new MySqlConnection(constr);
        }

        //open connection to database
        private bool OpenConnection()
        {
            // DBstate stays Connected after any earlier successful open, so this closes a
            // connection that may still be open before Open runs again.
            if (DBstate != DBstate.NotConnected)
            {
                CloseConnection();
            }
            try
            {
                connection.Open();
                DBstate = DBstate.Connected;
                return true;
            }
            catch (MySqlException ex)
            {
                switch (ex.Number)
                {
                    // Error number 0 with an Access denied message is treated as bad credentials
                    // and rethrown. Any other number 0 sets ConnectedNoDB and returns false, so
                    // Query and the other callers skip their statement and return their empty
                    // defaults.
                    case 0:  //Bad username or password
                        if (Regex.Match(ex.Message, "Access denied").Success)
                        {
                            DBstate = DBstate.NotConnected;
                            throw;
                        }
                        DBstate = DBstate.ConnectedNoDB;
                        return false;

                    case 1042: //No network
                        DBstate = DBstate.NotConnected;
                        throw;
                    default:
                        DBstate = DBstate.NotConnected;
                        throw;
                }
            }
        }

        //Close connection
        private bool CloseConnection()
        {
            try
            {
                connection.Close();
                return true;
            }
            catch (MySqlException)
            {
                return false;
            }
        }

        public string getDateTime()
        {
            DateTime now = DateTime.Now;
            String sqlFormattedDate = "yyyy/MM/dd HH:mm:ss";
            return now.ToString(sqlFormattedDate);
        }

		public Dictionary<string, List<string>> Query(string query, int timeout = QueryTimeout)
        {
            // The pattern allows at most one whitespace character before SELECT. Anything else,
            // including WITH or SHOW statements, goes to ExecuteNonQuery and returns an empty
            // dictionary.
            bool isReturnResultExpected = Regex.IsMatch(query.ToUpper(), @"^\s?SELECT");

            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();

            if (OpenConnection() && DBstate == DBstate.Connected)
            {
                using (MySqlCommand command = new MySqlCommand(query, this.connection))
                {
                    command.CommandTimeout = timeout;
                    if (isReturnResultExpected)
                    {
                        //Matches select
                        string[] columnNames = getColumnsFromQuery(query);
                        //Initialize table column references
                        foreach (string columnName in columnNames)
                        {
                            result.Add(columnName, new List<string>());

                        }
                        try
                        {
                            using (MySqlDataReader reader = command.ExecuteReader())
                            {
                                //loop over all rows
                                while (reader.Read())
                                {
                                    int i = 0;
                                    foreach (string columnName in columnNames)
                                    {
                                        //Force null values to string. Otherwise program throws an exception.
                                        try
                                        {
                                            // Values are paired with the parsed names by position
                                            // i, so the parsed list must match the reader's
                                            // columns in number and order.
                                            result[columnName].Add(reader[i] + "");
                                        }
                                        catch (MySql.Data.Types.MySqlConversionException)
                                        {
                                            result[columnName].Add("");
                                        }

                                        i++;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            throw;
                        }

                    }
                    else
                    {
                        //Does not match select
                        command.ExecuteNonQuery();
                    }
                }
                // The close runs only after the reader finishes; if the reader throws, the
                // connection stays open until the next OpenConnection closes it.
                CloseConnection();
                return result;
            }

            return result;
        }

        /// <summary>
        /// Trace: for SELECT COUNT(X) AS TOTAL, NAME FROM T, the leading keyword is removed and the
        /// text is cut at FROM. Stripping parentheses leaves COUNT AS TOTAL, NAME, and lowercasing,
        /// splitting and alias handling give total and name. Keys always come back lowercase.
        /// </summary>
        private string[] getColumnsFromQuery(string query) {
            String queryColumns = Regex.Replace(query.ToUpper(), @"^\s?(SELECT||UPDATE||DELETE|INSERT)", "");
            if (queryColumns.ToUpper().IndexOf(" FROM ") > 0) {
                queryColumns=queryColumns.Substring(0,queryColumns.ToUpper().IndexOf(" FROM "));
            }
            queryColumns = Regex.Replace(queryColumns.ToUpper(), "DISTINCT", "");
            queryColumns = parseOutParen(queryColumns);
            string[] columnNames = queryColumns.ToLower().Split(',');
            ///remove leading/ trailing whitespace from column names
            for (int i = 0; i < columnNames.Length; i++)
            {
                //Account for renamed columns
                if (columnNames[i].IndexOf(" as ") > -1)
                {
                    int positionOfAs = columnNames[i].IndexOf(" as ");
                    columnNames[i] = columnNames[i].Substring(positionOfAs + 4);
                }

                columnNames[i] = columnNames[i].Trim();
            }

            return columnNames;
        }

        //For correctly parsing out SELECT Q() as message FROM...
        public string parseOutParen(string s){
            // Removes the first parenthesised group, after first doing the same to the text from
            // the next '(' on, so nested and sequential groups both go. Trace: F(X),G(Y) recurses
            // on (Y), which becomes empty, giving F(X),G. The span from the first '(' to the first
            // ')' is then removed, giving F,G. Text with no parentheses comes back unchanged.
            string result = s;
            int firstParen = s.IndexOf('(');
            //get subsequent parens
            int secondParen = s.IndexOf('(', firstParen + 1);
            //parse innermost parens first
            if (secondParen > firstParen)
            {
                result = parseOutParen(s.Substring(secondParen));
                result = s.Substring(0, secondParen) + result;
            }
            int closingParen = result.IndexOf(')');
            if (closingParen == -1){
                return result;
            }
            result = result.Remove(firstParen, closingParen - firstParen + 1);
            return result;
        }

		public string readConfigTable(string section, string name, string app = "Billing", string compname = "ALL")
        {
            string config_value = "";
            string query = "select ";
            if (section.Length > 0 && name.Length > 0)
            {
                // Each value is escaped before being quoted into the SQL, and Query keys the
                // result by the parsed names value and section.
                query = "select value,section from config where section = '" + MySqlHelper.EscapeString(section) + "' and name = '" + MySqlHelper.EscapeString(name) + "' and app = '" + MySqlHelper.EscapeString(app ?? "") + "' and compname = '" + MySqlHelper.EscapeString(compname ?? "") + "' ";
                try
                {
                    var resultArr = Query(query);
                    List<string> result = resultArr["value"];
                    if (result.Count > 0)
                    {
                        config_value = result[0];
                    }
					else {
						// Logger.Log throws unless Logger.setup has been called, so both logging
						// calls here depend on that setup.
						Logger.Log("Unknown variable in function:readConfigTable(). section = '" + section + "' and name = '" + name + "' and app = '" + app + "' and compname = '" + compname, LogLevel.Error);
					}
                }
                catch (Exception e)
                {
                    Logger.Log("Exception in database function:readConfigTable() " + e.Message, LogLevel.Error);
                }
            }

            return config_value;
        }

		public string selectConfig(string tableColumn, string where, int timeout = QueryTimeout){

			// tableColumn must have the form table.column, and the where text is inserted as
			// given. With LIMIT 1 the loop reads at most one row, so an empty string comes back
			// when nothing matches or OpenConnection returns false.
			string table = tableColumn.Split('.')[0];
			string column = tableColumn.Split('.')[1];
			if (where != "" && where != null) {
				where = " WHERE " + where;
			}
			string query = "SELECT " + column + " FROM " + table + where + " LIMIT 1";
			string config_value = "";
			if (OpenConnection() && DBstate == DBstate.Connected)
			{
				using (MySqlCommand command = new MySqlCommand(query, this.connection))
				{
					command.CommandTimeout = timeout;

					using (MySqlDataReader reader = command.ExecuteReader())
					{
						//loop over all rows
						while (reader.Read())
						{
							//Force null values to string. Otherwise program throws an exception.
							config_value = reader[column] + "";
						}
					}
				}
				CloseConnection();
				return config_value; 
			}
			return config_value;
		}

		public void updateConfig(string tableColumn, string value, string where, int timeout = QueryTimeout){
			string table = tableColumn.Split('.')[0];
			string column = tableColumn.Split('.')[1];
			string query;
			if(table.ToUpper() == "CONFIG"){ //Configs runtime attempts update followed by insert if update does not succeed.
				//Config table has a unique index for upsert operations which we will exploit in the query.
				//For any other table this will fail.
				string[] splittedWhere = where.ToUpper().Replace(" AND ","#").Split('#');
				string section = "";
				string name = "";
				string app = "";
				// Each clause must be written exactly as SECTION='x', NAME='x' or APP='x' with no
				// spaces around the equals sign, because fixed offsets strip the prefix and
				// closing quote. Trace: section='General' becomes SECTION='GENERAL', Substring(9,
				// 17 - 10) yields GENERAL, and it is stored lowercased as general. A clause
				// shorter than seven characters makes Substring throw.
				foreach(string expr in splittedWhere){
					if(expr.Substring(0,7) == "SECTION"){
						section = expr.Substring(9,expr.Length - 10).ToLower();
					}else if(expr.Substring(0,4) == "NAME"){
						name = expr.Substring(6,expr.Length - 7).ToLower();
					}else if(expr.Substring(0,3) == "APP"){
						app = expr.Substring(5,expr.Length - 6).ToLower();
					}
				}
				query = "insert into config (section, name, `value`, app) values ('"+ MySqlHelper.EscapeString(section) + "','" + MySqlHelper.EscapeString(name) + "','" + MySqlHelper.EscapeString(value ?? "") + "','" + MySqlHelper.EscapeString(app) + "') on duplicate key update `value`=values(`value`)";
			}else{
				if (where != "" && where != null) {
					where = " WHERE " + where;
				}
				// Other tables get a plain UPDATE of the named column; the where text goes in as
				// given and only the value is escaped.
				query = "update " + table + " SET " + column + " = '" + MySqlHelper.EscapeString(value ?? "") + "'" + where;
				}
			if (OpenConnection() && DBstate == DBstate.Connected)
			{
				using (MySqlCommand command = new MySqlCommand())
				{
					command.CommandTimeout = timeout;
					command.CommandText = query;
					command.Connection = this.connection;
					command.ExecuteNonQuery();
				}
				CloseConnection();
			}
			
		}


        public bool hasPTempHL7message()
        {
            string query = "select hl7message from patient_temp limit 1";
            bool worked;
            // Query opens the connection again on its own, first closing this one because DBstate
            // is now Connected. The result is true when the SELECT runs without throwing, and
            // false when it throws or the first open returns false.
            if (OpenConnection() == true)
            {
                try
                {
                    Query(query);
                    worked = true;
                }
                catch (Exception) {
                    worked = false;
                }
            }
            else
            {
                return false;
            }
            return worked; 
        }
        
        public void MysqlNewDatabase()
        {
            // The key @@basedir comes from getColumnsFromQuery, which finds no FROM and keeps the
            // whole expression as the column name.
            string dockerbase = Query("select @@basedir")["@@basedir"][0];
            ProcessStartInfo StartMysql = new ProcessStartInfo();
            StartMysql.FileName = dockerbase + "bin\\mysql.exe";
            StartMysql.RedirectStandardInput = true;
            StartMysql.RedirectStandardOutput = false;
            StartMysql.RedirectStandardError = false;
            StartMysql.CreateNoWindow = true;
            
            if (DB_Password == "")
            {
                StartMysql.Arguments = string.Format(" -u{0} -h{1} --force", quoteArgument(DB_User), quoteArgument(DB_Host));
            }
            else
            {
                StartMysql.Arguments = string.Format(" -u{0} -p{1} -h{2} --force", quoteArgument(DB_User), quoteArgument(DB_Password), quoteArgument(DB_Host));
            }
            StartMysql.UseShellExecute = false;
            
            try
            {
                using (Process Proc = Process.Start(StartMysql))
                {
                    // Backticks inside the name are doubled so it stays one quoted identifier.
                    // --force lets the client go on to CREATE even if DROP fails, for example when
                    // the database does not exist yet.
                    string quotedName = (DB_Name ?? "").Replace("`", "``");
                    Proc.StandardInput.WriteLine("DROP database `" + quotedName + "`;");
                    Proc.StandardInput.WriteLine("CREATE database `" + quotedName + "`;");
                    Proc.StandardInput.Close();
                    Proc.WaitForExit();

                }
            }
            catch
            {
                throw;
            }

        }

        private static string quoteArgument(string value)
        {
            // Follows Windows command-line quoting: backslashes before a quote are doubled and the
            // quote escaped, and trailing backslashes are doubled because the closing quote
            // follows them. Trace: a"b becomes "a\"b" and x\ becomes "x\\".
            string escaped = Regex.Replace(value ?? "", @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        public void MysqlImportProcess(string data)
        {
            // Rewrites the dump's CREATE DATABASE and USE statements to name DB_Name, so the
            // script loads into this object's database whatever name the dump was taken from.
            data = Regex.Replace(data, @"CREATE DATABASE \/\*\!32312 IF NOT EXISTS\*\/ `.*` \/\*\!40100 DEFAULT CHARACTER SET", @"CREATE DATABASE /*!32312 IF NOT EXISTS*/ `" + DB_Name + "` /*!40100 DEFAULT CHARACTER SET");
            data = Regex.Replace(data, @"USE `.*`;", @"USE `" + DB_Name + "`;");

            if (OpenConnection() && DBstate == DBstate.Connected)
            {
                try
                {
                    MySqlScript scr = new MySqlScript(connection, data);
                    scr.Execute();
                }
                catch
                {
                    throw;
                }
                CloseConnection();
            }
       }
    }
}
