/*
 * Sets up and tunes the ALC attenuator chain of a DUT reached through ISlugAdjustment: AT1, AT2,
 * AT3, two Tops stages and a reference DAC, with the ALC integrator voltage read over the abus.
 * Cal data (frequency list, ref-DAC table, TC table, default attenuator arrays) is fetched lazily
 * on first use and cached in fields guarded by loaded flags. SetupALCAttens maps a frequency and
 * ref-DAC value to a cal cell and writes the packed latch values stored there. MinimizeIntV opens
 * the loop and steps attenuators until the integrator error is small, finishing with AT3 alone.
 * DefaultALCAttens starts from per-frequency defaults and uses FindBestState to search
 * exhaustively for the combination that hits a target dB while staying closest to those defaults.
 * Below 375 MHz the Tops stages are left out of both the searches and the adjustments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Dalvinor.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using CommonTypes = Agilent.CalTest.Common.CommonTypes;

namespace Agilent.Dalvinor.MfgTools.SlugUtils
{
    /// <summary>
    /// Holds one setting object per DUT latch, so their Setting values track what was last written
    /// or read; callers using the properties share these same objects.
    /// </summary>
    public class SlugAlcUtilities
    {
        private CommonTypes.DacSetting mRefDac;
        /// <summary>
        /// Each of these starts from the DUT's current latch value, so Setting begins in step with
        /// the hardware.
        /// </summary>
        private CommonTypes.InvDacSetting mAT3, mAT1, mAT2,mTops1,mTops2;
        private CommonTypes.AbusMeas mALCIntAbus;
        /// <summary>
        /// Cal-table row (amplitude) and column (frequency) indexes chosen by SetupALCAttens;
        /// FindBestState also overwrites mFreqIndex, and GetNoiseDistFigure reads it.
        /// </summary>
        private int mFreqIndex, mAmpIndex;
        /// <summary>
        /// Fractions of the way from the chosen index to the next one, from FindFreqIndex and
        /// FindpowerIndex; SetupALCAttens resets mAmpF to zero right after computing it.
        /// </summary>
        private double mFreq_MHz, mFreqF, mAmpF;
        /// <summary>
        /// Frequency in MHz of each cal column; its Count is the stride used to flatten (amplitude,
        /// frequency) into one cal index.
        /// </summary>
        List<double> mRfChainIndexArray = new List<double>();
        List<double> mAlcRefDacMIDVArray = new List<double>();
        /// <summary>
        /// Ref-DAC value per amplitude row (outer list) and frequency column (inner list).
        /// </summary>
        List<List<double>> mRefDacArray = new List<List<double>>();
        List<List<double>> mAT3Array = new List<List<double>>();
        List<List<double>> mAT12TopsArray = new List<List<double>>();
        List<double> mMidVPowerArray = new List<double>();
        /// <summary>
        /// TC latch values per attenuation-step row and frequency column, read by SetTCDac.
        /// </summary>
        List<List<double>> mTCarray = new List<List<double>>();
        /// <summary>
        /// Converts integrator volts to dB of error. It starts at 4, but DriveIntVto0UsingAT3
        /// replaces it with a measured value between 1 and 2.5, which then persists into later
        /// calls on this instance.
        /// </summary>
        double mIntNodeGain_dbPerVolt = 4;
        private ISlugAdjustment mDut;
        private bool mCalArraysLoaded;
        private bool mDefaultArraysLoaded;
        /// <summary>
        /// ALC open state on entry to MinimizeIntV, used to restore the loop afterwards.
        /// </summary>
        private bool mALCState;
        /// <summary>
        /// Per-frequency default settings, indexed like mRfChainIndexArray and filled once by
        /// fillDefaultArrays.
        /// </summary>
        List<double> mAT1Default = new List<double>();
        List<double> mAT2Default = new List<double>();
        List<double> mTops1Default = new List<double>();
        List<double> mTops2Default = new List<double>();
        List<double> mAT3Default = new List<double>();
        private bool mTCArrayLoaded;
        private SlugNames mNames;
        
        /// <summary>
        /// Resolves the DUT's latch names and wraps each latch; the ref DAC is given 2048 where the
        /// attenuators are given their current latch values. No cal array is read here, so the
        /// first method that needs one fetches it.
        /// </summary>
        public SlugAlcUtilities(ISlugAdjustment dut)
        {
            
            mNames = SlugUtilities.GetNames(dut);

            mRefDac = new CommonTypes.DacSetting(dut, mNames.AlcRefDacName, 2048, 0, 4095, 1);
            mAT1 = new CommonTypes.InvDacSetting(dut, mNames.AT1Name, dut.ReadLatch(mNames.AT1Name), 0, 7, 1 );

            mAT2 = new CommonTypes.InvDacSetting(dut, mNames.AT2Name, dut.ReadLatch(mNames.AT2Name), 0, 7, 1 );
            mAT3 = new CommonTypes.InvDacSetting(dut, mNames.AT3Name, dut.ReadLatch(mNames.AT3Name), 0, 127, 1 );

            mTops1 = new CommonTypes.InvDacSetting(dut, mNames.T1Name, dut.ReadLatch(mNames.T1Name), 0, 3, 1 );
            mTops2 = new CommonTypes.InvDacSetting(dut, mNames.T2Name, dut.ReadLatch(mNames.T2Name), 0, 3, 1 );

            mALCIntAbus = new CommonTypes.AbusMeas(dut, mNames.AbusAlcIntegrator, 0, 1, 0, 2);

            mDut = dut;
            mCalArraysLoaded = false;
            mDefaultArraysLoaded = false;
            mTCArrayLoaded = false;
        }

        /// <summary>
        /// These expose the shared setting objects, so writes through them change the same state
        /// this class works from.
        /// </summary>
        public CommonTypes.InvDacSetting AT1
        {
            get { return mAT1; }
        }
        public CommonTypes.InvDacSetting AT2
        {
            get { return mAT2; }
        }
        public CommonTypes.InvDacSetting AT3
        {
            get { return mAT3; }
        }
        public CommonTypes.InvDacSetting T2
        {
            get { return mTops2; }
        }
        public CommonTypes.InvDacSetting T1
        {
            get { return mTops1; }
        }
        /// <summary>
        /// Loads the frequency list and ref-DAC table from the DUT; every path that indexes them
        /// first checks mCalArraysLoaded.
        /// </summary>
        private void fillArrays()
        {
            mRfChainIndexArray = mDut.GetCalArray(mNames.FrequencyIndexArrayName);
            mRefDacArray = mDut.GetTwoDimCalArray(mNames.RefDacArrayName);
            mCalArraysLoaded = true;
        }
        private void fillDefaultArrays()
        {
           
            // Firmware revisions that sort at or below this string in culture-sensitive order read the
            // defaults from local CSV files; later ones read them from the instrument cal arrays.
            // The comparison is lexical, not numeric.
            if (string.Compare(mDut.FWRev, "A.05.00_P0030") < 1)
            {
                // Each CSV line's second comma-separated field is parsed as one default, so line n
                // feeds frequency index n. Values are appended to the lists, and the do-while
                // reads a line before it checks EndOfStream.
                try
                {

                    System.IO.FileStream inStream = new System.IO.FileStream(@"C:\AT1Default.csv",
                                                                   System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    System.IO.StreamReader MyReader = new System.IO.StreamReader(inStream);
                    string lineRead;
                    string[] linearray;
                    // Read in and parse the string
                    do
                    {

                        lineRead = MyReader.ReadLine();
                        linearray = lineRead.Split(new Char[] { ',' });
                        mAT1Default.Add(Convert.ToDouble(linearray[1]));
                    } while (MyReader.EndOfStream != true);
                    MyReader.Close();

                    inStream = new System.IO.FileStream(@"C:\AT2Default.csv",
                                                        System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    MyReader = new System.IO.StreamReader(inStream);
                    // Read in and parse the string
                    do
                    {

                        lineRead = MyReader.ReadLine();
                        linearray = lineRead.Split(new Char[] { ',' });
                        mAT2Default.Add(Convert.ToDouble(linearray[1]));
                    } while (MyReader.EndOfStream != true);
                    MyReader.Close();

                    inStream = new System.IO.FileStream(@"C:\AT3Default.csv",
                                                        System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    MyReader = new System.IO.StreamReader(inStream);
                    // Read in and parse the string
                    do
                    {

                        lineRead = MyReader.ReadLine();
                        linearray = lineRead.Split(new Char[] { ',' });
                        mAT3Default.Add(Convert.ToDouble(linearray[1]));
                    } while (MyReader.EndOfStream != true);
                    MyReader.Close();

                    inStream = new System.IO.FileStream(@"C:\Tops1Default.csv",
                                                        System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    MyReader = new System.IO.StreamReader(inStream);
                    // Read in and parse the string
                    do
                    {

                        lineRead = MyReader.ReadLine();
                        linearray = lineRead.Split(new Char[] { ',' });
                        mTops1Default.Add(Convert.ToDouble(linearray[1]));
                    } while (MyReader.EndOfStream != true);
                    MyReader.Close();

                    inStream = new System.IO.FileStream(@"C:\Tops2Default.csv",
                                                        System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    MyReader = new System.IO.StreamReader(inStream);
                    // Read in and parse the string
                    do
                    {

                        lineRead = MyReader.ReadLine();
                        linearray = lineRead.Split(new Char[] { ',' });
                        mTops2Default.Add(Convert.ToDouble(linearray[1]));
                    } while (MyReader.EndOfStream != true);
                    MyReader.Close();
                }
                catch (Exception ex)
                {
                    // The exception is logged and rethrown, so mDefaultArraysLoaded stays false
                    // and a later call tries the load again.
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Results, ex.Message);
                    throw;
                }
            }
            else
            {
                // Here the defaults come from the DUT's own cal arrays and replace the lists
                // rather than append to them.
                mAT1Default = mDut.GetCalArray(mNames.AT1DefaultArrayName);
                mAT2Default = mDut.GetCalArray(mNames.AT2DefaultArrayName);
                mAT3Default = mDut.GetCalArray(mNames.AT3DefaultArrayName);
                mTops1Default = mDut.GetCalArray(mNames.T1DefaultArrayName);
                mTops2Default = mDut.GetCalArray(mNames.T2DefaultArrayName);
            }
            mDefaultArraysLoaded = true;
        }
        /// <summary>
        /// Loads the TC table once; SetTCDac checks the flag before indexing it.
        /// </summary>
        private void fillTCarray()
        {
            mTCarray = mDut.GetTwoDimCalArray(mNames.TCArrayName);
            mTCArrayLoaded = true;
        }
        /// <summary>
        /// Picks the TC row for an attenuation step: negative steps use row 0 and others use
        /// step/2+1 with integer division, so 0 and 1 dB share row 1, 2 and 3 dB use row 2, and 5
        /// dB uses row 3. The latch is written on the dut argument, while the table comes from the
        /// constructor's DUT.
        /// </summary>
        public void SetTCDac(ISlugAdjustment dut, int freqIndex, int attenStep_dB)
        {

            if (!(mTCArrayLoaded))
                fillTCarray();

            int arrayIndex = attenStep_dB < 0 ? 0 : attenStep_dB / 2 + 1;
            dut.WriteLatch(mNames.TCLatchName, mTCarray[arrayIndex][freqIndex]);

        }

        /// <summary>
        /// Uses a 100 ms settling time after each attenuator change.
        /// </summary>
        public void MinimizeIntV(double refDacSetting)
        {
            MinimizeIntV(refDacSetting, 100);
        }
        /// <summary>
        /// Opens the ALC loop, sets the ref DAC and drives the open-loop integrator error toward 0
        /// dB. A coarse pass makes up to five single-stage steps, a fine pass then uses AT3 alone,
        /// and finally the loop state found on entry is restored.
        /// </summary>
        public void MinimizeIntV(double refDacSetting, int settlingTime_mS)
        {
            //preserve and open state
            mALCState = SlugUtilities.AlcOpen(mDut);
            if (!mALCState)
                SlugUtilities.AlcOpen(true, mDut);

            //set power level and load current atten states
            double err, reductionVolts;
            double tempGain;
            int errorAttempts;

            mRefDac.ApplySetting(refDacSetting);
            // Re-reads every latch so the Setting values used below match the hardware and not the
            // last value this object wrote.
            ReadAllALCLatches();
            errorAttempts = 0;
            // Holding AT3 to 14..115 leaves it room to move both ways in the coarse loops, which
            // use the same bounds.
            if (mAT3.SettingValue < 14) mAT3.ApplySetting(14);
            if (mAT3.SettingValue > 115) mAT3.ApplySetting(115);
            MiscUtils.sleep(settlingTime_mS);
            err = mALCIntAbus.MakeMeas();
            tempGain = err * mIntNodeGain_dbPerVolt;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostics, String.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", "Err_dB", "Tops2", "Tops1", "AT3", "AT2", "AT1"));
            // For a negative error, raise the first stage that has room, in the order Tops2, Tops1
            // (only at or above 375 MHz), AT3 (up to 115), AT2, AT1. The step is the error scaled
            // per stage (÷5 for Tops, ×4 for AT3, ÷2 for AT1/AT2) and capped by the room left. For
            // example, −10 dB raises Tops2 by 2 if it has 2 left, or AT3 by 40.
            while ((tempGain < -3) && (errorAttempts < 5))
            {
                // errorAttempts is shared with the loop below, so both coarse loops together make
                // at most five adjustments.
                errorAttempts++;

                if (mTops2.SettingValue < mTops2.SettingUpperLimit && mDut.Frequency_MHz >= 375.0)
                {
                    reductionVolts = mTops2.SettingUpperLimit - mTops2.SettingValue;
                    mTops2.ApplySetting(mTops2.SettingValue + Math.Min(reductionVolts, tempGain / -5.0));
                }
                else if (mTops1.SettingValue < mTops1.SettingUpperLimit && mDut.Frequency_MHz >= 375.0)
                {
                    reductionVolts = mTops1.SettingUpperLimit - mTops1.SettingValue;
                    mTops1.ApplySetting(mTops1.SettingValue + Math.Min(reductionVolts, tempGain / -5.0));
                }
                else if (mAT3.SettingValue < 115)
                {
                    reductionVolts = 115 - Convert.ToInt32(mAT3.SettingValue);
                    mAT3.ApplySetting(mAT3.SettingValue + Math.Min(reductionVolts, tempGain * -4.0));
                }
                else if (mAT2.SettingValue < mAT2.SettingUpperLimit)
                {
                    reductionVolts = mAT2.SettingUpperLimit - mAT2.SettingValue;
                    mAT2.ApplySetting(mAT2.SettingValue + Math.Min(reductionVolts, tempGain / -2.0));
                }
                else if (mAT1.SettingValue < mAT1.SettingUpperLimit)
                {
                    reductionVolts = mAT1.SettingUpperLimit - mAT1.SettingValue;
                    mAT1.ApplySetting(mAT1.SettingValue + Math.Min(reductionVolts, tempGain / -2.0));
                }
                MiscUtils.sleep(settlingTime_mS);
                // Later readings are rounded to four decimals; the first reading was not.
                tempGain = Math.Round(mALCIntAbus.MakeMeas() * mIntNodeGain_dbPerVolt, 4);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostics, String.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", tempGain, mTops2.SettingValue, mTops1.SettingValue, mAT3.SettingValue, mAT2.SettingValue, mAT1.SettingValue));
            }
            // A positive error mirrors the loop above: lower the first stage that is above its
            // floor (14 for AT3). Math.Max is used because both the room and the step are negative
            // here. This loop does not log each step.
            while ((tempGain > 3.0) && (errorAttempts < 5))
            {
                errorAttempts++;
                if (mTops2.SettingValue > mTops2.SettingLowerLimit && mDut.Frequency_MHz >= 375.0)
                {
                    reductionVolts = mTops2.SettingLowerLimit - mTops2.SettingValue;
                    mTops2.ApplySetting(mTops2.SettingValue + Math.Max(reductionVolts, tempGain / -5.0));
                }
                else if (mTops1.SettingValue > mTops1.SettingLowerLimit && mDut.Frequency_MHz >= 375.0)
                {
                    reductionVolts = mTops1.SettingLowerLimit - mTops1.SettingValue;
                    mTops1.ApplySetting(mTops1.SettingValue + Math.Max(reductionVolts, tempGain / -5.0));
                }
                else if (mAT3.SettingValue > 14)
                {
                    reductionVolts = 14 - Convert.ToInt32(mAT3.SettingValue);
                    mAT3.ApplySetting(mAT3.SettingValue + Math.Max(reductionVolts, tempGain * -4.0));
                }
                else if (mAT2.SettingValue > mAT2.SettingLowerLimit)
                {
                    reductionVolts = mAT2.SettingLowerLimit - mAT2.SettingValue;
                    mAT2.ApplySetting(mAT2.SettingValue + Math.Max(reductionVolts, tempGain / -2.0));
                }
                else if (mAT1.SettingValue > mAT1.SettingLowerLimit)
                {
                    reductionVolts = mAT1.SettingLowerLimit - mAT1.SettingValue;
                    mAT1.ApplySetting(mAT1.SettingValue + Math.Max(reductionVolts, tempGain / -2.0));
                }
                MiscUtils.sleep(settlingTime_mS);
                tempGain = Math.Round(mALCIntAbus.MakeMeas() * mIntNodeGain_dbPerVolt, 4);
            }
            // The fine pass starts from wherever the coarse loops stopped, and its returned error
            // is the one that gets logged.
            tempGain = DriveIntVto0UsingAT3(settlingTime_mS);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostics, String.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", tempGain, mTops2.SettingValue, mTops1.SettingValue, mAT3.SettingValue, mAT2.SettingValue, mAT1.SettingValue));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostics, "Final open Loop Error: " + tempGain + " dB");

            //restore the original state
            if (!mALCState)
                SlugUtilities.AlcOpen(mALCState, mDut);
        }
        /// <summary>
        /// Trims AT3 in up to four steps until the error is within ±0.2 dB. It also stops when AT3
        /// sits at 0 with a positive error or at 127 with a negative one, where a further move
        /// would pass the rail. Returns the last error in dB.
        /// </summary>
        private double DriveIntVto0UsingAT3(int settlingTime_mS)
        {
            int attempt = 0;
            double nextAT3, lastIntV, delta_AT3;
            double IntVmeas=mALCIntAbus.MakeMeas();
            double tempGain =IntVmeas * mIntNodeGain_dbPerVolt;
            // A reading beyond ±5.5 V counts as railed, and the next step then uses the fixed
            // 4-counts-per-dB rule instead of the measured slope.
            bool railed =( Math.Abs(IntVmeas)>5.5);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostics, String.Format("{0}\t{1}", "AT3", "Err_dB"));
            double lastAT3 = 0;
            lastIntV = 0;
            // The starting slope is 10 AT3 counts per volt, kept until AT3 has actually moved
            // between two readings.
            delta_AT3 = 10;
            while (Math.Abs(tempGain) > 0.2 && attempt < 4 && ((mAT3.SettingValue > 0 || tempGain < 0) && (mAT3.SettingValue < 127 || (tempGain > 0))))
            {
                attempt++;
                // After the first attempt, and with an unrailed reading, the slope is measured
                // from the last two (AT3, IntV) pairs and clipped to 4..10. For example, AT3 going
                // 60→52 while IntV went 2.0→0.5 gives 8/1.5 ≈ 5.33, a next step of pround(0.5 ×
                // 5.33) ≈ 3 counts, and a node gain of 1.33 dB/V.
                if (!(attempt <= 1 || railed))
                {
                    if (lastAT3 != mAT3.SettingValue)
                        delta_AT3 = MiscUtils.clip((lastAT3 - mAT3.SettingValue) / (lastIntV - IntVmeas), 4, 10);

                    nextAT3 = MiscUtils.pround(IntVmeas * delta_AT3, 0);
                    // The gain is stored on the instance, so the loop condition and later
                    // MinimizeIntV calls use the learned value.
                    mIntNodeGain_dbPerVolt = delta_AT3 / 4;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostics, String.Format("IntNode dB/V = {0}", mIntNodeGain_dbPerVolt));
                }
                else
                    nextAT3 = MiscUtils.pround(tempGain * 4, 0);

                lastAT3 = mAT3.SettingValue;
                // Subtracting the step, clipped to AT3's limits, moves AT3 against the sign of the
                // error.
                mAT3.ApplySetting(MiscUtils.clip(mAT3.SettingValue - nextAT3, mAT3.SettingLowerLimit, mAT3.SettingUpperLimit));
                MiscUtils.sleep(settlingTime_mS);
                // The previous pair is kept before the new measurement so the next pass can
                // compute the slope.
                lastIntV = IntVmeas;
                IntVmeas = mALCIntAbus.MakeMeas();
                railed = (Math.Abs(IntVmeas) > 5.5);
                tempGain = IntVmeas * mIntNodeGain_dbPerVolt;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostics, String.Format("{0}\t{1}",mAT3.SettingValue,tempGain ));
            }
            return tempGain;
        }
        /// <summary>
        /// Maps a frequency and ref-DAC value onto the lower cal row and column, then writes the
        /// attenuator latches stored for that cell. Only after that is the ref DAC set, to the
        /// requested value rather than the table value.
        /// </summary>
        public void SetupALCAttens(double freq_MHz, double refDacValue)
        {
            mFreq_MHz = freq_MHz;
            if (!mCalArraysLoaded)
                fillArrays();

            FindFreqIndex();

            FindpowerIndex(refDacValue);
            // The amplitude fraction found just above is discarded; latch selection uses whole
            // indexes.
            mAmpF = 0;
            SetALCLatches();
            mRefDac.ApplySetting(refDacValue);
        }
        /// <summary>
        /// Takes the cal indexes directly. SetALCLatches loads the cal arrays if needed, so it must
        /// run before mRefDacArray is read on the next line.
        /// </summary>
        public void SetupALCAttens(int freqIndex, int AmplIndex)
        {
            mFreqIndex = freqIndex;
            mAmpIndex = AmplIndex;
            SetALCLatches();
            mRefDac.ApplySetting(mRefDacArray[mAmpIndex][mFreqIndex]);
        }
        /// <summary>
        /// Takes the lower-bound index from MiscUtils.findIndexLowerBound. When the frequency lies
        /// strictly between two distinct entries, it also stores the fraction toward the next one:
        /// entries 200 and 400 with 250 MHz give 0.25. An exact hit, the last index or repeated
        /// entries give 0.
        /// </summary>
        private void FindFreqIndex()
        {
            mFreqIndex = MiscUtils.findIndexLowerBound(mRfChainIndexArray, mFreq_MHz);

            if (mRfChainIndexArray[mFreqIndex] != mFreq_MHz && !(mFreqIndex == mRfChainIndexArray.Count - 1)
                && mRfChainIndexArray[mFreqIndex] != mRfChainIndexArray[mFreqIndex + 1])
            {
                mFreqF = (mFreq_MHz - mRfChainIndexArray[mFreqIndex]) /
                    (mRfChainIndexArray[mFreqIndex + 1] - mRfChainIndexArray[mFreqIndex]);
            }
            else
            {
                mFreqF = 0;
            }

        }
        /// <summary>
        /// Finds the amplitude row whose ref-DAC value at the current frequency column is the
        /// largest not above the setting, treating rows as ascending at that column. A setting
        /// below the first row clamps to 0, and one at or above the last row clamps to the last
        /// row, both with fraction 0.
        /// </summary>
        private void FindpowerIndex(double refDacSetting)
        {

            if (refDacSetting < mRefDacArray[0][mFreqIndex])
            {
                mAmpIndex = 0;
                mAmpF = 0;
            }
            else if (refDacSetting >= mRefDacArray[mRefDacArray.Count - 1][mFreqIndex])
            {
                mAmpIndex = mRefDacArray.Count - 1;
                mAmpF = 0;
            }
            else
            {
                // Scans for the first row above the setting, then steps back one. The range checks
                // above make the scan stop before the end, so mAmpIndex + 1 stays valid. For
                // example, column values 100, 500, 900 and a setting of 700 give row 1 and
                // fraction (700−500)/(900−500) = 0.5; a setting of 500 gives row 1 with fraction
                // 0.
                mAmpIndex = 0;
                while (mAmpIndex < mRefDacArray.Count)
                {
                    if (mRefDacArray[mAmpIndex][mFreqIndex] > refDacSetting)
                        break;
                    else
                        mAmpIndex++;
                }
                mAmpIndex--;
                if (mRefDacArray[mAmpIndex][mFreqIndex] != refDacSetting &&
                    mRefDacArray[mAmpIndex][mFreqIndex] != mRefDacArray[mAmpIndex + 1][mFreqIndex])
                {
                    mAmpF = (refDacSetting - mRefDacArray[mAmpIndex][mFreqIndex]) / (mRefDacArray[mAmpIndex + 1][mFreqIndex] - mRefDacArray[mAmpIndex][mFreqIndex]);
                }
                else
                    mAmpF = 0;
            }

        }
        /// <summary>
        /// Reads the cal word for the current cell, flattened row-major as amp × frequencyCount +
        /// freq (row 2, 50 frequencies, column 7 → 107). One cal holds AT1, AT2 and both Tops
        /// packed in 10 bits, and AT3 has its own cal. Each latch is written, through its inverse
        /// setting, only when it differs from the current one.
        /// </summary>
        private void SetALCLatches()
        {
            if (!mCalArraysLoaded)
                fillArrays();

            double AT12Tops = mDut.ReadCal(mNames.AT12AttenName, mAmpIndex * mRfChainIndexArray.Count + mFreqIndex);
            int AT1, AT2, tops1,tops2;
            ParseALCAttens(Convert.ToInt32(AT12Tops),  out AT1, out AT2, out tops1, out tops2);
            int AT3 = Convert.ToInt32(mDut.ReadCal(mNames.AT3AttenName, mAmpIndex * mRfChainIndexArray.Count + mFreqIndex));

            if (mAT3.InvSettingValue != AT3)
                mAT3.ApplyInvSetting(AT3);
            if (mAT1.InvSettingValue != AT1)
                mAT1.ApplyInvSetting(AT1);
            if (mAT2.InvSettingValue != AT2)
                mAT2.ApplyInvSetting(AT2);
            if (mTops1.InvSettingValue != tops1)
                mTops1.ApplyInvSetting(tops1);
            if (mTops2.InvSettingValue != tops2)
                mTops2.ApplyInvSetting(tops2);

        }
        /// <summary>
        /// Refreshes all five attenuator settings and the ref DAC from the DUT.
        /// </summary>
        private void ReadAllALCLatches()
        {
            mAT1.ReadSetting();
            mAT2.ReadSetting();
            mAT3.ReadSetting();
            mTops1.ReadSetting();
            mTops2.ReadSetting();
            mRefDac.ReadSetting();

        }
        /// <summary>
        /// Splits a 10-bit word, most significant bit first, into AT1 (3 bits), AT2 (3), Tops1 (2)
        /// and Tops2 (2). For example, 694 is 1010110110, giving AT1 5, AT2 3, Tops1 1 and Tops2 2.
        /// Values of 1024 or more throw, and so do negative values, whose binary string has 32
        /// digits.
        /// </summary>
        private void ParseALCAttens(int calValue,  out int AT1, out int AT2, out int tops1, out int tops2)
        {
            string calBits = Convert.ToString(calValue, 2);
            while (calBits.Length < 10)
            {
                calBits = "0" + calBits;
            }
            if (calBits.Length != 10)
            {
                throw (new Exception("int too big in SlugALCUtilities.ParseALCAttens"));
            }

            tops2 = Convert.ToInt16(calBits.Substring(8, 2),2);
            tops1 = Convert.ToInt16(calBits.Substring(6, 2),2);
            AT2 = Convert.ToInt16(calBits.Substring(3, 3), 2);
            AT1 = Convert.ToInt16(calBits.Substring(0, 3), 2);

        }
        /// <summary>
        /// The inverse of ParseALCAttens packs the fields back into one word, so 5, 3, 1, 2 gives
        /// 694. AT1 needs no padding because it leads the string; any field wider than its bit
        /// count throws.
        /// </summary>
        private int MergeALCAttens( int AT1, int AT2,int tops1,int tops2)
        {

            string at1Bits = Convert.ToString(AT1, 2);
            if (at1Bits.Length > 3)
            {
                throw (new Exception("int AT1 is too big in MergeALCAttens"));
            }

            string at2Bits = Convert.ToString(AT2, 2);
            while (at2Bits.Length < 3)
            {
                at2Bits = "0" + at2Bits;
            }
            if (at2Bits.Length != 3)
                throw (new Exception("int AT2 is too big in MergeALCAttens"));

            string tops1Bits = Convert.ToString(tops1, 2);
            while (tops1Bits.Length < 2)
            {
                tops1Bits = "0" + tops1Bits;
            }
            if (tops1Bits.Length != 2)
                throw (new Exception("int tops1 is too big in MergeALCAttens"));

            string tops2Bits = Convert.ToString(tops2, 2);
            while (tops2Bits.Length < 2)
            {
                tops2Bits = "0" + tops2Bits;
            }
            if (tops2Bits.Length != 2)
                throw (new Exception("int tops2 is too big in MergeALCAttens"));

            return Convert.ToInt16(at1Bits + at2Bits + tops1Bits + tops2Bits, 2);
        }
        /// <summary>
        /// Builds the default attenuator state for a frequency column, re-spreads its attenuation
        /// with FindBestState, applies it to the DUT and returns it. Throws if the search reports
        /// the attenuators maxed.
        /// </summary>
        public AttenState DefaultALCAttens(int freqIndex, bool alcClosed)
        {
            double first3Atten;
            bool attensMaxed=false;
            AttenState currentAttenState;
            if (!mCalArraysLoaded)
                fillArrays();
            if (!mDefaultArraysLoaded)
                fillDefaultArrays();

            currentAttenState = new AttenState(mAT1Default[freqIndex], mAT2Default[freqIndex], mAT3Default[freqIndex], mTops1Default[freqIndex], mTops2Default[freqIndex]);
            currentAttenState.AT3.minRecomendedSetting = 6 / currentAttenState.AT3.dBperBit;//min of 6 dB

            // Below 375 MHz only AT1..AT3 count toward the target; otherwise all five stages do,
            // matching the branch FindBestState takes.
            first3Atten = mRfChainIndexArray[freqIndex] < 375 ? currentAttenState.first3AttensdB() : currentAttenState.TotalAttendB();


            //bring the atten down to the closest AT3 step
            first3Atten = Convert.ToInt32(first3Atten / currentAttenState.AT3.dBperBit) * currentAttenState.AT3.dBperBit;

            currentAttenState = FindBestState(first3Atten, currentAttenState, freqIndex, ref attensMaxed);
            
            if (attensMaxed)
                throw (new Exception("ALC Attens maxed trying to set nomVernier in SlugALCUtilities.DefaultALCAttens"));


            // The 5 dB comes off AT3 after the search, so the state that is applied and returned
            // is lower than the searched target.
            if (alcClosed)
                currentAttenState.AT3.setting-= 5 / currentAttenState.AT3.dBperBit;//cal at the lower power must be calibarted high because the ALC is cal'd open loop and adds 10dB to adjust the lower powers.
            ApplyAttenState(currentAttenState);





            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostics, String.Format("{0}\t{1}\t{2}\t{3}\t{4}", mTops2.SettingValue, mTops1.SettingValue, mAT3.SettingValue, mAT2.SettingValue, mAT1.SettingValue));

            return currentAttenState;
        }
        /// <summary>
        /// Scores a candidate by how far its attenuation sits from the defaults at mFreqIndex,
        /// accumulated along the chain: each position is the running dB offset of that stage plus
        /// all stages before it. For example, AT1 +2, AT2 −4 and AT3 +3 dB give positions 2, −2 and
        /// 1, which fold to 2, 1 and 1 for a total of 4. The Tops are left out when hetband is
        /// true.
        /// </summary>
        private double GetNoiseDistFigure(AttenState attenState, bool hetband)
        {
            double tempVal;
            double att3position, att2position, att1position, tops1position, tops2position;
            if (!mDefaultArraysLoaded)
                fillDefaultArrays();

            att1position = (attenState.AT1.setting - mAT1Default[mFreqIndex]) * attenState.AT1.dBperBit;
            att2position = (attenState.AT2.setting - mAT2Default[mFreqIndex]) * attenState.AT2.dBperBit + att1position;
            att3position = (attenState.AT3.setting - mAT3Default[mFreqIndex]) * attenState.AT3.dBperBit + att2position;
            tops1position = (attenState.T1.setting - mTops1Default[mFreqIndex]) * attenState.T1.dBperBit + att3position;
            tops2position = (attenState.T2.setting - mTops2Default[mFreqIndex]) * attenState.T2.dBperBit + tops1position;
            // Folding runs only after every running sum is formed, so each later position builds
            // on the signed values.
            att2position = att2position >= 0 ? att2position : att2position * -.5;//make rails half as important
            att1position = att1position >= 0 ? att1position : att1position * -.5;
            att3position = att3position >= 0 ? att3position : att3position * -.5;
            tops1position = tops1position >= 0 ? tops1position : tops1position * -.5;
            tops2position = tops2position >= 0 ? tops2position : tops2position * -.5;

            tempVal = att1position + att2position + att3position;
            if (!hetband)
                tempVal += tops1position + tops2position;

            return tempVal;
        }
        /// <summary>
        /// Tries every combination inside the recommended ranges, with AT3 starting from its
        /// absolute minimum, for one whose total attenuation equals totalAtten exactly. The
        /// lowest-scoring match is copied into currentAttenState. AT3 below its recommended minimum
        /// is accepted only when every other stage is at its recommended minimum. Targets below 0
        /// or above MaxAtten zero or soft-rail the state instead and set attensMaxed. If nothing
        /// matches, the state comes back unchanged and attensMaxed is not set.
        /// </summary>
        public AttenState FindBestState(double totalAtten, AttenState currentAttenState, int freqIndex, ref bool attensMaxed)
        {

            double tempValue;
            double noiseDistFigure = 999;
            AttenState tempState;

            if (!mCalArraysLoaded)
                fillArrays();
            if (!mDefaultArraysLoaded)
                fillDefaultArrays();
            // GetNoiseDistFigure reads mFreqIndex, so it must be set before any scoring.
            mFreqIndex = freqIndex;
            if (mRfChainIndexArray[freqIndex] < 375)
                currentAttenState = FindBestStateHetBand(totalAtten, currentAttenState, ref attensMaxed);
            else
            {
                if (totalAtten < 0)
                {

                    currentAttenState.Zero(false);
                    attensMaxed = true;
                }
                else if (totalAtten > currentAttenState.MaxAtten)
                {

                    currentAttenState.SoftRail(false);
                    attensMaxed = true;
                }
                else
                {


                    // One scratch clone is overwritten for each candidate; only CopySettings moves
                    // a winner into currentAttenState.
                    tempState = (AttenState)currentAttenState.Clone();

                    for (int at1 = (int)currentAttenState.AT1.minRecomendedSetting; at1 <= currentAttenState.AT1.maxRecomendedSetting; at1++)
                    {

                        for (int at2 = (int)currentAttenState.AT2.minRecomendedSetting; at2 <= currentAttenState.AT2.maxRecomendedSetting; at2++)
                        {


                            for (int at3 = (int)currentAttenState.AT3.minSetting; at3 <= currentAttenState.AT3.maxRecomendedSetting; at3++)
                            {

                                for (int t1 = (int)currentAttenState.T1.minRecomendedSetting; t1 <= currentAttenState.T1.maxRecomendedSetting; t1++)
                                {


                                    for (int t2 = (int)currentAttenState.T2.minRecomendedSetting; t2 <= currentAttenState.T2.maxRecomendedSetting; t2++)
                                    {

                                        tempState.AT1.setting = at1;
                                        tempState.AT2.setting = at2;
                                        tempState.AT3.setting = at3;
                                        tempState.T1.setting = t1;
                                        tempState.T2.setting = t2;
                                        if (tempState.TotalAttendB() == totalAtten && (tempState.AT3.setting > tempState.AT3.minRecomendedSetting || (((tempState.AT1.setting == tempState.AT1.minRecomendedSetting) && (tempState.AT2.setting == tempState.AT2.minRecomendedSetting)) && (tempState.T1.setting == tempState.T1.minRecomendedSetting) && tempState.T2.setting == tempState.T2.minRecomendedSetting)))
                                        {
                                            tempValue = GetNoiseDistFigure(tempState, false);
                                            // Strict less-than keeps the first candidate found
                                            // among equal scores.
                                            if (tempValue < noiseDistFigure)
                                            {
                                                noiseDistFigure = tempValue;
                                                currentAttenState.CopySettings(tempState);
                                            }
                                        }
                                    }
                                }

                            }

                        }

                    }
                }

            }
            return currentAttenState;
        }
        /// <summary>
        /// Runs the same search over AT1..AT3 only, matched on first3AttensdB and bounded by
        /// MaxAttenHetBand; Tops settings stay as they arrive.
        /// </summary>
        private AttenState FindBestStateHetBand(double first3Atten, AttenState CAS, ref bool attensMaxed)
        {

            double tempValue;
            double noiseDistFigure = 999;
            AttenState tempState;
            if (first3Atten < 0)
            {

                CAS.Zero(true);
                attensMaxed = true;
            }
            else if (first3Atten > CAS.MaxAttenHetBand)
            {

                CAS.SoftRail(true);
                attensMaxed = true;
            }
            else
            {


                tempState = (AttenState)CAS.Clone();

                for (int at1 = (int)CAS.AT1.minRecomendedSetting; at1 <= CAS.AT1.maxRecomendedSetting; at1++)
                {

                    for (int at2 = (int)CAS.AT2.minRecomendedSetting; at2 <= CAS.AT2.maxRecomendedSetting; at2++)
                    {


                        for (int at3 = (int)CAS.AT3.minSetting; at3 <= CAS.AT3.maxRecomendedSetting; at3++)
                        {

                            tempState.AT1.setting = at1;
                            tempState.AT2.setting = at2;
                            tempState.AT3.setting = at3;

                            if (tempState.first3AttensdB() == first3Atten && (tempState.AT3.setting > tempState.AT3.minRecomendedSetting || ((tempState.AT1.setting == tempState.AT1.minRecomendedSetting) && (tempState.AT2.setting == tempState.AT2.minRecomendedSetting))))
                            {

                                tempValue = GetNoiseDistFigure(tempState, true);
                                if (tempValue < noiseDistFigure)
                                {
                                    noiseDistFigure = tempValue;
                                    CAS.CopySettings(tempState);
                                }
                            }

                        }
                    }
                }
            }
            return CAS;

        }
        /// <summary>
        /// Writes the five settings to the DUT in the order AT1, AT2, AT3, Tops1, Tops2; the ref
        /// DAC is not touched.
        /// </summary>
        public void ApplyAttenState(AttenState currentAttenState)
        {
            mAT1.ApplySetting(currentAttenState.AT1.setting);
            mAT2.ApplySetting(currentAttenState.AT2.setting);
            mAT3.ApplySetting(currentAttenState.AT3.setting);
            mTops1.ApplySetting(currentAttenState.T1.setting);
            mTops2.ApplySetting(currentAttenState.T2.setting);

        }
        /// <summary>
        /// Sets all five stages to setting 0 without changing the ref DAC.
        /// </summary>
        public void zeroAttenState()
        {
            mAT1.ApplySetting(0);
            mAT2.ApplySetting(0);
            mAT3.ApplySetting(0);
            mTops1.ApplySetting(0);
            mTops2.ApplySetting(0);

        }
    }
}
