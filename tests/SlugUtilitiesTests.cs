using System;
using System.Collections.Generic;
using System.IO;
using Agilent.Dalvinor.MfgTools.MfgUtils;
using Agilent.Dalvinor.MfgTools.SlugUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Xunit;

namespace SlugUtils.Tests
{
    public class SlugUtilitiesTests
    {
        /// <summary>
        /// The caller's measurement: reads the I and Q data latches, so each circle point reads
        /// differently, and notes the hold latch at each reading.
        /// </summary>
        private class IQReading : Meas
        {
            private ISlugAdjustment mDut;
            private SlugNames mNames;
            public List<double> HoldAtReading = new List<double>();

            public IQReading(ISlugAdjustment dut) : base("IQ reading", 0, 0, 3)
            {
                mDut = dut;
                mNames = SlugUtilities.GetNames(dut);
            }

            public override double MakeMeas()
            {
                double i = mDut.ReadLatch(mNames.ArbIDataDacName);
                double q = mDut.ReadLatch(mNames.ArbQDataDacName);
                HoldAtReading.Add(mDut.ReadLatch(mNames.AlcIntHoldLatchName));
                // At I = 0.5, Q = 0 this gives 5.5; at I = 0, Q = 0.5 it gives 7; at I = 0, Q =
                // -0.5 it gives 4.
                return 5 + i + 3 * q + i * q + 2 * q * q;
            }
        }

        private static SlugNames Names(ISlugAdjustment dut)
        {
            return SlugUtilities.GetNames(dut);
        }

