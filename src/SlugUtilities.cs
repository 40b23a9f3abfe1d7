/*
 * Static helpers that adjust an instrument through ISlugAdjustment. They load and save calibration
 * arrays as text files with one value per line, switch the ALC open-loop latch, and average Abus
 * readings. They also drive the I/Q data DACs to points on a circle to measure offset,
 * gain-imbalance and quadrature-imbalance deltas. Every latch helper gets its latch names from
 * GetNames, which builds one SlugNames on its first call, keeps it in a static field and returns
 * it for every later instrument. Each delta measurement unlocks AlcIntHold if it was locked and
 * pulses it around each move, reads the caller's Meas object, restores the lock, logs out-of-limit
 * readings and returns a difference.
 */
using System;
using Agilent.Dalvinor.MfgTools.MfgUtils;
using System.Collections.Generic;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using System.IO;


namespace Agilent.Dalvinor.MfgTools.SlugUtils
{
    public class SlugUtilities
    {
        /// <summary>
        /// Used by ReadAndAverage as both loss arguments of every ReadAbus call.
        /// </summary>
        public const double NOM_MODULATOR_LOSS = 5.0;

        static List<string> mAbusNodeNames=new List<string>(new string[] { ""});
        /// <summary>
        /// Shared cache filled once by GetNames and never cleared in this class, so a later device
        /// with a different model number still receives the names built for the first one.
        /// </summary>
        static SlugNames mNames = null; //Current Instruments

        /// <summary>
        /// The model check runs only while the cache is empty: a model number containing "E6607" or
        /// "N90" builds and caches a SlugNames, and any other model throws NotImplementedException.
        /// Once cached, the names are returned without looking at dut.
        /// </summary>
        public static SlugNames GetNames(ISlugAdjustment dut)
        {
            if (mNames == null)
            {
                if (dut.ModelNumber.Contains("E6607") || dut.ModelNumber.Contains("N90"))
                {
                    mNames = new SlugNames(dut);
                }
                else
                {
                    throw new NotImplementedException("Must Define New array/latch name class for new model number");
                }
            }
            return mNames;
        }

        public static void DownloadDefaultArray(ISlugAdjustment dut, string readFileLocation, string calArrayName)
        {
            using FileStream fileStream = new FileStream(readFileLocation, FileMode.Open, FileAccess.Read);
            using StreamReader reader = new StreamReader(fileStream);
            string tempString;
            List<double> arrayValues = new List<double>();

            do
            {
                tempString = reader.ReadLine();
                arrayValues.Add(Convert.ToDouble(tempString));
            }
            while (reader.EndOfStream == false);

            // Every line is parsed before the first WriteCal, so a parse failure throws before the
            // cal array is changed.
            for (var i = 0; i < arrayValues.Count; i++)
            {
                dut.WriteCal(calArrayName, i, arrayValues[i]);
            }
            return;
        }

        /// <summary>
        /// Writes one value per line in list order, replacing any existing file, which is the
        /// layout DownloadDefaultArray reads back; an empty list leaves an empty file.
        /// </summary>
        public static void WriteCalArrayToFile(ISlugAdjustment dut, string writeFileLocation, List<double> calArray)
        {
            var writer = new StreamWriter(writeFileLocation);
            for (var i = 0; i < calArray.Count; i++)
            {
                writer.WriteLine(calArray[i]);
            }
            writer.Close();

        }

