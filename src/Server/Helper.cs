/*
 * Provides the server's MySQL access and its file logging. Each query helper opens a new
 * connection from the Connection setting, fills a DataSet or DataTable through an adapter, and
 * disposes of everything. Failures are passed on to the caller. WriteLog echoes each line to the
 * console and appends it to an hourly file under LogPath, choosing a separate SLA file when passed
 * -1.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using MySql.Data.MySqlClient;

namespace RalleLor.CRIMS.Server
{
    public class Helper
    {
        /// <summary>
        /// Both are read once when the type loads; a missing setting makes any use of Helper throw.
        /// </summary>
        private static string logPath = ConfigurationSettings.AppSettings["LogPath"].ToString();
        private static string connectionString = ConfigurationSettings.AppSettings["Connection"].ToString();

        /// <summary>
        /// Describes one stored procedure argument: its name without the @, its value as text, and
        /// a type name that ExecuteSp maps to a MySqlDbType.
        /// </summary>
        public class Parameter
        {
            public string Param { get; set; }
            public string Value { get; set; }
            public string DbType { get; set; }
            public bool IsOutput { get; set; }
        }

        /// <summary>
        /// Runs a stored procedure and returns its result sets. Any failure, including a bad
        /// connection, is thrown on to the caller.
        /// </summary>
        public static DataSet ExecuteSp(string spName, List<Helper.Parameter> spParam = null)
        {
            DataSet ds = new DataSet();
            try
            {
                using (MySqlConnection connection = new MySqlConnection(connectionString))
                {
                    using (MySqlCommand command = new MySqlCommand(spName, connection))
                    {
                        // spName is run as a procedure name, not as SQL text.
                        command.CommandType = CommandType.StoredProcedure;

                        if (spParam != null)
                        {
                            List<MySqlParameter> parameters = new List<MySqlParameter>();
                            foreach (Helper.Parameter param in spParam)
                            {
                                MySqlDbType dbType = MySqlDbType.String;
                                // Matched exactly against lower-case names after trimming; an
                                // unmatched name stays String, and a null DbType throws.
                                switch (param.DbType.Trim())
                                {
                                    case "int16":
                                        dbType = MySqlDbType.Int16;
                                        break;
                                    case "int32":
                                        dbType = MySqlDbType.Int32;
                                        break;
                                    case "int64":
                                        dbType = MySqlDbType.Int64;
                                        break;
                                    case "string":
                                        dbType = MySqlDbType.String;
                                        break;
                                    case "date":
                                        dbType = MySqlDbType.Date;
                                        break;
                                    // Both "double" and the spelling "doube" select Double.
                                    case "double":
                                    case "doube":
                                        dbType = MySqlDbType.Double;
                                        break;
                                    case "datetime":
                                        dbType = MySqlDbType.DateTime;
                                        break;
                                }

                                // The @ prefix is added here, so callers pass names such as
                                // p_LaneId. The value is passed on as the string given.
                                parameters.Add(new MySqlParameter()
                                {
                                    MySqlDbType = dbType,
                                    ParameterName = "@" + param.Param,
                                    Value = param.Value
                                });
                            }
                            command.Parameters.AddRange(parameters.ToArray());
                        }

                        using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
                        {
                            // Produces one table per result set, in order; callers such as
                            // GetHardware index them by position.
                            adapter.Fill(ds);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return ds;
        }

        /// <summary>
        /// The query runs as raw text with no parameters; the type argument is never read. Errors
        /// are logged and thrown on to the caller.
        /// </summary>
        public static DataTable GetDataTableByQuery(string query, int type = 0)
        {
            DataTable dt = new DataTable();
            try
            {
                using (MySqlConnection connection = new MySqlConnection(connectionString))
                {
                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.CommandType = CommandType.Text;
                        using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
                        {
                            adapter.Fill(dt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("GetDataTable. Error=" + ex.ToString());
                throw;
            }
            return dt;
        }

        /// <summary>
        /// A failure is logged and thrown on to the caller, so it is not taken for an empty result.
        /// Commands that return no rows, such as INSERT or UPDATE, also run through this method.
        /// </summary>
        public static DataTable GetDataTableByParameterizedQuery(string query, params MySqlParameter[] parameters)
        {
            DataTable dt = new DataTable();
            try
            {
                using (MySqlConnection connection = new MySqlConnection(connectionString))
                {
                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.CommandType = CommandType.Text;
                        // An explicit null argument is skipped; calling with no parameters gives
                        // an empty array instead.
                        if (parameters != null)
                            command.Parameters.AddRange(parameters);
                        using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
                        {
                            adapter.Fill(dt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("GetDataTable. Error=" + ex.ToString());
                throw;
            }
            return dt;
        }

        public static void WriteLog(string strMessage)
        {
            // Count 0 still appends " (0)" to the line in the file.
            WriteLog(strMessage, 0);
        }

        /// <summary>
        /// A registeredClientCount of -1 selects the SLA file and drops the count suffix. Any other
        /// value goes to the server file, with the count in parentheses.
        /// </summary>
        public static void WriteLog(string strMessage, int registeredClientCount)
        {
            // Every exception here is swallowed, so logging never throws to a caller.
            try
            {
                // The console line is written before any file work, so it appears even when the
                // file cannot be written.
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss:fff") + " \t " + strMessage);

                IsFolderExist(logPath);

                // The name carries the day and the hour, so a new file starts each hour, for
                // example crims_server_dd_MM_yyyy HH.txt.
                string filePath = Path.Combine(logPath, "crims_server_" + DateTime.Now.ToString("dd_MM_yyyy HH") + ".txt");
                if (registeredClientCount == -1)
                {
                    filePath = Path.Combine(logPath, "SLALog_" + DateTime.Now.ToString("dd_MM_yyyy HH") + ".txt");
                }

                if (!File.Exists(filePath))
                {
                    using (FileStream created = File.Create(filePath))
                    {
                    }
                }

                // Appending with ReadWrite sharing leaves the file open to other readers and
                // writers at the same time.
                using (FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter writer = new StreamWriter(fs))
                    {
                        writer.Write(DateTime.Now.ToString("HH:mm:ss:fff") + " \t ");
                        if (registeredClientCount == -1)
                            writer.Write(strMessage);
                        else
                            writer.Write(strMessage + " (" + registeredClientCount.ToString() + ")");
                        writer.Write(Environment.NewLine);
                        writer.Close();
                        fs.Close();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the folder when it is missing, and returns false only when checking or creating
        /// throws. WriteLog ignores the result; a missing folder then makes the file step fail, and
        /// that failure is swallowed.
        /// </summary>
        public static bool IsFolderExist(string Path)
        {
            bool result = false;
            try
            {
                if (Directory.Exists(Path).Equals(false))
                {
                    Directory.CreateDirectory(Path);
                    result = true;
                }
                else
                {
                    result = true;
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }
    }
}
