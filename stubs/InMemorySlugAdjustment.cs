// Stand-in for the instrument (a device, not rebuilt): an in-memory ISlugAdjustment whose
// latches, cal arrays and ABUS voltages its caller sets. It lets the library's code run here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.Dalvinor.MfgTools.MfgUtils
{
    public class InMemorySlugAdjustment : ISlugAdjustment
    {
        private const string mAlcIntegratorNode = "ABUS_ALC_LOOP_INT";
        private const double mIntNodeGain_dbPerVolt = 4;
        /// <summary>
        /// Attenuator latch names, without their firmware suffix, with their dB per step.
        /// </summary>
        private static readonly Dictionary<string, double> mAttenWeights = new Dictionary<string, double>
        {
            { "CRFS POST_MOD_ATTEN1", 2 },
            { "CRFS POST_MOD_ATTEN2", 2 },
            { "CRFS POST_MOD_ATTEN3", 0.25 },
            { "CRFS TOPS_ATTEN1", 5 },
            { "CRFS TOPS_ATTEN2", 5 }
        };

        private string mModelNumber;
        private string mFWRev;
        private double mFrequency_MHz;
        private Dictionary<string, double> mLatches = new Dictionary<string, double>();
        private HashSet<string> mLockedLatches = new HashSet<string>();
        private Dictionary<string, List<double>> mCalArrays = new Dictionary<string, List<double>>();
        private Dictionary<string, List<List<double>>> mTwoDimCalArrays = new Dictionary<string, List<List<double>>>();
        private Dictionary<string, double> mAbusVolts = new Dictionary<string, double>();
        private double mLevelAttenuation_dB;

        public InMemorySlugAdjustment(string modelNumber, string fwRev, double frequency_MHz)
        {
            mModelNumber = modelNumber;
            mFWRev = fwRev;
            mFrequency_MHz = frequency_MHz;
        }

        public string ModelNumber
        {
            get { return mModelNumber; }
        }

        public string FWRev
        {
            get { return mFWRev; }
        }

        public double Frequency_MHz
        {
            get { return mFrequency_MHz; }
        }

        /// <summary>
        /// The attenuation in dB at which the level loop's integrator reads 0 V.
        /// </summary>
        public double LevelAttenuation_dB
        {
            get { return mLevelAttenuation_dB; }
            set { mLevelAttenuation_dB = value; }
        }

        public double ReadLatch(string latchName)
        {
            double value;
            return mLatches.TryGetValue(latchName, out value) ? value : 0;
        }

        public void WriteLatch(string latchName, double value)
        {
            if (mLockedLatches.Contains(latchName))
                throw new InvalidOperationException("Latch " + latchName + " is locked");
            mLatches[latchName] = value;
        }

        public bool LockLatchState(string latchName)
        {
            return mLockedLatches.Contains(latchName);
        }

        public void LockLatch(string latchName)
        {
            mLockedLatches.Add(latchName);
        }

        public void UnlockLatch(string latchName)
        {
            mLockedLatches.Remove(latchName);
        }

        public void SetAbus(string node, double volts)
        {
            mAbusVolts[node] = volts;
        }

        /// <summary>
        /// A node reads the voltage set for it, 0 if none. The level loop's integrator reads
        /// (attenuation of the five attenuator latches - LevelAttenuation_dB) / 4 V.
        /// </summary>
        public double ReadAbus(string node, int numAverages, double valueA, double valueB)
        {
            if (node == mAlcIntegratorNode)
            {
                double atten_dB = mAttenWeights.Sum(atten => (ReadLatch(atten.Key + "_0032") + ReadLatch(atten.Key + "_0")) * atten.Value);
                return (atten_dB - mLevelAttenuation_dB) / mIntNodeGain_dbPerVolt;
            }
            double volts;
            return mAbusVolts.TryGetValue(node, out volts) ? volts : 0;
        }

        public void SetCalArray(string arrayName, List<double> values)
        {
            mCalArrays[arrayName] = new List<double>(values);
        }

        public void SetTwoDimCalArray(string arrayName, List<List<double>> rows)
        {
            mTwoDimCalArrays[arrayName] = rows.Select(row => new List<double>(row)).ToList();
        }

        public double ReadCal(string arrayName, int index)
        {
            return mCalArrays[arrayName][index];
        }

        /// <summary>
        /// Grows the array, with zeros, to hold the index.
        /// </summary>
        public void WriteCal(string arrayName, int index, double value)
        {
            List<double> array;
            if (!mCalArrays.TryGetValue(arrayName, out array))
            {
                array = new List<double>();
                mCalArrays[arrayName] = array;
            }
            while (array.Count <= index)
                array.Add(0);
            array[index] = value;
        }

        public List<double> GetCalArray(string arrayName)
        {
            return new List<double>(mCalArrays[arrayName]);
        }

        public List<List<double>> GetTwoDimCalArray(string arrayName)
        {
            return mTwoDimCalArrays[arrayName].Select(row => new List<double>(row)).ToList();
        }
    }
}