        /// <summary>
        /// Flattens the table row by row, one value per line: two rows of three give six lines in
        /// the order [0][0], [0][1], [0][2], [1][0], [1][1], [1][2]. The column count comes from
        /// the first row, so an empty outer list throws, a shorter later row throws
        /// ArgumentOutOfRangeException, and extra values in a longer row are not written.
        /// </summary>
        public static void WriteCalArrayToFile(ISlugAdjustment dut, string writeFileLocation, List<List<double>> calArray)
        {
            var writer = new StreamWriter(writeFileLocation);
            int columns = calArray[0].Count;
            int rows = calArray.Count;

            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < columns; j++)
                {
                    writer.WriteLine(calArray[i][j]);
                }
            }
            writer.Close();

        }

        /// <summary>
        /// Writes 1 to the open-loop latch for true and 0 for false.
        /// </summary>
        public static void AlcOpen(bool alcOpen, ISlugAdjustment dut)
        {
            SlugNames names = GetNames(dut);
            dut.WriteLatch(names.AlcOpenLoopLatchHi, (alcOpen == true ? 1 : 0));
        }
        /// <summary>
        /// True only when the latch reads back exactly 1.
        /// </summary>
        public static bool AlcOpen(ISlugAdjustment dut)
        {
            SlugNames names = GetNames(dut);
            return dut.ReadLatch(names.AlcOpenLoopLatchHi) == 1;
        }
        // ************* Measurement Utilities ***********************

        public static double ReadAndAverage(string sDetectionNode, ISlugAdjustment dut)
        {
            double average = 0;
            // Sums ten readings of the node and divides by ten, so readings of -10.0 nine times
            // and -11.0 once average to -10.1.
            for (int i = 0; i < 10; i++)
            {
                average += dut.ReadAbus(sDetectionNode, 1, NOM_MODULATOR_LOSS, NOM_MODULATOR_LOSS);
            }
            average /= 10;
            return average;
        }

        public static void IqCirclePoint(ISlugAdjustment instrument, int iqPosition, int delayTimeMsec, double scaleFactor)
        {
            SlugNames names = GetNames(instrument);
            string moduleName = "SlugUtils.IqCirclePoint";
            string iDacName = names.ArbIDataDacName;
            string qDacName = names.ArbQDataDacName;
            bool i_first = true;
            var I_value = 0.0;
            var Q_value = 0.0;
            double Io = 0.0;
            double Qo = 0.0;
            // Cosine and sine of 45 degrees, used for the diagonal positions 1, 3, 5 and 7.
            double r2 = (Math.Sqrt(2) / 2);
            double r = 1.0;
            double minLimit = 0.01;
            double maxLimit = 1.0;
            double eq_r;

            eq_r = r * scaleFactor;

            // A radius outside 0.01 to 1.0 is logged and then passed to MiscUtils.clip with those
            // limits; no exception is raised.
            if (eq_r < minLimit || eq_r > maxLimit)
            {
                LoggingUtils.logErrorMessage(moduleName, "IQ circle scale factor out of range.");
                eq_r = MiscUtils.clip(eq_r, minLimit, maxLimit);
            }

            switch (iqPosition)
            {
                case(0):
                    I_value = Io + eq_r;
                    Q_value = Qo + 0.0;
                    i_first = false;
                    break;
                case (1):
                    I_value = Io + eq_r * r2;
                    Q_value = I_value;
                    break;
                case (2):
                    I_value = Io + 0.0;
                    Q_value = Qo + eq_r;
                    break;
                case (3):
                    I_value = Io - eq_r * r2;
                    Q_value = Qo + eq_r * r2;
                    i_first = false;
                    break;
                case (4):
                    I_value = Io - eq_r;
                    Q_value = Qo + 0.0;
                    i_first = false;
                    break;
                case (5):
                    I_value = Io - eq_r * r2;
                    Q_value = I_value;
                    break;
                case (6):
                    I_value = Io + 0.0;
                    Q_value = Qo - eq_r;
                    break;
                case (7):
                    I_value = Io + eq_r * r2;
                    Q_value = Qo - eq_r * r2;
                    i_first = false;
                    break;
                case (8):
                    I_value = Io + 0.0;
                    Q_value = Qo;
                    break;
                case (9):
                    I_value = Io + eq_r * 0.3162;
                    Q_value = Qo;
                    break;
                default:
                    throw new Exception("Invalid point passed into SlugUtilities.IqCirclePoint Algorithm");
            }
            if (i_first == true)
            {
                instrument.WriteLatch(iDacName, I_value );
                instrument.WriteLatch(qDacName, Q_value );
            }
            else
            {
                instrument.WriteLatch(qDacName, Q_value );
                instrument.WriteLatch(iDacName, I_value );
            }

            // A zero or negative delay skips the sleep, which is how the delta measurements call
            // it.
            if (delayTimeMsec > 0)
                MiscUtils.sleep(delayTimeMsec);
        }

        /// <summary>
        /// Reads at position 0 (+r, 0) and position 4 (-r, 0) and returns point0 - point4. Between
        /// readings the DACs move through positions 1 and 3 instead of jumping straight across, and
        /// they end at 7. AlcIntHold is written 0 before each move and 1 before each reading.
        /// </summary>
        public static double IqIOffsetDeltaMeas(ISlugAdjustment instrument, Meas measObj, double measMinLimit, double measMaxLimit, double scaleFactor)
        {
            SlugNames names = GetNames(instrument);
            string moduleName = "SlugUtils.IqIOffsetDeltaMeas";
            double point0 = 0.0;
            double point4 = 0.0;
            bool lockStateAlc;

            // store the AlcIntHold latch state
            lockStateAlc = instrument.LockLatchState(names.AlcIntHoldLatchName);
            // The lock state is read before unlocking, so the lock can be put back exactly as
            // found at the end.
            if (lockStateAlc)
                instrument.UnlockLatch(names.AlcIntHoldLatchName);

            // point_0 measurement
            instrument.WriteLatch(names.AlcIntHoldLatchName, 0);
            IqCirclePoint(instrument, 0, 0, scaleFactor);
            instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            point0 = measObj.MakeMeas();  

            // point_4 measurement
            instrument.WriteLatch(names.AlcIntHoldLatchName, 0);
            // The intermediate positions are set with no delay while AlcIntHold is 0.
            IqCirclePoint(instrument, 1, 0,scaleFactor);
            IqCirclePoint(instrument, 3, 0,scaleFactor);
            IqCirclePoint(instrument, 4, 0, scaleFactor);
            instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            point4 = measObj.MakeMeas();
            instrument.WriteLatch(names.AlcIntHoldLatchName, 0);
            IqCirclePoint(instrument, 5, 0, scaleFactor);
            IqCirclePoint(instrument, 7, 0, scaleFactor);

            instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            // Relocks only if the latch was locked on entry; an unlocked latch stays unlocked.
            if (lockStateAlc)
                instrument.LockLatch(names.AlcIntHoldLatchName);

            // check to make sure the values are within limits
            bool rangeCheck = MiscUtils.CheckLimits(point0, measMinLimit, measMaxLimit)
                && MiscUtils.CheckLimits(point4, measMinLimit, measMaxLimit);
            // Out-of-limit readings are only logged, and the delta is still returned.
            if (!rangeCheck)
                LoggingUtils.logErrorMessage(moduleName, "Measurement range violation.");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "IQ Circle Point 0: " + point0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "IQ Circle Point 4: " + point4);
            // Example: point0 = -30.0 and point4 = -32.5 return 2.5.
            return point0 - point4;
        }

        /// <summary>
        /// The Q-axis counterpart: reads position 2 (0, +r) and position 6 (0, -r), moves through 3
        /// and 5 between them, ends at 7, and returns point2 - point6.
        /// </summary>
        public static double IqQOffsetDeltaMeas(ISlugAdjustment instrument, Meas measObj, double measMinLimit, double measMaxLimit, double scaleFactor)
        {
            SlugNames names = GetNames(instrument);
            string moduleName = "SlugUtils.IqQOffsetDeltaMeas";
            double point2 = 0.0;
            double point6 = 0.0;
            bool lockStateAlc;

            // store the AlcIntHold latch state
            lockStateAlc = instrument.LockLatchState(names.AlcIntHoldLatchName);
            if (lockStateAlc)
                instrument.UnlockLatch(names.AlcIntHoldLatchName);

            // point_2 measurement
            instrument.WriteLatch(names.AlcIntHoldLatchName, 0);
            IqCirclePoint(instrument, 2, 0,scaleFactor);
            instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            point2 = measObj.MakeMeas();  

            // point_6 measurement
            instrument.WriteLatch(names.AlcIntHoldLatchName, 0);
            IqCirclePoint(instrument, 3, 0,scaleFactor);
            IqCirclePoint(instrument, 5, 0, scaleFactor);
            IqCirclePoint(instrument, 6, 0, scaleFactor);
            instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            point6 = measObj.MakeMeas();
            instrument.WriteLatch(names.AlcIntHoldLatchName, 0);
            IqCirclePoint(instrument, 7, 0, scaleFactor);
            instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            if (lockStateAlc)
                instrument.LockLatch(names.AlcIntHoldLatchName);

            // check to make sure the values are within limits
            bool rangeCheck = MiscUtils.CheckLimits(point2, measMinLimit, measMaxLimit)
                && MiscUtils.CheckLimits(point6, measMinLimit, measMaxLimit);
            if (!rangeCheck)
                LoggingUtils.logErrorMessage(moduleName, "Measurement range violation.");

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "IQ Circle Point 2: " + point2);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "IQ Circle Point 6: " + point6);

            return point2 - point6;
        }

        /// <summary>
        /// Reads all four axis points, 0, 2, 4 and 6, moving through one diagonal point before each
        /// later reading and ending at 7. It returns the Q-axis sum minus the I-axis sum. Example:
        /// Pt0 = -30.0, Pt4 = -30.2, Pt2 = -29.8 and Pt6 = -29.9 give -59.7 - (-60.2) = 0.5.
        /// </summary>
        public static double IqGainImbDeltaMeas(ISlugAdjustment Instrument, Meas measObj, double measMinLimit, 
            double measMaxLimit, double scaleFactor)
        {
            SlugNames names = GetNames(Instrument);
            string moduleName = "SlugUtilities.IqGainImbDeltaMeas";
            double Pt0 = 0.0;
            double Pt2 = 0.0;
            double Pt4 = 0.0;
            double Pt6 = 0.0;
            bool lockStateAlc;
            
            // store the AlcIntHold latch state
            lockStateAlc = Instrument.LockLatchState(names.AlcIntHoldLatchName);
            if (lockStateAlc)
                Instrument.UnlockLatch(names.AlcIntHoldLatchName);

            // Point 0
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 0);
            IqCirclePoint(Instrument, 0, 0, scaleFactor);
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 1);     
            Pt0 = measObj.MakeMeas();
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 0);

            // Point 2
            IqCirclePoint(Instrument, 1, 0, scaleFactor);
            IqCirclePoint(Instrument, 2, 0, scaleFactor);
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            Pt2 = measObj.MakeMeas();
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 0);

            // Point 4
            IqCirclePoint(Instrument, 3, 0, scaleFactor);
            IqCirclePoint(Instrument, 4, 0, scaleFactor);
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            Pt4 = measObj.MakeMeas();
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 0);

            //Point 6
            IqCirclePoint(Instrument, 5, 0, scaleFactor);
            IqCirclePoint(Instrument, 6, 0, scaleFactor);
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            Pt6 = measObj.MakeMeas();
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 0);

            //Point 7
            IqCirclePoint(Instrument, 7, 0, scaleFactor);
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            if (lockStateAlc)
                Instrument.LockLatch(names.AlcIntHoldLatchName);

            // check to make sure the values are within limits
            bool rangeCheck = MiscUtils.CheckLimits(Pt0, measMinLimit, measMaxLimit)
                && MiscUtils.CheckLimits(Pt2, measMinLimit, measMaxLimit)
                && MiscUtils.CheckLimits(Pt4, measMinLimit, measMaxLimit)
                && MiscUtils.CheckLimits(Pt6, measMinLimit, measMaxLimit);

            if (!rangeCheck)
                LoggingUtils.logErrorMessage(moduleName, "Measurement range violation.");

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "IQ Circle Point 0 " + Pt0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "IQ Circle Point 2 " + Pt2);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "IQ Circle Point 4 " + Pt4);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "IQ Circle Point 6 " + Pt6);
            // The gain DAC and gain latch values are read back only for the debug log and do not
            // affect the result.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "I Gain DAC " + Instrument.ReadLatch(names.IGainDacName));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Q Gain DAC " + Instrument.ReadLatch(names.QGainDacName));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "I Feldspar Gain " + Instrument.ReadLatch(names.IFeldsparGain));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Q Feldspar Gain " + Instrument.ReadLatch(names.QFeldsparGain));

            return (Pt2 + Pt6 - (Pt0 + Pt4));
        }

        /// <summary>
        /// Reads the four diagonal points, jumping straight from one to the next. It returns the
        /// sum on the I = Q diagonal (1 and 5) minus the sum on the I = -Q diagonal (3 and 7).
        /// Example: Pt1 = -30.0, Pt5 = -30.4, Pt3 = -30.1 and Pt7 = -30.5 give -60.4 - (-60.6) =
        /// 0.2. AlcIntHold is left at 1 after the last reading.
        /// </summary>
        public static double IqQuadImbDeltaMeas(ISlugAdjustment Instrument, Meas measObj, double measMinLimit,
            double measMaxLimit, double scaleFactor)
        {
            SlugNames names = GetNames(Instrument);
            string moduleName = "SlugUtils.IqQuadImbDeltaMeas";
            double Pt1 = 0.0;
            double Pt3 = 0.0;
            double Pt5 = 0.0;
            double Pt7 = 0.0;
            bool lockStateAlc;
            
            // store the AlcIntHold latch state
            lockStateAlc = Instrument.LockLatchState(names.AlcIntHoldLatchName);
            if (lockStateAlc)
                Instrument.UnlockLatch(names.AlcIntHoldLatchName);

            // Point 1
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 0);
            IqCirclePoint(Instrument, 1, 0, scaleFactor);
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            Pt1 = measObj.MakeMeas();

            // Point 3
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 0);
            IqCirclePoint(Instrument, 3, 0, scaleFactor);
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            Pt3 = measObj.MakeMeas();

            // Point 5
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 0);
            IqCirclePoint(Instrument, 5, 0, scaleFactor);
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            Pt5 = measObj.MakeMeas();

            // Point 7
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 0);
            IqCirclePoint(Instrument, 7, 0, scaleFactor);
            Instrument.WriteLatch(names.AlcIntHoldLatchName, 1);
            Pt7 = measObj.MakeMeas();
            if (lockStateAlc)
                Instrument.LockLatch(names.AlcIntHoldLatchName);

            // check to make sure the values are within limits
            bool rangeCheck = MiscUtils.CheckLimits(Pt1, measMinLimit, measMaxLimit)
                && MiscUtils.CheckLimits(Pt3, measMinLimit, measMaxLimit)
                && MiscUtils.CheckLimits(Pt5, measMinLimit, measMaxLimit)
                && MiscUtils.CheckLimits(Pt7, measMinLimit, measMaxLimit);

            if (!rangeCheck)
                LoggingUtils.logErrorMessage(moduleName, "Measurement range violation.");

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "IQ Circle Point 1 " + Pt1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "IQ Circle Point 3 " + Pt3);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "IQ Circle Point 5 " + Pt5);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "IQ Circle Point 7 " + Pt7);

            return (Pt1 + Pt5 - (Pt3 + Pt7));

        }

        /// <summary>
        /// Sets each P offset DAC to 0 and each N offset DAC to 65535, the two ends of the 16-bit
        /// range.
        /// </summary>
        public static void RailIQOffsets(ISlugAdjustment dut)
        {
            SlugNames names = GetNames(dut);
            dut.WriteLatch(names.IPOffsetDacName, 0);
            dut.WriteLatch(names.INOffsetDacName, 65535); // FFFF
            dut.WriteLatch(names.QPOffsetDacName, 0);
            dut.WriteLatch(names.QNOffsetDacName, 65535); // FFFF
        }

        /// <summary>
        /// Sets all four offset DACs to 32767, the lower of the two middle codes of the 16-bit
        /// range.
        /// </summary>
        public static void NullIQOffsets(ISlugAdjustment dut)
        {
            SlugNames names = GetNames(dut);
            dut.WriteLatch(names.IPOffsetDacName, 32767); // 7FFF
            dut.WriteLatch(names.INOffsetDacName, 32767); // 7FFF
            dut.WriteLatch(names.QPOffsetDacName, 32767); // 7FFF
            dut.WriteLatch(names.QNOffsetDacName, 32767); // 7FFF
        }
    }
}
