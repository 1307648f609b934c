/*
 * Drives the built ZalreVia.dll end to end. Each request is one JSON line with an action, a
 * sample, a patient id, a finger and the database login, written to a new dotnet process whose
 * single reply line is parsed back. Samples are built byte by byte, so the expected matches and
 * templates follow from the byte-distance comparison and byte-wise averaging in DPUruNet. Tests
 * that enroll first empty the identification table. The enroll helper sends its sample four times,
 * the count Enrollment needs, so one template is stored per call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using MeltaNo;
using Xunit;

// The tests share one database and Logger's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraviFen.Tests
{
    /// <summary>
    /// Runs the built program as its callers do: one JSON line on standard input, one line back.
    /// The database is the one .ci/run makes from src/BraviFen/schema.sql.
    /// </summary>
    public class programTests
    {
        /// <summary>
        /// meltaNoTests reads these to open the same database, while the process receives them
        /// through dbMembers.
        /// </summary>
        public const string dbName = "bravifen_test", dbHost = "127.0.0.1", dbUser = "bravifen", dbPass = "bravifen";
        const string dbMembers = "\"dbName\":\"" + dbName + "\",\"dbHost\":\"" + dbHost + "\",\"dbUser\":\"" + dbUser + "\",\"dbPass\":\"" + dbPass + "\"";

        public static DBConnect db(string name = dbName)
        {
            return new DBConnect(name, dbHost, dbUser, dbPass);
        }

        /// <summary>
        /// A sample as the SDK stand-in reads it: bytes first, first + 1, ...
        /// </summary>
        static string sample(int first, int length = 10)
        {
            // The byte cast wraps values above 255 to 0 and up; sample(100) is the bytes 100 to
            // 109.
            byte[] bytes = Enumerable.Range(first, length).Select(b => (byte)b).ToArray();
            return "<Fid>" + Convert.ToBase64String(bytes) + "</Fid>";
        }

        static string run(string line)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ZalreVia.dll"));
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                process.StandardInput.WriteLine(line);
                // Closing standard input ends the program's input. Standard output is read to the
                // end before WaitForExit, so a full pipe cannot stall the child.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Trim drops the newline that ends the reply.
                return output.Trim();
            }
        }

        static JsonElement request(string action, string fmd, string patient_id = null, int finger = 0, string members = dbMembers)
        {
            // The line is concatenated, not serialized. A null patient_id becomes an empty string,
            // and members is spliced in raw, which lets a test swap a single login field.
            string line = "{\"action\":\"" + action + "\",\"fmd\":\"" + fmd + "\",\"patient_id\":\"" + patient_id + "\",\"finger\":" + finger + "," + members + "}";
            return JsonDocument.Parse(run(line)).RootElement;
        }

        static void clear()
        {
            db().Query("delete from identification");
        }

        static void enroll(string patient_id, string fmd)
        {
            // Four identical samples average to themselves, so the stored template equals fmd.
            for (int i = 0; i < 4; i++)
            {
                request("enroll", fmd, patient_id, 1);
            }
        }

        [Fact]
        public void enrollStoresTemplateAfterFourSamples()
        {
            clear();
            // The fourth sample differs: byte i averages (3*(10+i) + (14+i))/4 = 11+i, which is
            // why the template below is sample(11).
            int[] firsts = { 10, 10, 10, 14 };
            for (int i = 0; i < 3; i++)
            {
                JsonElement partial = request("enroll", sample(firsts[i]), "p1", 3);
                Assert.False(partial.GetProperty("success").GetBoolean());
                // Each of the first three calls is short of the four samples needed and gets the
                // more-data message.
                Assert.Equal("More fingerprint data required.", partial.GetProperty("message").GetString());
            }
            JsonElement done = request("enroll", sample(firsts[3]), "p1", 3);
            Assert.True(done.GetProperty("success").GetBoolean());
            Assert.Equal("p1", done.GetProperty("patient_id").GetString());

            var rows = db().Query("select patient_id, finger, fmd, fmd_construct from identification");
            Assert.Equal(new[] { "p1" }, rows["patient_id"]);
            Assert.Equal("3", rows["finger"][0]);
            // The template is made from all four samples: their byte-wise mean.
            Assert.Equal(sample(11), rows["fmd"][0]);
            // After success, the partial samples are expected to be cleared from fmd_construct.
            Assert.Equal("", rows["fmd_construct"][0]);
        }

        [Fact]
        public void identifyPicksEnrolledPatient()
        {
            clear();
            // This runs on the table that clear has emptied, before any enrollment.
            Assert.Equal("There are no fingerprints enrolled in the system.", request("identify", sample(10)).GetProperty("message").GetString());
            enroll("p1", sample(10));
            enroll("p2", sample(100));
            // The probe matches p2's template at distance 0, against a mean byte distance of 90 to
            // p1.
            JsonElement found = request("identify", sample(100));
            Assert.True(found.GetProperty("success").GetBoolean());
            Assert.Equal("p2", found.GetProperty("patient_id").GetString());
            // The probe is a mean byte distance of 40 from p1 and 50 from p2, and the test expects
            // both to fall outside the match threshold.
            Assert.Equal("no matches", request("identify", sample(50)).GetProperty("message").GetString());
        }

        [Fact]
        public void verifyChecksPatientsOwnFingers()
        {
            clear();
            enroll("p1", sample(10));
            enroll("p2", sample(100));
            JsonElement passed = request("verify", sample(10), "p1");
            Assert.True(passed.GetProperty("success").GetBoolean());
            Assert.Equal("p1", passed.GetProperty("patient_id").GetString());
            // The probe matches only p2, but verify compares it against p1's fingers alone, so it
            // fails with a JSON null patient_id.
            JsonElement failed = request("verify", sample(100), "p1");
            Assert.False(failed.GetProperty("success").GetBoolean());
            Assert.Equal(JsonValueKind.Null, failed.GetProperty("patient_id").ValueKind);
            Assert.Equal("There are no fingerprints enrolled for this patient.", request("verify", sample(10), "p3").GetProperty("message").GetString());
        }

        [Fact]
        public void plainTextReplies()
        {
            // These replies are plain text, not JSON, so they are compared as raw strings.
            Assert.Equal("ZalreVia.exe version = 1.0.0", run("{\"action\":\"info\"}"));
            Assert.Equal("Invalid action. Supported actions are identify, verify, enroll, and info.", run("{\"action\":\"scan\"}"));
            Assert.StartsWith("Error parsing JSON.", run("action=info"));
        }

        [Fact]
        public void enrollRefusedSampleStoresNothing()
        {
            clear();
            request("enroll", sample(10), "p1", 2);
            // A 5-byte sample next to the stored 10-byte one fails the length check, which
            // CreateEnrollmentFmd makes before it counts samples. The reply is therefore
            // DP_FAILURE rather than a request for more data, and fmd_construct keeps only the
            // first sample.
            JsonElement refused = request("enroll", sample(10, 5), "p1", 2);
            Assert.False(refused.GetProperty("success").GetBoolean());
            Assert.Equal("DP_FAILURE", refused.GetProperty("message").GetString());
            Assert.Equal(new[] { sample(10) }, db().Query("select fmd_construct from identification")["fmd_construct"]);
        }

        [Fact]
        public void wrongPasswordReportsServerMessage()
        {
            // Only the password value changes in the spliced login. The server's own access-denied
            // text is expected back in message.
            JsonElement result = request("identify", sample(10), members: dbMembers.Replace("\"dbPass\":\"" + dbPass, "\"dbPass\":\"wrong"));
            Assert.False(result.GetProperty("success").GetBoolean());
            Assert.Contains("Access denied", result.GetProperty("message").GetString());
        }
    }
}
