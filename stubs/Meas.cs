// Stand-in for the Agilent.Etms.MeasurementDrivers.Interfaces namespace, which no registry
// serves: the measurement base class, with the members that src/ calls.
namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    /// <summary>
    /// A measurement that the caller makes and keeps the last value of.
    /// </summary>
    public abstract class Meas
    {
        private double mMeasValue;
        private int mMeasNumAverages;

        /// <summary>
        /// measName and measOption (0 from every caller) are not used here.
        /// </summary>
        protected Meas(string measName, double meas, int measOption, int numAverages)
        {
            mMeasValue = meas;
            mMeasNumAverages = numAverages;
        }

        public double MeasValue
        {
            get { return mMeasValue; }
            set { mMeasValue = value; }
        }

        public int MeasNumAverages
        {
            get { return mMeasNumAverages; }
        }

        public abstract double MakeMeas();
    }
}