        [Fact]
        public void CalArrayFilesHoldOneValuePerLineAndDownloadByIndex()
        {
            var dut = NamesTests.Instrument();
            string file = Path.GetTempFileName();
            try
            {
                // A two-dimensional array is written row after row, one value per line.
                SlugUtilities.WriteCalArrayToFile(dut, file, new List<List<double>> { new List<double> { 1, 2 }, new List<double> { 3, 4 } });
                Assert.Equal(new[] { "1", "2", "3", "4" }, File.ReadAllLines(file));

                SlugUtilities.WriteCalArrayToFile(dut, file, new List<double> { 1.5, -2, 7 });
                Assert.Equal(new[] { "1.5", "-2", "7" }, File.ReadAllLines(file));
                // Reads the file back into the named cal array; the exclusive open that follows
                // only succeeds if no handle to the file was left open.
                SlugUtilities.DownloadDefaultArray(dut, file, "SRC_TEST_DEFAULT");
                Assert.Equal(new List<double> { 1.5, -2, 7 }, dut.GetCalArray("SRC_TEST_DEFAULT"));
                new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void AlcOpenWritesAndReadsTheOpenLoopLatch()
        {
            var dut = NamesTests.Instrument();
            SlugUtilities.AlcOpen(true, dut);
            Assert.Equal(1, dut.ReadLatch(Names(dut).AlcOpenLoopLatchHi));
            Assert.True(SlugUtilities.AlcOpen(dut));
            SlugUtilities.AlcOpen(false, dut);
            Assert.Equal(0, dut.ReadLatch(Names(dut).AlcOpenLoopLatchHi));
            Assert.False(SlugUtilities.AlcOpen(dut));
        }

        [Fact]
        public void ReadAndAverageIsTheMeanOfTheNodeReadings()
        {
            var dut = NamesTests.Instrument();
            dut.SetAbus(Names(dut).AbusALCDet, 0.75);
            Assert.Equal(0.75, SlugUtilities.ReadAndAverage(Names(dut).AbusALCDet, dut), 12);
        }

        [Fact]
        public void IqCirclePointWritesTheCirclePointsAndClipsTheScale()
        {
            var dut = NamesTests.Instrument();
            double d = Math.Sqrt(2) / 2 * 0.5;
            double[,] expected = { { 0.5, 0 }, { d, d }, { 0, 0.5 }, { -d, d }, { -0.5, 0 }, { -d, -d }, { 0, -0.5 }, { d, -d }, { 0, 0 }, { 0.5 * 0.3162, 0 } };
            for (int point = 0; point < 10; point++)
            {
                SlugUtilities.IqCirclePoint(dut, point, 0, 0.5);
                Assert.Equal(expected[point, 0], dut.ReadLatch(Names(dut).ArbIDataDacName), 12);
                Assert.Equal(expected[point, 1], dut.ReadLatch(Names(dut).ArbQDataDacName), 12);
            }

            // The scale is clipped: 2 writes 1 and 0.001 writes 0.01; points outside 0 to 9 throw.
            SlugUtilities.IqCirclePoint(dut, 0, 0, 2);
            Assert.Equal(1, dut.ReadLatch(Names(dut).ArbIDataDacName));
            SlugUtilities.IqCirclePoint(dut, 2, 0, 0.001);
            Assert.Equal(0.01, dut.ReadLatch(Names(dut).ArbQDataDacName));
            Assert.Throws<Exception>(() => SlugUtilities.IqCirclePoint(dut, 10, 0, 0.5));
            Assert.Throws<Exception>(() => SlugUtilities.IqCirclePoint(dut, -1, 0, 0.5));
        }

        public static TheoryData<DeltaMeasDelegate, double, int> DeltaMeasurements = new TheoryData<DeltaMeasDelegate, double, int>
        {
            // With radius 0.5 and the reading 5 + I + 3Q + IQ + 2Q^2.
            { SlugUtilities.IqIOffsetDeltaMeas, 1, 2 },
            { SlugUtilities.IqQOffsetDeltaMeas, 3, 2 },
            { SlugUtilities.IqGainImbDeltaMeas, 1, 4 },
            { SlugUtilities.IqQuadImbDeltaMeas, 0.5, 4 }
        };

        [Theory]
        [MemberData(nameof(DeltaMeasurements))]
        public void DeltaMeasurementsReadTheirPointsWithTheHoldLatchSet(DeltaMeasDelegate delta, double expected, int readings)
        {
            var dut = NamesTests.Instrument();
            string hold = Names(dut).AlcIntHoldLatchName;
            var reading = new IQReading(dut);

            // With the hold latch unlocked, the delta sets it to 1 for its readings and leaves it
            // at 1 without locking it.
            Assert.Equal(expected, delta(dut, reading, 0, 100, 0.5), 12);
            Assert.Equal(1, dut.ReadLatch(hold));
            Assert.False(dut.LockLatchState(hold));

            // When the hold latch is locked it must stay locked and at 1. With a maximum of 1, a
            // range violation is reported on standard error, which is captured here and restored
            // in finally, yet the delta still returns its value.
            dut.LockLatch(hold);
            TextWriter stderr = Console.Error;
            var errors = new StringWriter();
            Console.SetError(errors);
            try
            {
                Assert.Equal(expected, delta(dut, reading, 0, 1, 0.5), 12);
            }
            finally
            {
                Console.SetError(stderr);
            }
            Assert.Contains("Measurement range violation.", errors.ToString());
            Assert.True(dut.LockLatchState(hold));
            Assert.Equal(1, dut.ReadLatch(hold));
            // Each delta ran twice, so there are twice its readings, every one taken with the hold
            // latch at 1.
            Assert.Equal(2 * readings, reading.HoldAtReading.Count);
            Assert.All(reading.HoldAtReading, value => Assert.Equal(1, value));
        }

        [Fact]
        public void SlugIQDeltaMeasRunsItsDeltaWithTheCurrentSettings()
        {
            var dut = NamesTests.Instrument();
            var reading = new IQReading(dut);
            var seen = new List<object>();
            // The delegate records the arguments it receives and returns min + max + scale.
            var meas = new SlugIQDeltaMeas(dut, "I offset", reading, (instrument, measObj, min, max, scale) =>
            {
                seen.AddRange(new object[] { instrument, measObj, min, max, scale });
                return min + max + scale;
            }, 0, 0, 1, 0.5);

            // MakeMeas passes on the limits and scale set after construction, not the
            // constructor's values: -1 + 2 + 0.25 = 1.25, which is also kept as MeasValue.
            meas.MeasMinLimit = -1;
            meas.MeasMaxLimit = 2;
            meas.ScaleFactor = 0.25;
            Assert.Equal(1.25, meas.MakeMeas());
            Assert.Equal(1.25, meas.MeasValue);
            Assert.Equal(3, meas.MeasNumAverages);
            Assert.Equal(new object[] { dut, reading, -1.0, 2.0, 0.25 }, seen);
        }

        [Fact]
        public void RailAndNullWriteTheIQOffsetDacs()
        {
            var dut = NamesTests.Instrument();
            SlugNames names = Names(dut);
            string[] dacs = { names.IPOffsetDacName, names.INOffsetDacName, names.QPOffsetDacName, names.QNOffsetDacName };
            // Railing writes 0 to the positive DACs and 65535 to the negative ones; nulling writes
            // 32767 to all four.
            SlugUtilities.RailIQOffsets(dut);
            Assert.Equal(new double[] { 0, 65535, 0, 65535 }, Array.ConvertAll(dacs, dut.ReadLatch));
            SlugUtilities.NullIQOffsets(dut);
            Assert.Equal(new double[] { 32767, 32767, 32767, 32767 }, Array.ConvertAll(dacs, dut.ReadLatch));
        }
    }
}
