// Stand-in for the Agilent.CalTest.Common.CommonTypes namespace, which no registry serves:
// latch settings and the ABUS measurement, with the members that src/ calls.
using Agilent.Dalvinor.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>
    /// A DAC or attenuator latch of the instrument with its limits and step.
    /// </summary>
    public class DacSetting
    {
        private ISlugAdjustment mDut;
        private string mLatchName;
        private double mSettingValue;
        private double mSettingLowerLimit;
        private double mSettingUpperLimit;
        private double mStep;

        /// <summary>
        /// Keeps the setting as given; nothing is written until ApplySetting.
        /// </summary>
        public DacSetting(ISlugAdjustment dut, string latchName, double setting, double lowerLimit, double upperLimit, double step)
        {
            mDut = dut;
            mLatchName = latchName;
            mSettingValue = setting;
            mSettingLowerLimit = lowerLimit;
            mSettingUpperLimit = upperLimit;
            mStep = step;
        }

        public double SettingValue
        {
            get { return mSettingValue; }
        }

        public double SettingLowerLimit
        {
            get { return mSettingLowerLimit; }
        }

        public double SettingUpperLimit
        {
            get { return mSettingUpperLimit; }
        }

        /// <summary>
        /// Puts the value within the limits and on the nearest step, writes it to the latch and
        /// keeps it as SettingValue.
        /// </summary>
        public void ApplySetting(double value)
        {
            double steps = MiscUtils.pround((value - mSettingLowerLimit) / mStep, 0);
            mSettingValue = MiscUtils.clip(mSettingLowerLimit + steps * mStep, mSettingLowerLimit, mSettingUpperLimit);
            mDut.WriteLatch(mLatchName, mSettingValue);
        }

        /// <summary>
        /// Reads the latch back into SettingValue.
        /// </summary>
        public void ReadSetting()
        {
            mSettingValue = mDut.ReadLatch(mLatchName);
        }
    }

    /// <summary>
    /// A setting that is also handled as its inverse, lower + upper - setting.
    /// </summary>
    public class InvDacSetting : DacSetting
    {
        public InvDacSetting(ISlugAdjustment dut, string latchName, double setting, double lowerLimit, double upperLimit, double step)
            : base(dut, latchName, setting, lowerLimit, upperLimit, step)
        {
        }

        public double InvSettingValue
        {
            get { return SettingLowerLimit + SettingUpperLimit - SettingValue; }
        }

        /// <summary>
        /// Applies the setting whose inverse is the given value.
        /// </summary>
        public void ApplyInvSetting(int invSetting)
        {
            ApplySetting(SettingLowerLimit + SettingUpperLimit - invSetting);
        }
    }

    /// <summary>
    /// A voltage read from an ABUS node of the instrument.
    /// </summary>
    public class AbusMeas : Meas
    {
        private ISlugAdjustment mDut;
        private string mNode;
        private double mValueA;
        private double mValueB;

        public AbusMeas(ISlugAdjustment dut, string node, double meas, int numAverages, double valueA, double valueB)
            : base(node, meas, 0, numAverages)
        {
            mDut = dut;
            mNode = node;
            mValueA = valueA;
            mValueB = valueB;
        }

        public override double MakeMeas()
        {
            MeasValue = mDut.ReadAbus(mNode, MeasNumAverages, mValueA, mValueB);
            return MeasValue;
        }
    }
}
