/*
 * Checks AttenState, the five-stage attenuator model (AT1, AT2, AT3 and the two Tops), against
 * hand-worked numbers. The totals imply weights of 2 dB per step for AT1 and AT2, 0.25 dB for AT3
 * and 5 dB for each Tops stage, with hard maxima of 7, 7, 127, 3 and 3. The tests cover totals and
 * minimum and maximum attenuation, the bulk moves with their recommended-limit Soft forms,
 * clamping in Update, copying and cloning, and where each constructor gets its limits.
 */
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Dalvinor.MfgTools.SlugUtils;
using Xunit;

namespace SlugUtils.Tests
{
    public class AttenStateTests
    {
        /// <summary>
        /// Settings are compared in the fixed order AT1, AT2, AT3, Tops 1, Tops 2.
        /// </summary>
        private static void AssertSettings(AttenState state, double at1, double at2, double at3, double t1, double t2)
        {
            Assert.Equal(new[] { at1, at2, at3, t1, t2 }, SlugAlcUtilitiesTests.Settings(state));
        }

        [Fact]
        public void TotalsWeighEachStage()
        {
            // 3*2 + 1*2 + 10*0.25 + 1*5 + 0*5 = 15.5 dB, of which the first three stages give
            // 10.5; the maximum 14 + 14 + 31.75 + 15 + 15 = 89.75 loses the 30 dB of the Tops in
            // the het band.
            var state = new AttenState(3, 1, 10, 1, 0);
            Assert.Equal(15.5, state.TotalAttendB());
            Assert.Equal(10.5, state.first3AttensdB());
            Assert.Equal(0, state.MinAtten);
            Assert.Equal(89.75, state.MaxAtten);
            Assert.Equal(59.75, state.MaxAttenHetBand);
            // The minimum follows the recommended floor, not the hard one: 24 AT3 steps at 0.25 dB
            // is 6 dB.
            state.AT3.minRecomendedSetting = 24;
            Assert.Equal(6, state.MinAtten);
            Assert.Equal(6, state.MinAttenHetBand);
        }

        [Fact]
        public void ZeroAndRailMoveTheTopsOnlyOutsideTheHetBand()
        {
            var state = new AttenState(3, 3, 50, 1, 2);
            state.AT3.minRecomendedSetting = 24;
            state.AT3.maxRecomendedSetting = 100;
            state.T1.maxRecomendedSetting = 2;

            // With true the Tops keep 1 and 2; the Soft forms stop at the recommended limits, 24
            // and 100 on AT3.
            state.Zero(true);
            AssertSettings(state, 0, 0, 0, 1, 2);
            state.Rail(true);
            AssertSettings(state, 7, 7, 127, 1, 2);
            state.SoftZero(true);
            AssertSettings(state, 0, 0, 24, 1, 2);
            state.SoftRail(true);
            AssertSettings(state, 7, 7, 100, 1, 2);

            state.Zero(false);
            AssertSettings(state, 0, 0, 0, 0, 0);
            state.Rail(false);
            AssertSettings(state, 7, 7, 127, 3, 3);
            state.SoftZero(false);
            AssertSettings(state, 0, 0, 24, 0, 0);
            // Tops 1 stops at its recommended 2 while Tops 2 reaches 3.
            state.SoftRail(false);
            AssertSettings(state, 7, 7, 100, 2, 3);
        }

        [Fact]
        public void UpdateClampsToTheHardLimits()
        {
            var state = new AttenState(0, 0, 0, 0, 0);
            // Out-of-range values are clamped: 9 to 7, -1 to 0, 200 to 127.
            state.Update(9, -1, 200, 1, 2);
            AssertSettings(state, 7, 0, 127, 1, 2);

            var dut = NamesTests.Instrument();
            // The DAC limits given here are wider, yet 8, 4 and -2 still land on the state's own
            // 7, 3 and 0.
            state.Update(new DacSetting(dut, "A", 8, 0, 9, 1), new DacSetting(dut, "B", 2, 0, 9, 1),
                new DacSetting(dut, "C", 30, 0, 200, 1), new DacSetting(dut, "D", 4, 0, 9, 1), new DacSetting(dut, "E", -2, -5, 9, 1));
            AssertSettings(state, 7, 2, 30, 3, 0);
        }

