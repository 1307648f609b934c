/*
 * Wraps the DPUruNet calls: each method turns stored fmd strings into Fmd objects and either
 * compares a probe against them or builds an enrollment from them. Results return to Program as
 * objects, and failures leave as exceptions that Program turns into error output.
 */
using System;
using System.Runtime.Serialization.Json;
using DPUruNet;
using System.Text.RegularExpressions;

namespace BraviFen
{
    static class scanner
    {
        /// <summary>
        /// Any NullReferenceException raised in the try block is replaced by an exception with the
        /// message No scanners found!, while other exceptions, including no matches, pass through
        /// unchanged.
        /// </summary>
        public static scanResult doIdentify(string[] patient_ids, string[] fmds, string testFmd)
        {
            try
            {
                if (fmds.Length < 1)
                    throw new Exception("No fmds in the system");

                Fmd[] comparisonFmds = stringArrayToFmd(fmds);
                // Asks for one candidate; Indexes[0][0] is the position of the first reported
                // match in comparisonFmds, which lines up with patient_ids.
                IdentifyResult identifyResult = Comparison.Identify(Fmd.DeserializeXml(testFmd), 0, comparisonFmds, Program.sensitivity, 1);
                if (identifyResult.Indexes.Length != 0)
                {
                    return new scanResult(true, patient_ids[identifyResult.Indexes[0][0]]);

                }
                throw new Exception("no matches");

            }
            catch(Exception e)
            {
                if (e is NullReferenceException)
                {
                    throw new Exception("No scanners found!");
                }
                throw;
            }
        }

        public static enrollmentResult doEnroll(string patient_id, string finger_num, string fmds, string fmd_construct)
        {
            try
            {
                if (fmd_construct != null && fmd_construct != ""){
                    // Stored scans are appended after the new one, joined by CRLF to match the
                    // split below. This joined text becomes the next fmd_construct when more data
                    // is needed.
                    fmds = fmds + "\r\n" + fmd_construct;
                }
                Fmd[] enrollmentFmds = stringArrayToFmd(Regex.Split(fmds, "\r\n"));
                DataResult<Fmd> result = Enrollment.CreateEnrollmentFmd(Constants.Formats.Fmd.ANSI, enrollmentFmds);

                if (result.ResultCode == Constants.ResultCode.DP_SUCCESS)
                {

                    return new enrollmentResult(enrollmentResult.enrollmentStatus.success, Fmd.SerializeXml(result.Data), null, "Fingerprint successfully enrolled");
                
                }else if (result.ResultCode == Constants.ResultCode.MORE_DATA_REQUIRED){
                    return new enrollmentResult(enrollmentResult.enrollmentStatus.in_progress, null, fmds, "More fingerprint data required.");
                }
                // Any other result code becomes an exception whose message is the code's name.
                throw new Exception(result.ResultCode.ToString());
            } catch(Exception e)
            {
                if (e is NullReferenceException)
                {
                    throw new Exception("No scanners found!");
                }
                throw;
            }
        }

        public static scanResult doVerify(string patient_id, string[] fmds, string testFmd)
        {
            try
            {
                Fmd[] comparisonFmds = stringArrayToFmd(fmds);
                IdentifyResult identifyResult = Comparison.Identify(Fmd.DeserializeXml(testFmd), 0, comparisonFmds, Program.sensitivity, 1);
                // Exactly one reported index counts as a match; otherwise the result has success
                // false and no patient id.
                if (identifyResult.Indexes.Length == 1)
                {
                    return new scanResult(true, patient_id);

                }
                return new scanResult(false, null);
             
            }
            catch {
                throw;
            }
        }

        /// <summary>
        /// Keeps order, so entry n of the result comes from the nth string, which the index lookup
        /// in doIdentify relies on.
        /// </summary>
        private static Fmd[] stringArrayToFmd(string[] stringFmds) {
            Fmd[] fmdArray = new Fmd[stringFmds.Length];
            int i = 0;
            foreach (string stringFmd in stringFmds)
            {
                fmdArray[i] = Fmd.DeserializeXml(stringFmd);
                i++;
            }
            return fmdArray;
        }
    }
}
