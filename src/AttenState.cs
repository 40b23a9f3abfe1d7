/*
 * Holds the settings of five attenuators, AT1, AT2, AT3, T1 and T2, each as an AttenStateAtten
 * with a current setting, absolute and recommended limits and a dB weight per step. The DacSetting
 * and double constructors build the five and give them their weights. The setting property clamps
 * every write, so Update, CopySettings and the Zero, SoftZero, Rail and SoftRail presets leave
 * values inside each attenuator's absolute limits. TotalAttendB and the Min/Max properties turn
 * settings into dB as the sum of setting times weight. A true hetband flag, or the HetBand
 * variants, leave T1 and T2 out.
 */
using System;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Dalvinor.MfgTools.MfgUtils;

namespace Agilent.Dalvinor.MfgTools.SlugUtils
{
    #region class AttenState
    /// <summary>
    /// DESCRIPTION: AttenState   
    /// FILE: AttenState.cs
    /// PUBLIC INTERFACE: AttenState.CopySettings(AttenState source);
    /// </summary>
    public class AttenState : ICloneable
    {
        // ***************************************************************************************   
        #region Constructors
        // ***************************************************************************************   
        public AttenState(DacSetting at1, DacSetting at2, DacSetting at3, DacSetting t1, DacSetting t2)
        {
            // Copies each DacSetting's value and limits. The recommended limits start equal to the
            // absolute ones, and the value is stored without clamping, so a value outside its
            // limits stays until the next write to setting.
            AT1 = new AttenStateAtten(at1.SettingValue, at1.SettingLowerLimit, at1.SettingUpperLimit);
            AT2 = new AttenStateAtten(at2.SettingValue, at2.SettingLowerLimit, at2.SettingUpperLimit);
            AT3 = new AttenStateAtten(at3.SettingValue, at3.SettingLowerLimit, at3.SettingUpperLimit);
            T1 = new AttenStateAtten(t1.SettingValue, t1.SettingLowerLimit, t1.SettingUpperLimit);
            T2 = new AttenStateAtten(t2.SettingValue, t2.SettingLowerLimit, t2.SettingUpperLimit);
            // Needed here because the AttenStateAtten constructor leaves dBperBit at 0, which
            // would make every dB sum 0.
            assignBitWeight();
        }

        public AttenState(double at1, double at2, double at3, double t1, double t2)
        {
            // Absolute ranges are fixed: 0 to 7 for AT1 and AT2, 0 to 127 for AT3, and 0 to 3 for
            // T1 and T2. With the weights from assignBitWeight, the largest total is 7*2 + 7*2 +
            // 127*0.25 + 3*5 + 3*5 = 89.75 dB.
            AT1 = new AttenStateAtten(at1, 0, 7);
            AT2 = new AttenStateAtten(at2, 0, 7);
            AT3 = new AttenStateAtten(at3, 0, 127);
            T1 = new AttenStateAtten(t1, 0, 3);
            T2 = new AttenStateAtten(t2, 0, 3);
            assignBitWeight();
        }

        public AttenState(AttenStateAtten at1, AttenStateAtten at2, AttenStateAtten at3, AttenStateAtten t1, AttenStateAtten t2)
        {
            // Clones each argument, so the new state shares no AttenStateAtten with the caller.
            // assignBitWeight is not called, so the weights and recommended limits are the ones
            // carried by the arguments; Clone relies on this.
            AT1 = (AttenStateAtten) at1.Clone();
            AT2 = (AttenStateAtten)at2.Clone();
            AT3 = (AttenStateAtten)at3.Clone();
            T1 = (AttenStateAtten)t1.Clone();
            T2 = (AttenStateAtten)t2.Clone();
        }

        public void Update(DacSetting at1, DacSetting at2, DacSetting at3, DacSetting t1, DacSetting t2)
        {
            // Only settings change. Each write goes through the clamping setter, so with AT1
            // limited to 0..7 a value of 9 becomes 7 and -1 becomes 0; limits and weights are left
            // as they are.
            AT1.setting = at1.SettingValue;
            AT2.setting = at2.SettingValue;
            AT3.setting = at3.SettingValue;
            T1.setting = t1.SettingValue;
            T2.setting = t2.SettingValue;
        }