        [Fact]
        public void CopySettingsAndCloneKeepTheirOwnLimitsAndWeights()
        {
            var source = new AttenState(7, 7, 127, 3, 3);
            source.AT3.minRecomendedSetting = 24;
            // narrow shares AT2 to Tops 2 with source and gets its own AT1 with a top of 3 and no
            // weight.
            var narrow = new AttenState(new AttenState.AttenStateAtten(0, 0, 3), source.AT2, source.AT3, source.T1, source.T2);

            // Only settings cross over: AT1 is clamped from 7 to 3, and narrow keeps its limits
            // and weights.
            narrow.CopySettings(source);
            AssertSettings(narrow, 3, 7, 127, 3, 3);
            Assert.Equal(3, narrow.AT1.maxSetting);
            Assert.Equal(0, narrow.AT1.dBperBit);
            Assert.Equal(24, narrow.AT3.minRecomendedSetting);
            Assert.Equal(0.25, narrow.AT3.dBperBit);

            // The clone's stages are separate objects, so writing its AT3 leaves the source at
            // 127.
            var clone = (AttenState)source.Clone();
            clone.AT3.setting = 40;
            Assert.Equal(127, source.settingAT3);
            Assert.Equal(24, clone.AT3.minRecomendedSetting);
            Assert.Equal(source.TotalAttendB(), ((AttenState)source.Clone()).TotalAttendB());
        }

        [Fact]
        public void ConstructorsTakeTheirLimits()
        {
            var dut = NamesTests.Instrument();
            // A DacSetting gives its value and limits as they are: AT1 keeps 9 although its
            // maximum is 8, and the maximum total is 16 + 10 + 15 + 5 + 10 = 56 dB.
            var fromDacs = new AttenState(new DacSetting(dut, "A", 9, 1, 8, 1), new DacSetting(dut, "B", 2, 0, 5, 1),
                new DacSetting(dut, "C", 3, 2, 60, 1), new DacSetting(dut, "D", 1, 0, 1, 1), new DacSetting(dut, "E", 0, 0, 2, 1));
            AssertSettings(fromDacs, 9, 2, 3, 1, 0);
            Assert.Equal(new double[] { 1, 8, 1, 8 }, new[] { fromDacs.AT1.minSetting, fromDacs.AT1.maxSetting, fromDacs.AT1.minRecomendedSetting, fromDacs.AT1.maxRecomendedSetting });
            Assert.Equal(8 * 2 + 5 * 2 + 60 * 0.25 + 5 + 10, fromDacs.MaxAtten);

            // Plain numbers are stored unclamped, while the limits fall back to the fixed hard
            // maxima.
            var fixedLimits = new AttenState(9, -1, 130, 4, 4);
            AssertSettings(fixedLimits, 9, -1, 130, 4, 4);
            Assert.Equal(new double[] { 7, 7, 127, 3, 3 }, new[] { fixedLimits.AT1.maxSetting, fixedLimits.AT2.maxSetting, fixedLimits.AT3.maxSetting, fixedLimits.T1.maxSetting, fixedLimits.T2.maxSetting });

            // The replacement Tops 2 stage adds nothing, so the total is 18 - 2 + 32.5 + 20 = 68.5
            // dB.
            var fromStages = new AttenState(fixedLimits.AT1, fixedLimits.AT2, fixedLimits.AT3, fixedLimits.T1, new AttenState.AttenStateAtten(1, 0, 3));
            Assert.Equal(9 * 2 - 2 + 130 * 0.25 + 20, fromStages.TotalAttendB());
        }
    }
}
