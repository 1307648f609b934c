/*
 * Handles one request per process: it reads a single JSON line from standard input, dispatches on
 * its action and writes one line of output. identify, verify and enroll build a DBConnect from the
 * request's credentials, read stored rows from the identification table and hand them to scanner
 * for matching or enrollment. They print a scanResult as JSON, and any exception on these paths
 * becomes a scanResult with success false and the exception text. Enrollment also writes back,
 * inserting the row for a patient and finger on the first scan and updating it afterwards.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using MySql.Data.MySqlClient;
using MeltaNo;

namespace BraviFen
{
    class Program
    {
        public static int sensitivity = 2000000;
        public static string version = "1.0.0" ;
        public static string token = "";
        public static string base_url = "";

        static void Main(string[] args)
        {
            command phpCommand = null;
            try
            {
             // A null line from closed input makes GetBytes throw inside jsonParse, so it lands in
             // the same catch as malformed JSON.
             phpCommand = jsonParse<command>(Console.ReadLine());
            }
            catch
            {
                Console.WriteLine("Error parsing JSON. Format should be {action:'some action', fmd:'fmd data'}");
                return;
            }

            switch ((phpCommand.action ?? "").ToLower()) {
                case ("identify"):
                    try
                    {
                        Console.WriteLine(jsonStringify<scanResult>(doIdentify(phpCommand)));
                    }
                    catch (Exception e)
                    {
                        // Errors go to standard output in the same JSON shape as normal results,
                        // so the caller parses both the same way.
                        Console.WriteLine(jsonStringify<scanResult>(new scanResult(false, null, e.Message)));
                    }
                    break;
                case ("verify"):
                    try
                    {
                        Console.WriteLine(jsonStringify<scanResult>(doVerify(phpCommand)));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(jsonStringify<scanResult>(new scanResult(false, null, e.Message)));
                    }
                    break;
                case ("enroll"):
                    try
                    {
                        Console.WriteLine(jsonStringify<scanResult>(doEnroll(phpCommand)));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(jsonStringify<scanResult>(new scanResult(false, null, e.Message)));
                    }
                    break;
                
                case ("info"):
                    Console.WriteLine("ZalreVia.exe version = " + version);
                    return;
                default:
                    Console.WriteLine("Invalid action. Supported actions are identify, verify, enroll, and info.");
                    break;
            }
        }

        private static scanResult doIdentify(command phpCommand) {
            DBConnect DB = new DBConnect(phpCommand.dbName, phpCommand.dbHost, phpCommand.dbUser, phpCommand.dbPass);
            // The LIKE filter drops rows whose fmd is empty, which is what an enrollment still in
            // progress stores, so only finished enrollments are compared.
            string query = "SELECT patient_id, fmd FROM identification where fmd like '%fid%'";
            // DBConnect.Query names the result columns by parsing the SELECT text, giving the keys
            // patient_id and fmd here. If its OpenConnection returns false it gives back an empty
            // dictionary, and the lookup below then throws, which Main reports as a failed scan.
            Dictionary<string, List<string>> sqlResult = DB.Query(query);
            if (sqlResult["patient_id"].Count < 1)
            {
                return new scanResult(false, null, "There are no fingerprints enrolled in the system.");
            }
            // Both arrays come from the same rows in the same order, so the index scanner finds in
            // the fmd array selects the matching patient id.
            return scanner.doIdentify(sqlResult["patient_id"].ToArray(), sqlResult["fmd"].ToArray(), phpCommand.fmd);
        }

        private static scanResult doVerify(command phpCommand)
        {
            DBConnect DB = new DBConnect(phpCommand.dbName, phpCommand.dbHost, phpCommand.dbUser, phpCommand.dbPass);
            string query = "SELECT patient_id, fmd FROM identification where fmd like '%fid%' and patient_id=@patient_id";
            Dictionary<string, List<string>> sqlResult = runQuery(DB, query,
                new MySqlParameter("@patient_id", phpCommand.patient_id ?? ""));
            if (sqlResult["patient_id"].Count < 1)
            {
                return new scanResult(false, phpCommand.patient_id, "There are no fingerprints enrolled for this patient.");
            }
            return scanner.doVerify(phpCommand.patient_id, sqlResult["fmd"].ToArray(), phpCommand.fmd);
        }

        private static scanResult doEnroll(command phpCommand)
        {
            // get in progress fmd_construct
            DBConnect DB = new DBConnect(phpCommand.dbName, phpCommand.dbHost, phpCommand.dbUser, phpCommand.dbPass);
            // At most one row per patient and finger is expected, because enrollment updates the
            // first row found here and inserts only when none exists.
            string query = "SELECT identification_id, fmd_construct FROM identification where patient_id=@patient_id and finger=@finger";
            Dictionary<string, List<string>> sqlResult = runQuery(DB, query,
                new MySqlParameter("@patient_id", phpCommand.patient_id ?? ""),
                new MySqlParameter("@finger", phpCommand.finger.ToString()));
            string fmd_construct = null;
            string identification_id = null;
            if (sqlResult["fmd_construct"].Count > 0)
            {
                identification_id = sqlResult["identification_id"][0];
                fmd_construct = sqlResult["fmd_construct"][0];
            }

            // Trace: on a first scan fmd_construct is null and scanner tries to enroll from the
            // single new fmd. If it answers in_progress, that fmd text is stored as fmd_construct
            // with fmd empty. The next scan of the same finger reads the text back and scanner
            // appends it to the new fmd, so the collected scans grow until enrollment succeeds and
            // fmd_construct is cleared.
            enrollmentResult enrollmentResult = scanner.doEnroll(phpCommand.patient_id, phpCommand.finger.ToString(), phpCommand.fmd, fmd_construct);

            // store result
            if (enrollmentResult.status == enrollmentResult.enrollmentStatus.success || enrollmentResult.status == enrollmentResult.enrollmentStatus.in_progress) {
                // An error status never arrives here, because scanner throws for every result code
                // other than success and more data required.
                updateIdentification(DB, phpCommand, identification_id, enrollmentResult.fmd, enrollmentResult.fmd_construct);
            }
            return new scanResult(enrollmentResult.status == enrollmentResult.enrollmentStatus.success, phpCommand.patient_id, enrollmentResult.message);
        }

        private static void updateIdentification(DBConnect DB, command phpCommand, string identification_id, string fmd, string fmd_construct) {
            try
            {
                string query;
                if (identification_id != null)
                {
                    // On success fmd_construct is null and is saved as an empty string, clearing
                    // the collected scans. On in_progress fmd is saved empty, which keeps the row
                    // out of identify and verify.
                    query = "UPDATE identification SET fmd = @fmd, fmd_construct=@fmd_construct where identification_id=@identification_id";
                    runQuery(DB, query,
                        new MySqlParameter("@fmd", fmd ?? ""),
                        new MySqlParameter("@fmd_construct", fmd_construct ?? ""),
                        new MySqlParameter("@identification_id", identification_id));
                } else
                {
                    query = "INSERT into identification (patient_id, finger, fmd, fmd_construct) values(@patient_id, @finger, @fmd, @fmd_construct)";
                    runQuery(DB, query,
                        new MySqlParameter("@patient_id", phpCommand.patient_id ?? ""),
                        new MySqlParameter("@finger", phpCommand.finger.ToString()),
                        new MySqlParameter("@fmd", fmd ?? ""),
                        new MySqlParameter("@fmd_construct", fmd_construct ?? ""));
                }
            }
            catch { 
                throw;
            }
        }

        private static string sqlEscape(string value)
        {
            return MySqlHelper.EscapeString(value ?? "");
        }

        /// <summary>
        /// Unlike DBConnect.Query, this takes column keys from the reader's own field names,
        /// lowercased, and binds values as parameters. Every cell becomes a string: a database NULL
        /// turns into an empty string through concatenation, and a value the driver cannot convert
        /// is stored as an empty string too.
        /// </summary>
        private static Dictionary<string, List<string>> runQuery(DBConnect DB, string query, params MySqlParameter[] parameters)
        {
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
            using (MySqlCommand command = new MySqlCommand(query, DB.connection))
            {
                command.CommandTimeout = 10000;
                command.Parameters.AddRange(parameters);
                // The connection is opened directly, so DBstate does not change. The finally block
                // closes it because doEnroll reuses the same connection object for the write that
                // follows, and opening an already open connection throws.
                DB.connection.Open();
                try
                {
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        string[] columnNames = new string[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            columnNames[i] = reader.GetName(i).ToLower();
                            result[columnNames[i]] = new List<string>();
                        }
                        while (reader.Read())
                        {
                            for (int i = 0; i < columnNames.Length; i++)
                            {
                                //Force null values to string.
                                try
                                {
                                    result[columnNames[i]].Add(reader[i] + "");
                                }
                                catch (MySql.Data.Types.MySqlConversionException)
                                {
                                    result[columnNames[i]].Add("");
                                }
                            }
                        }
                    }
                }
                finally
                {
                    DB.connection.Close();
                }
            }
            return result;
        }

        private static T jsonParse<T>(string json)
        {
            using (MemoryStream stream = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(json)))
            {
                return (T)(new DataContractJsonSerializer(typeof(T))).ReadObject(stream);
            }
        }

        private static string jsonStringify<T>(T dataObject)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            MemoryStream memoryStream = new MemoryStream();
            serializer.WriteObject(memoryStream, dataObject);
            memoryStream.Position = 0;
            StreamReader sr = new StreamReader(memoryStream);

            String jsonString = sr.ReadToEnd();
            sr.Close();
            memoryStream.Close();
            return jsonString; 
        }
    }
}
