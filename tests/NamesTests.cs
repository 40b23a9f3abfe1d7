/*
 * Checks how instrument names are chosen. GetNames returns one cached object across instruments of
 * either model. Building SlugNames directly picks latch names, the minimum frequency and ABUS node
 * names by firmware revision at each boundary.
 */
using Agilent.Dalvinor.MfgTools.MfgUtils;
using Agilent.Dalvinor.MfgTools.SlugUtils;
using Xunit;

// GetNames caches the first instrument of the process, and the IQ and ALC tests share
// latches through it, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SlugUtils.Tests
{
    public class NamesTests
    {
        /// <summary>
        /// Every test's instrument: an accepted model on firmware after A.05.00_P0044.
        /// </summary>
        internal static InMemorySlugAdjustment Instrument(double frequency_MHz = 1000)
        {
            return new InMemorySlugAdjustment("N9030A", "A.05.00_P0050", frequency_MHz);
        }

        [Fact]
        public void GetNamesAcceptsEitherModelAndKeepsTheFirstNames()
        {
            SlugNames names = SlugUtilities.GetNames(Instrument());
            // A second instrument of another model gets the very same object, so its own model and
            // firmware play no part.
            Assert.Same(names, SlugUtilities.GetNames(new InMemorySlugAdjustment("E6607C", "A.05.00_P0050", 1000)));
            Assert.Equal("CRFS POST_MOD_ATTEN1_0", names.AT1Name);
        }

        /// <summary>
        /// Traced by revision: P0030 keeps the _0032 latch suffix and a 1 MHz minimum. P0031 moves
        /// to _0 and 10 MHz. P0039 swaps the +5VA and +11CHK nodes and moves +3.3VA to VCO_TUNE.
        /// P0045 renames the VCO tune node to VTUNE.
        /// </summary>
        [Theory]
        [InlineData("A.05.00_P0030", "CRFS POST_MOD_ATTEN1_0032", 1, "ABUS_+11CHK", "+5VA", "+3.3VA", "ABUS_VCO_TUNE")]
        [InlineData("A.05.00_P0031", "CRFS POST_MOD_ATTEN1_0", 10, "ABUS_+11CHK", "+5VA", "+3.3VA", "ABUS_VCO_TUNE")]
        [InlineData("A.05.00_P0039", "CRFS POST_MOD_ATTEN1_0", 10, "+5VA", "ABUS_+11CHK", "ABUS_VCO_TUNE", "ABUS_VCO_TUNE")]
        [InlineData("A.05.00_P0045", "CRFS POST_MOD_ATTEN1_0", 10, "+5VA", "ABUS_+11CHK", "ABUS_VCO_TUNE", "ABUS_VCO_VTUNE")]
        public void NamesFollowTheFirmwareBoundaries(string fwRev, string at1Name, double minFreq, string p12V, string p5VA, string p3_3VA, string vcoTune)
        {
            // Building SlugNames directly skips the GetNames cache, so each revision gets its own
            // names.
            var names = new SlugNames(new InMemorySlugAdjustment("N9030A", fwRev, 1000));
            Assert.Equal(at1Name, names.AT1Name);
            Assert.Equal(minFreq, names.MinFreqMhz);
            Assert.Equal(p12V, names.AbusP12V);
            Assert.Equal(p5VA, names.AbusP5VA);
            Assert.Equal(p3_3VA, names.AbusP3_3VA);
            Assert.Equal(vcoTune, names.AbusVCOTune);
            Assert.Equal("SRCC IQ_DAC_DIGITAL_MUX_0030", names.IQDacDigitalMux);
        }
    }
}
