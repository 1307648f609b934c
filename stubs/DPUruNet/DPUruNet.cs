// Stand-in for the fingerprint reader SDK's namespace DPUruNet, which no package registry serves.
// It holds only the members that BraviFen calls. A sample (Fmd) is a run of bytes, written as
// <Fid>base64 of the bytes</Fid>; two samples differ by the mean distance of their bytes, and an
// enrollment template is the byte-wise mean of its samples. No reader device is involved.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DPUruNet
{
    public static class Constants
    {
        public enum ResultCode
        {
            DP_SUCCESS = 0,
            // Samples that cannot be combined: empty, or of different lengths.
            DP_FAILURE = 1,
            // Enrollment has fewer samples than it needs.
            MORE_DATA_REQUIRED = 96076079
        }

        public static class Formats
        {
            public enum Fmd
            {
                ANSI
            }
        }
    }

    public class Fmd
    {
        internal Fmd(byte[] bytes)
        {
            Bytes = bytes;
        }

        internal byte[] Bytes { get; }

        public static string SerializeXml(Fmd fmd)
        {
            return new XElement("Fid", Convert.ToBase64String(fmd.Bytes)).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Throws on text that is not XML with the root element Fid holding base64.
        /// </summary>
        public static Fmd DeserializeXml(string xml)
        {
            XElement root = XElement.Parse(xml);
            if (root.Name != "Fid")
            {
                throw new FormatException("Not an Fid element: " + root.Name);
            }
            return new Fmd(Convert.FromBase64String(root.Value.Trim()));
        }
    }

    public class DataResult<T>
    {
        public DataResult(Constants.ResultCode resultCode, T data)
        {
            ResultCode = resultCode;
            Data = data;
        }

        public Constants.ResultCode ResultCode { get; }
        public T Data { get; }
    }

    public class IdentifyResult
    {
        public IdentifyResult(int[][] indexes)
        {
            Indexes = indexes;
        }

        /// <summary>
        /// One entry a match, best first: { candidate index, view index }.
        /// </summary>
        public int[][] Indexes { get; }
    }

    public static class Comparison
    {
        /// <summary>
        /// 0 for equal bytes, int.MaxValue for samples of different lengths or with no bytes;
        /// otherwise the mean byte distance scaled from 0..255 to 0..int.MaxValue.
        /// </summary>
        private static int Dissimilarity(Fmd a, Fmd b)
        {
            if (a.Bytes.Length != b.Bytes.Length || a.Bytes.Length == 0)
            {
                return int.MaxValue;
            }
            long distance = 0;
            for (int i = 0; i < a.Bytes.Length; i++)
            {
                distance += Math.Abs(a.Bytes[i] - b.Bytes[i]);
            }
            return (int)(distance * int.MaxValue / (255L * a.Bytes.Length));
        }

        /// <summary>
        /// Each Fmd has one view, so probeView is not read. Returns the candidates whose
        /// dissimilarity to the probe is under threshold, best first, at most candidateCount.
        /// </summary>
        public static IdentifyResult Identify(Fmd probe, int probeView, Fmd[] candidates, int threshold, int candidateCount)
        {
            int[][] indexes = candidates
                .Select((candidate, index) => new { index, score = Dissimilarity(probe, candidate) })
                .Where(match => match.score < threshold)
                .OrderBy(match => match.score)
                .Take(candidateCount)
                .Select(match => new[] { match.index, 0 })
                .ToArray();
            return new IdentifyResult(indexes);
        }
    }

    public static class Enrollment
    {
        private const int SamplesNeeded = 4;

        /// <summary>
        /// The format is not read: every template is written the same way.
        /// </summary>
        public static DataResult<Fmd> CreateEnrollmentFmd(Constants.Formats.Fmd format, IEnumerable<Fmd> samples)
        {
            Fmd[] fmds = samples.ToArray();
            int length = fmds[0].Bytes.Length;
            if (length == 0 || fmds.Any(fmd => fmd.Bytes.Length != length))
            {
                return new DataResult<Fmd>(Constants.ResultCode.DP_FAILURE, null);
            }
            if (fmds.Length < SamplesNeeded)
            {
                return new DataResult<Fmd>(Constants.ResultCode.MORE_DATA_REQUIRED, null);
            }
            byte[] template = new byte[length];
            for (int i = 0; i < length; i++)
            {
                template[i] = (byte)Math.Round(fmds.Average(fmd => fmd.Bytes[i]));
            }
            return new DataResult<Fmd>(Constants.ResultCode.DP_SUCCESS, new Fmd(template));
        }
    }
}