        public void Update(double at1, double at2, double at3, double t1, double t2)
        {
            AT1.setting = at1;
            AT2.setting = at2;
            AT3.setting = at3;
            T1.setting = t1;
            T2.setting = t2;
        }

        /// <summary>
        /// Sets the dB contributed by one step of each attenuator. Every dB sum in this class
        /// multiplies settings by these weights, and only the DacSetting and double constructors
        /// call this.
        /// </summary>
        private void assignBitWeight()
        {
            AT1.dBperBit = 2;
            AT2.dBperBit = 2;
            AT3.dBperBit = 0.25;
            T1.dBperBit = 5;
            T2.dBperBit = 5;
        }
        #endregion

        // ***************************************************************************************   
        #region PublicMethods
        // ***************************************************************************************
        public double TotalAttendB()
        {
            // Sum of setting times dB per step. For settings 3, 1, 10, 2 and 0 with the weights
            // from assignBitWeight, the total is 6 + 2 + 2.5 + 10 + 0 = 20.5 dB.
            return (AT1.setting * AT1.dBperBit) + (AT2.setting * AT2.dBperBit) + (AT3.setting * AT3.dBperBit) +
                        (T1.setting * T1.dBperBit) + (T2.setting * T2.dBperBit);
        }

        public double first3AttensdB()
        {
            // Same sum without T1 and T2, matching the attenuators the presets change when hetband
            // is true.
            return (AT1.setting * AT1.dBperBit) + (AT2.setting * AT2.dBperBit) + (AT3.setting * AT3.dBperBit);
        }

        public void CopySettings(AttenState source)
        {
            // Copies settings only, not limits or weights. Each value is clamped to this
            // instance's limits, so it can differ from the source when the two have different
            // ranges.
            this.AT1.setting = source.AT1.setting;
            this.AT2.setting = source.AT2.setting;
            this.AT3.setting = source.AT3.setting;
            this.T1.setting = source.T1.setting;
            this.T2.setting = source.T2.setting;
        }

        public object Clone()
        {
            // Deep copy through the cloning constructor: settings, both sets of limits and the
            // weights all go into new AttenStateAtten objects.
            return new AttenState(this.AT1, this.AT2, this.AT3, this.T1, this.T2);
        }

        public void Zero(bool hetband)
        {
            AT1.setting = AT1.minSetting;
            AT2.setting = AT2.minSetting;
            AT3.setting = AT3.minSetting;
            // When hetband is true, T1 and T2 keep their current settings.
            if (!hetband)
            {
                T1.setting = T1.minSetting;
                T2.setting = T2.minSetting;
            }
        }

        public void SoftRail(bool hetband)
        {
            // Recommended limits equal the absolute ones unless a caller has changed the public
            // recommended fields. Any recommended value outside the absolute limits is clamped on
            // the way in.
            AT1.setting = AT1.maxRecomendedSetting;
            AT2.setting = AT2.maxRecomendedSetting;
            AT3.setting = AT3.maxRecomendedSetting;
            if (!hetband)
            {
                T1.setting = T1.maxRecomendedSetting;
                T2.setting = T2.maxRecomendedSetting;
            }

        }
        public void Rail(bool hetband)
        {
            AT1.setting = AT1.maxSetting;
            AT2.setting = AT2.maxSetting;
            AT3.setting = AT3.maxSetting;
            if (!hetband)
            {
                T1.setting = T1.maxSetting;
                T2.setting = T2.maxSetting;
            }

        }
        public void SoftZero(bool hetband)
        {
            AT1.setting = AT1.minRecomendedSetting;
            AT2.setting = AT2.minRecomendedSetting;
            AT3.setting = AT3.minRecomendedSetting;
            if (!hetband)
            {
                T1.setting = T1.minRecomendedSetting;
                T2.setting = T2.minRecomendedSetting;
            }

        }

        #endregion

        // ***************************************************************************************   
        #region Data

        public AttenStateAtten AT1;
        public AttenStateAtten AT2;
        public AttenStateAtten AT3;
        public AttenStateAtten T1;
        public AttenStateAtten T2;
        #endregion

        // ***************************************************************************************   
        #region Properties

        public double settingAT1
        {
            get { return AT1.setting; }
        }

