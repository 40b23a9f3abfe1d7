using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Dalvinor.MfgTools.MfgUtils;

namespace Agilent.Dalvinor.MfgTools.SlugUtils
{
    #region class SlugIQDeltaMeas
    /// <summary>
    /// DESCRIPTION: Source Delta IQ Measurement Base Class   
    /// FILE: SlugIQDeltaMeas.cs
    /// </summary>
    public class SlugIQDeltaMeas : Meas
    {
        #region Class Data
        /// <summary>
        /// Passed unchanged to the delta delegate on every MakeMeas.
        /// </summary>
        ISlugAdjustment mInstrument;
        /// <summary>Meas Object</summary>
        Meas mMeasObj;
        /// <summary>DeltaMeasDelegate</summary>
        DeltaMeasDelegate mDeltaMeasType;
        /// <summary>Lower Meas Limit</summary>
        double mMeasMinLimit;
        /// <summary>Upper Meas Limit</summary>
        double mMeasMaxLimit;
        /// <summary>Scale factor</summary>
        double mScaleFactor;
        #endregion

        #region Constructors
        /// <summary>
        /// The averaging count is read from measObj once, here. A later change on measObj does not
        /// reach this measurement, and a null measObj throws here.
        /// </summary>
        public SlugIQDeltaMeas(ISlugAdjustment Instrument, string measName, Meas measObj, DeltaMeasDelegate deltaMeasType, double meas, double measMinLimit, double measMaxLimit, double scaleFactor)
            : base(measName, meas, 0, measObj.MeasNumAverages)
        {
            mInstrument = Instrument;
            mMeasObj = measObj;
            mDeltaMeasType = deltaMeasType;
            mMeasMinLimit = measMinLimit;
            mMeasMaxLimit = measMaxLimit;
            mScaleFactor = scaleFactor;
        }
        #endregion

        #region Class Properties
        /// <summary>
        /// Measurement Lower Limit Configurable parameter
        /// </summary>
        public double MeasMinLimit
        {
            get { return mMeasMinLimit; }
            set { mMeasMinLimit = value; }
        }
        /// <summary>
        /// Measurement Upper Limit Configurable parameter
        /// </summary>
        public double MeasMaxLimit
        {
            get { return mMeasMaxLimit; }
            set { mMeasMaxLimit = value; }
        }
        /// <summary>
        /// ScaleFactor Configurable parameter
        /// </summary>
        public double ScaleFactor
        {
            get { return mScaleFactor; }
            set { mScaleFactor = value; }
        }
        /// <summary>
        /// Function delegator for setting and getting DeltaMeasTypeDelegate
        /// </summary>
        public DeltaMeasDelegate DeltaMeasTypeDelegate
        {
            get { return mDeltaMeasType; }
            set { mDeltaMeasType = value; }
        }


        #endregion

        #region Class Methods
        public override double MakeMeas()
        {
            // The limits and scale factor are read at call time, so changes made through the
            // properties apply to the next measurement. A null delegate throws
            // NullReferenceException. The result is stored as MeasValue before it is returned.
            double meas = mDeltaMeasType(mInstrument,mMeasObj,mMeasMinLimit, mMeasMaxLimit, mScaleFactor);
            MeasValue = meas;
            return meas;
        }
        #endregion
    }
    #endregion
}
