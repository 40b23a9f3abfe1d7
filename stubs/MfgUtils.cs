// Stand-in for the Agilent.Dalvinor.MfgTools.MfgUtils namespace, which no registry serves:
// the instrument interface and the logging and numeric helpers that src/ calls, written from
// those callers.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Agilent.Dalvinor.MfgTools.MfgUtils
{
    /// <summary>
    /// The instrument under adjustment; the library's caller hands it in.
    /// </summary>
    public interface ISlugAdjustment
    {
        string ModelNumber { get; }
        string FWRev { get; }
        double Frequency_MHz { get; }
        double ReadLatch(string latchName);
        void WriteLatch(string latchName, double value);
        bool LockLatchState(string latchName);
        void LockLatch(string latchName);
        void UnlockLatch(string latchName);
        /// <summary>
        /// Reads an ABUS node, averaged numAverages times. The two values are handed on to the
        /// instrument as the caller gives them.
        /// </summary>
        double ReadAbus(string node, int numAverages, double valueA, double valueB);
        double ReadCal(string arrayName, int index);
        void WriteCal(string arrayName, int index, double value);
        List<double> GetCalArray(string arrayName);
        List<List<double>> GetTwoDimCalArray(string arrayName);
    }

    public enum LogVerbosityEnum
    {
        Results,
        Diagnostics,
        Debug
    }

    public static class LoggingUtils
    {
        /// <summary>
        /// Messages at this level or a lower one are written.
        /// </summary>
        public static LogVerbosityEnum Verbosity = LogVerbosityEnum.Results;

        public static void logErrorMessage(string module, string message)
        {
            Console.Error.WriteLine(module + ": " + message);
        }

        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum level, string text)
        {
            if (level <= Verbosity)
                Console.WriteLine(text);
        }
    }

    public static class MiscUtils
    {
        public static double clip(double value, double min, double max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        public static void sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        /// <summary>
        /// True when min &lt;= value &lt;= max.
        /// </summary>
        public static bool CheckLimits(double value, double min, double max)
        {
            return value >= min && value <= max;
        }

        /// <summary>
        /// Rounds half away from zero.
        /// </summary>
        public static double pround(double value, int digits)
        {
            return Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The index of the last entry of an ascending list that is &lt;= value, and 0 when the
        /// value is below the first entry.
        /// </summary>
        public static int findIndexLowerBound(List<double> ascending, double value)
        {
            int index = 0;
            while (index + 1 < ascending.Count && ascending[index + 1] <= value)
                index++;
            return index;
        }
    }
}