        public double settingAT2
        {
            get { return AT2.setting; }
        }

        public double settingAT3
        {
            get { return AT3.setting; }
        }

        public double settingT1
        {
            get { return T1.setting; }
        }

        public double settingT2
        {
            get { return T2.setting; }
        }

        public double MinAtten
        {
            // Attenuation in dB with every attenuator at its recommended minimum. After the double
            // constructor this is 0, and MaxAtten is 89.75.
            get { return (AT1.minRecomendedSetting * AT1.dBperBit) + (AT2.minRecomendedSetting * AT2.dBperBit) + (AT3.minRecomendedSetting * AT3.dBperBit) + (T1.minRecomendedSetting * T1.dBperBit) + (T2.minRecomendedSetting * T2.dBperBit);}
        }
        public double MaxAtten
        {
            get { return (AT1.maxRecomendedSetting * AT1.dBperBit) + (AT2.maxRecomendedSetting * AT2.dBperBit) + (AT3.maxRecomendedSetting * AT3.dBperBit) + (T1.maxRecomendedSetting * T1.dBperBit) + (T2.maxRecomendedSetting * T2.dBperBit); }
        }

        public double MinAttenHetBand
        {
            // The HetBand variants sum only AT1 to AT3, leaving out T1 and T2 as the presets do
            // when hetband is true.
            get { return (AT1.minRecomendedSetting * AT1.dBperBit) + (AT2.minRecomendedSetting * AT2.dBperBit) + (AT3.minRecomendedSetting * AT3.dBperBit);}
        }
        public double MaxAttenHetBand
        {
            get { return (AT1.maxRecomendedSetting * AT1.dBperBit) + (AT2.maxRecomendedSetting * AT2.dBperBit) + (AT3.maxRecomendedSetting * AT3.dBperBit);}
        }


        #endregion

        // ***************************************************************************************   
        #region AttenStateAtten Subclass
        // ***************************************************************************************   
        public class AttenStateAtten : ICloneable
        {
            #region Constructors
            /// <summary>
            /// Recommended limits start equal to the absolute ones, and dBperBit stays 0 until the
            /// owner sets it.
            /// </summary>
            public AttenStateAtten(double inSetting, double inMinSetting, double inMaxSetting)
            {
                // Written to the backing field, not through setting, so the initial value is not
                // clamped.
                mSetting = inSetting;
                minSetting = inMinSetting;
                maxSetting = inMaxSetting;
                minRecomendedSetting = inMinSetting;
                maxRecomendedSetting = inMaxSetting;
            }
            #endregion

            #region PublicData
            /// <summary>The setting as read at runtime.</summary>
            private double mSetting;
            /// <summary>Absolute Minimum atten setting, less than will cause a fault. </summary> 
            public double minSetting;
            /// <summary>Absolute Maximum atten setting, greater than will cause a fault. </summary> 
            public double maxSetting;
            /// <summary>Recomended minimum atten setting. </summary> 
            public double minRecomendedSetting;
            /// <summary>Recomended maximum atten setting. </summary> 
            public double maxRecomendedSetting;
            /// <summary>The dB value of the attenuator when 1 bit is set. </summary> 
            public double dBperBit;
            #endregion

            #region PublicMethods
            public object Clone()
            {
                // Passes the current setting through the constructor, so it is copied as is
                // without clamping. It then copies the fields the constructor does not set.
                AttenStateAtten ClonedAttenState = new AttenStateAtten(setting, this.minSetting, this.maxSetting);
                ClonedAttenState.minRecomendedSetting = this.minRecomendedSetting;
                ClonedAttenState.maxRecomendedSetting = this.maxRecomendedSetting;
                ClonedAttenState.dBperBit = this.dBperBit;
                return ClonedAttenState;
            }
            #endregion

            #region Properties
            public double setting
            {
                get { return mSetting; }
                // Clamps to the absolute limits: with limits 0 and 3, writing 5 stores 3. A NaN
                // fails both comparisons and is stored unchanged.
                set { if (value < minSetting)
                        mSetting = minSetting;
                    else if (value > maxSetting)
                        mSetting = maxSetting;
                    else
                        mSetting = value;
                }
            }
            #endregion

         }
        #endregion

    }
    #endregion
}
