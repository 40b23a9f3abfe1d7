/*
 * Drives SlugAlcUtilities against an in-memory instrument whose cal tables are filled so that each
 * outcome can be traced by hand. Instrument stores the frequency index, ref DAC table, packed and
 * AT3 attenuator tables, TC table and per-stage default arrays under the names
 * SlugUtilities.GetNames returns for that instrument. The helpers then write and read the five
 * attenuator latches in AT1, AT2, AT3, Tops 1, Tops 2 order. The tests cover starting from the
 * latches, setup from the cal tables, the TC DAC, nulling the ALC integrator, defaults from arrays
 * or files, the search for a state with a given total, and writing a state out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.Dalvinor.MfgTools.MfgUtils;
using Agilent.Dalvinor.MfgTools.SlugUtils;
using Xunit;

namespace SlugUtils.Tests
{
    public class SlugAlcUtilitiesTests
    {
        /// <summary>
        /// One column per entry of the frequency index array; the file-based test writes the same
        /// values out as CSV lines.
        /// </summary>
        private static readonly double[][] mDefaults =
        {
            new double[] { 2, 1, 1, 1 },     // AT1 at 100, 200, 375, 1000 MHz
            new double[] { 0, 1, 1, 1 },     // AT2
            new double[] { 30, 40, 40, 40 }, // AT3
            new double[] { 1, 1, 1, 1 },     // Tops 1
            new double[] { 1, 0, 1, 0 }      // Tops 2
        };

        /// <summary>
        /// Four frequencies and three ref DAC rows; the flattened cal tables hold an entry per
        /// row and frequency: AT3 reads 10 + entry, the packed attenuators 694 (AT1 5, AT2 3,
        /// Tops1 1, Tops2 2), but for entry 7, which is out of range.
        /// </summary>
        private static InMemorySlugAdjustment Instrument(double frequency_MHz, string fwRev = "A.05.00_P0050")
        {
            var dut = new InMemorySlugAdjustment("N9030A", fwRev, frequency_MHz);
            SlugNames names = SlugUtilities.GetNames(dut);
            dut.SetCalArray(names.FrequencyIndexArrayName, new List<double> { 100, 200, 375, 1000 });
            // Each ref DAC row holds one value per frequency column, so the flattened tables run
            // row by row: entry = row * 4 + column, e.g. row 1 at 375 MHz is entry 6 with ref DAC
            // 2002.
            dut.SetTwoDimCalArray(names.RefDacArrayName, new[] { 1000, 2000, 3000 }.Select(row => new List<double> { row, row + 1, row + 2, row + 3 }).ToList());
            List<double> packed = Enumerable.Repeat(694.0, 12).ToList();
            packed[7] = 1024;
            dut.SetCalArray(names.AT12AttenName, packed);
            dut.SetCalArray(names.AT3AttenName, Enumerable.Range(10, 12).Select(value => (double)value).ToList());
            // TC rows start at 10, 20, 30 and 40, so a latch value shows its row in the tens and
            // its column in the units.
            dut.SetTwoDimCalArray(names.TCArrayName, new[] { 10, 20, 30, 40 }.Select(row => new List<double> { row, row + 1, row + 2, row + 3 }).ToList());
            string[] defaultNames = { names.AT1DefaultArrayName, names.AT2DefaultArrayName, names.AT3DefaultArrayName, names.T1DefaultArrayName, names.T2DefaultArrayName };
            for (int stage = 0; stage < 5; stage++)
                dut.SetCalArray(defaultNames[stage], mDefaults[stage].ToList());
            return dut;
        }

        private static string[] AttenLatchNames(ISlugAdjustment dut)
        {
            SlugNames names = SlugUtilities.GetNames(dut);
            return new[] { names.AT1Name, names.AT2Name, names.AT3Name, names.T1Name, names.T2Name };
        }

        private static double[] Latches(ISlugAdjustment dut)
        {
            return AttenLatchNames(dut).Select(dut.ReadLatch).ToArray();
        }

        internal static double[] Settings(AttenState state)
        {
            return new[] { state.settingAT1, state.settingAT2, state.settingAT3, state.settingT1, state.settingT2 };
        }

        private static double IntegratorError_dB(ISlugAdjustment dut)
        {
            // Scales the integrator node reading by 4 so it can be held against the ±0.2 window of
            // the nulling test.
            return dut.ReadAbus(SlugUtilities.GetNames(dut).AbusAlcIntegrator, 1, 0, 0) * 4;
        }

        private static void WriteLatches(ISlugAdjustment dut, params double[] settings)
        {
            string[] latches = AttenLatchNames(dut);
            for (int stage = 0; stage < 5; stage++)
                dut.WriteLatch(latches[stage], settings[stage]);
        }

        [Fact]
        public void ConstructorStartsFromTheAttenuatorLatches()
        {
            var dut = Instrument(1000);
            WriteLatches(dut, 1, 2, 50, 3, 0);
            var alc = new SlugAlcUtilities(dut);
            Assert.Equal(new double[] { 1, 2, 50, 3, 0 }, new[] { alc.AT1.SettingValue, alc.AT2.SettingValue, alc.AT3.SettingValue, alc.T1.SettingValue, alc.T2.SettingValue });
        }

        [Fact]
        public void SetupByFrequencyAndRefDacAppliesTheCalEntryAsInverseSettings()
        {
            var dut = Instrument(1000);
            var alc = new SlugAlcUtilities(dut);
            string refDac = SlugUtilities.GetNames(dut).AlcRefDacName;

            // 150 MHz and 2500 select entry 4 (row 1, 100 MHz column): each stage is written as
            // its maximum less the table value, 7 - 5, 7 - 3, 127 - 14, 3 - 1, 3 - 2. The ref DAC
            // latch takes the requested 2500, not the table's 2000.
            alc.SetupALCAttens(150.0, 2500);
            Assert.Equal(new double[] { 2, 4, 127 - 14, 2, 1 }, Latches(dut));
            Assert.Equal(2500, dut.ReadLatch(refDac));

            // Below the first frequency and first row the lookup falls back to entry 0 (AT3 10);
            // 1000 MHz with 3003 hits entry 11 (AT3 21).
            alc.SetupALCAttens(50.0, 500);
            Assert.Equal(127 - 10, Latches(dut)[2]);
            alc.SetupALCAttens(1000.0, 3003);
            Assert.Equal(127 - 21, Latches(dut)[2]);
            Assert.Equal(3003, dut.ReadLatch(refDac));

            // 1000 MHz with 2500 lands on entry 7, whose packed value is out of range, so the call
            // throws.
            Assert.Throws<Exception>(() => alc.SetupALCAttens(1000.0, 2500));
        }

        [Fact]
        public void SetupByIndexAppliesTheEntryAndTheTableRefDac()
        {
            var dut = Instrument(1000);
            // Frequency index 2 and row 1 give entry 6 (AT3 16), and the ref DAC is taken from the
            // table at that cell, 2002.
            new SlugAlcUtilities(dut).SetupALCAttens(2, 1);
            Assert.Equal(new double[] { 2, 4, 127 - 16, 2, 1 }, Latches(dut));
            Assert.Equal(2002, dut.ReadLatch(SlugUtilities.GetNames(dut).AlcRefDacName));
        }

        [Fact]
        public void SetTCDacPicksTheRowFromTheStep()
        {
            var dut = Instrument(1000);
            var alc = new SlugAlcUtilities(dut);
            string tcLatch = SlugUtilities.GetNames(dut).TCLatchName;
            // The first argument picks the column and the step picks the row: -2 gives row 0 (11),
            // 0 gives row 1 (20), 5 gives row 3 (43).
            alc.SetTCDac(dut, 1, -2);
            Assert.Equal(11, dut.ReadLatch(tcLatch));
            alc.SetTCDac(dut, 0, 0);
            Assert.Equal(20, dut.ReadLatch(tcLatch));
            alc.SetTCDac(dut, 3, 5);
            Assert.Equal(43, dut.ReadLatch(tcLatch));
        }

        [Theory]
        [InlineData(1000, 27.5, 0, 3, true)]  // too much power: the Tops take the coarse step
        [InlineData(1000, 12, 2, 0, false)]   // too little power: the Tops give it back
        [InlineData(200, 25, 0, 0, true)]     // below 375 MHz the Tops stay, AT3 moves
        public void MinimizeIntVNullsTheIntegratorAndRestoresTheLoop(double frequency_MHz, double level_dB, double tops2, double tops2After, bool closedOnEntry)
        {
            var dut = Instrument(frequency_MHz);
            // The start is 2 + 2 + 40*0.25 = 14 dB plus 5 dB per Tops 2 step, so 27.5 dB needs
            // Tops 2 at 3 (29 dB) and 12 dB needs it back at 0 (14 dB) before the finer stages
            // close the gap.
            WriteLatches(dut, 1, 1, 40, 0, tops2);
            dut.LevelAttenuation_dB = level_dB;
            // Each case enters with the loop either open or closed, and the method has to leave it
            // as found.
            SlugUtilities.AlcOpen(!closedOnEntry, dut);
            var alc = new SlugAlcUtilities(dut);

            alc.MinimizeIntV(2000, 0);

            Assert.InRange(IntegratorError_dB(dut), -0.2, 0.2);
            Assert.Equal(tops2After, dut.ReadLatch(SlugUtilities.GetNames(dut).T2Name));
            Assert.Equal(0, dut.ReadLatch(SlugUtilities.GetNames(dut).T1Name));
            Assert.Equal(!closedOnEntry, SlugUtilities.AlcOpen(dut));
            Assert.Equal(2000, dut.ReadLatch(SlugUtilities.GetNames(dut).AlcRefDacName));
        }

        [Fact]
        public void DefaultsFromTheCalArraysKeepTheirTotalOnEachSideOf375MHz()
        {
            var dut = Instrument(1000);
            var alc = new SlugAlcUtilities(dut);

            // Index 2 (375 MHz) reads defaults 1, 1, 40, 1, 1, giving 2 + 2 + 10 + 5 + 5 = 24 dB,
            // and writes them to the latches; index 3 has Tops 2 at 0, giving 19.
            AttenState at375 = alc.DefaultALCAttens(2, false);
            Assert.Equal(24, at375.TotalAttendB());
            Assert.Equal(Settings(at375), Latches(dut));
            Assert.Equal(19, alc.DefaultALCAttens(3, false).TotalAttendB());

            AttenState hetband = alc.DefaultALCAttens(0, false);
            Assert.Equal(new double[] { 2, 0, 30, 1, 1 }, Settings(hetband));

            // With true the 1000 MHz defaults go out with AT3 lowered from 40 to 20, 5 dB less.
            alc.DefaultALCAttens(3, true);
            Assert.Equal(new double[] { 1, 1, 20, 1, 0 }, Latches(dut));
        }

        [Fact]
        public void DefaultsComeFromFilesOnOlderFirmwareAndMustBeReachable()
        {
            // On this firmware revision the defaults come from CSV files at fixed paths, one
            // "frequency,value" line per entry. AT3 is raised by 8 steps, so the 1000 MHz total
            // becomes 19 + 2 = 21 dB. The files are removed in finally even when the assert fails.
            var dut = Instrument(1000, "A.05.00_P0030");
            string[] files = { @"C:\AT1Default.csv", @"C:\AT2Default.csv", @"C:\AT3Default.csv", @"C:\Tops1Default.csv", @"C:\Tops2Default.csv" };
            try
            {
                for (int stage = 0; stage < 5; stage++)
                    File.WriteAllLines(files[stage], mDefaults[stage].Select((value, index) => (100 * index) + "," + (stage == 2 ? value + 8 : value)));
                Assert.Equal(21, new SlugAlcUtilities(dut).DefaultALCAttens(3, false).TotalAttendB());
            }
            finally
            {
                foreach (string file in files)
                    File.Delete(file);
            }

            var unreachable = Instrument(1000);
            // An AT3 default of 400 is beyond the 127 maximum at 1000 MHz, so the call throws with
            // the maxed message.
            unreachable.SetCalArray(SlugUtilities.GetNames(dut).AT3DefaultArrayName, new List<double> { 30, 40, 40, 400 });
            Exception maxed = Assert.Throws<Exception>(() => new SlugAlcUtilities(unreachable).DefaultALCAttens(3, false));
            Assert.Contains("ALC Attens maxed", maxed.Message);
        }

        [Fact]
        public void FindBestStateMatchesTheTotalNearestTheDefaultsOrRails()
        {
            var alc = new SlugAlcUtilities(Instrument(1000));
            bool attensMaxed = false;
            // From the 1000 MHz defaults (19 dB), one more dB is four AT3 steps, so 40 becomes 44.
            AttenState best = alc.FindBestState(20, new AttenState(0, 0, 0, 0, 0), 3, ref attensMaxed);
            Assert.Equal(new double[] { 1, 1, 44, 1, 0 }, Settings(best));
            Assert.False(attensMaxed);

            // A negative target zeros every stage and sets the flag; 95 dB is past the 89.75
            // maximum, so every stage rails. The flag is cleared between calls so that each true
            // comes from its own call.
            Assert.Equal(new double[] { 0, 0, 0, 0, 0 }, Settings(alc.FindBestState(-1, new AttenState(1, 1, 40, 1, 1), 3, ref attensMaxed)));
            Assert.True(attensMaxed);
            attensMaxed = false;
            Assert.Equal(new double[] { 7, 7, 127, 3, 3 }, Settings(alc.FindBestState(95, new AttenState(1, 1, 40, 1, 1), 3, ref attensMaxed)));
            Assert.True(attensMaxed);
        }

        [Fact]
        public void ApplyAndZeroWriteTheAttenuatorLatches()
        {
            var dut = Instrument(1000);
            var alc = new SlugAlcUtilities(dut);
            alc.ApplyAttenState(new AttenState(1, 2, 3, 1, 2));
            Assert.Equal(new double[] { 1, 2, 3, 1, 2 }, Latches(dut));
            alc.zeroAttenState();
            Assert.Equal(new double[] { 0, 0, 0, 0, 0 }, Latches(dut));
        }
    }
}
