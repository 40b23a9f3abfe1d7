/*
 * Supplies the text names that the tools use to look up arrays, DAC and latch controls, and analog
 * bus points on a unit under adjustment, given as an ISlugAdjustment. Most names are fixed
 * strings. Most CRFS names get a suffix chosen once in the constructor from the unit's firmware
 * revision, and one SRCC name gets a fixed carrier suffix. A few properties compare the firmware
 * revision on every read and return one of two values. The delegate that SlugIQDeltaMeas calls to
 * make a delta measurement is declared here too.
 */
using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Dalvinor.MfgTools.MfgUtils;

namespace Agilent.Dalvinor.MfgTools.SlugUtils
{
    /// <summary>
    /// SlugIQDeltaMeas.MakeMeas calls this with its stored instrument, measurement object, lower
    /// and upper limits and scale factor. The returned double becomes that measurement's MeasValue.
    /// </summary>
    public delegate double DeltaMeasDelegate(ISlugAdjustment Instrument, Meas measObj, double measMinLimit, double measMaxLimit, double scaleFactor);
    public class SlugNames
    {
        /// <summary>
        /// Read by the constructor and again on every get of the firmware-dependent properties, so
        /// those properties follow the unit's current FWRev. A null unit makes the constructor
        /// throw NullReferenceException.
        /// </summary>
        private ISlugAdjustment mDut;
        /// <summary>
        /// Appended to most CRFS names. It is set once in the constructor from the firmware
        /// revision, so it does not follow later changes to FWRev.
        /// </summary>
        private string mSlugSuffix = "";
        /// <summary>
        /// Set to the same value in the constructor for every unit and used only by
        /// IQDacDigitalMux.
        /// </summary>
        private string mCarrierSuffix = "";
        /// <summary>
        /// The array names below are fixed strings that depend neither on the unit nor on its
        /// firmware.
        /// </summary>
        public string FrequencyIndexArrayName { get { return "SRC_FREQUENCY_INDEX"; } }
        public string IQFrequencyIndexArrayName { get { return "SRC_IQ_FREQUENCY_INDEX"; } }
        public string NomVernierPowerArrayName { get { return "SRC_NOM_VERNIER_POWER"; } }
        public string RefDacAtNomVernArrayName { get { return "SRC_REF_DAC_NOM_VERNIER"; } }
        public string AttenFlatnessArrayName { get { return "SRC_ATTEN_FLATNESS"; } }
        public string AttenSelectionArrayName { get { return "SRC_ATTEN_LATCH"; } }
        public string AttenBaseArrayName { get { return "SRC_ATTEN_BASE"; } }
        public string IGainDacCorrArrayName { get { return "SRC_IQ_I_GAIN_DAC_CORRECTION"; } }
        public string QGainDacCorrArrayName { get { return "SRC_IQ_Q_GAIN_DAC_CORRECTION"; } }
        public string IQQuadratureArrayName { get { return "SRC_IQ_QUAD"; } }
        public string IQGainImbalanceArrayName { get { return "SRC_IQ_GAIN_IMB"; } }
        public string IOffsetArrayName { get { return "SRC_IQ_I_OFFSET"; } }
        public string QOffsetArrayName { get { return "SRC_IQ_Q_OFFSET"; } }
        public string IQPrelevelRefArrayName { get { return "SRC_IQ_PRELEVEL_REF"; } }
        public string IQRFRmsTargetArrayName { get { return "SRC_IQ_RF_RMS_TARGET"; } }
        public string AT3AttenName { get { return "SRC_AT3_ATTEN"; } }
        public string AT3AttenOpenLoopName { get { return "SRC_AT3_ATTEN_OPEN_LOOP"; } }
        public string AT12AttenName { get { return "SRC_AT12_TOPS_ATTEN"; } }
        public string AT12AttenOpenLoopName { get { return "SRC_AT12_TOPS_ATTEN_OPEN_LOOP"; } }
        public string TCArrayName { get { return "SRC_TEMP_COMP_DAC"; } }
        public string RefDacArrayName { get { return "SRC_REF_DAC"; } }
        public string RefDacBaseArrayName { get { return "SRC_REF_DAC_BASE"; } }
        public string DetectorArrayName { get { return "SRC_DETECTOR_POWER"; } }
        public string LowNoiseDeltaArrayName { get { return "SRC_LOW_NOISE_DELTA"; } }
        public string AbusCorrArrayName { get { return "SRC_ABUS_CORRECTION"; } }
        public string LogOffsetDacArrayName { get { return "SRC_LOG_OFFSET_DAC"; } }
        public string ModBiasDacArrayName { get { return "SRC_MOD_BIAS_DAC"; } }
        public string ModOffsetNomArrayName { get { return "SRC_MOD_OFFSET_NOMINAL"; } }
        public string ModBiasDacArrayOpenLoopName { get { return "SRC_MOD_BIAS_DAC_OPEN_LOOP"; } }
        public string ModOffsetNomArrayOpenLoopName { get { return "SRC_MOD_OFFSET_NOMINAL_OPEN_LOOP"; } }
        public string BulkRDacArrayName { get { return "SRC_BULKR_DAC"; } }
        public string DetectorOffsetDacArrayName { get { return "SRC_DETECTOR_OFFSET_DAC"; } }
        public string IQPrelevelArrayName { get { return "SRC_IQ_PRELEVEL_REF"; } }
        public string AlcBoostArrayName { get { return "SRC_IQ_BOOST"; } }
        public string AT1DefaultArrayName { get { return "SRC_AT1_DEFAULT"; } }
        public string AT2DefaultArrayName { get { return "SRC_AT2_DEFAULT"; } }
        public string AT3DefaultArrayName { get { return "SRC_AT3_DEFAULT"; } }
        public string T1DefaultArrayName { get { return "SRC_TOPS1_DEFAULT"; } }
        public string T2DefaultArrayName { get { return "SRC_TOPS2_DEFAULT"; } }
        public string AT12TopsDefaultArrayName { get { return "SRC_AT12_TOPS_DEFAULT"; } }
        public string VCOIndexArrayName { get { return "SRC_VCO_INDEX"; } }
        public string KVArrayName { get { return "SRC_SYNTH_KV"; } }
        public string ALCDB_VArrayName { get { return "SRC_ALC_DBPERV"; } }
        public string RFO6DBSystemFlatnessArrayName { get { return "SRCINSTR_SYSTEM_FLATNESS_RFO"; } }
        public string RF16DBSystemFlatnessArrayName { get { return "SRCINSTR_SYSTEM_FLATNESS_RFIO1"; } }
        public string RF26DBSystemFlatnessArrayName { get { return "SRCINSTR_SYSTEM_FLATNESS_RFIO2"; } }
        public string RFOAttenSystemFlatnessArrayName { get { return "SRCINSTR_MATCH_ADJUST_RFO"; } }
        public string RF1AttenSystemFlatnessArrayName { get { return "SRCINSTR_MATCH_ADJUST_RFIO1"; } }
        public string RF2AttenSystemFlatnessArrayName { get { return "SRCINSTR_MATCH_ADJUST_RFIO2"; } }
        /// <summary>
        /// SRCC names are fixed, except IQDacDigitalMux, which takes the carrier suffix.
        /// </summary>
        public string ArbIDataDacName { get { return "SRCC ARB_I_DATA"; } }
        public string ArbQDataDacName { get { return "SRCC ARB_Q_DATA"; } }
        /// <summary>
        /// For every unit this returns "SRCC IQ_DAC_DIGITAL_MUX_0030".
        /// </summary>
        public string IQDacDigitalMux { get { return "SRCC IQ_DAC_DIGITAL_MUX" + mCarrierSuffix; } }
        public string IQFeldsparGainRatio { get { return "SRCC FELDSPAR_GAIN_RATIO"; } }
        public string IFeldsparGain { get { return "SRCC FELDSPAR_I_GAIN"; } }
        public string QFeldsparGain { get { return "SRCC FELDSPAR_Q_GAIN"; } }
        public string IQVirtualGain { get { return "SRCC VIRTUAL_GAIN"; } }
        /// <summary>
        /// From here to T2Name, each CRFS name takes the slug suffix. For a unit at or below the
        /// constructor's cutoff revision, this returns "CRFS PRESTO_QUAD_DAC_0032"; above the
        /// cutoff it returns "CRFS PRESTO_QUAD_DAC_0".
        /// </summary>
        public string IQQuadDacName { get { return "CRFS PRESTO_QUAD_DAC" + mSlugSuffix; } }
        public string IQVBLODacName { get { return "CRFS PRESTO_VBLO_DAC" + mSlugSuffix; } }
        public string IGainDacName { get { return "SRCC IQ_I_GAIN_DAC"; } }
        public string QGainDacName { get { return "SRCC IQ_Q_GAIN_DAC"; } }
        public string IOffsetDacName { get { return "SRCC OFFSET_DAC_I"; } }
        public string QOffsetDacName { get { return "SRCC OFFSET_DAC_Q"; } }
        public string FilterSelect { get { return ""; } }
        public string SW3Latch { get { return "CRFS SW3_CTL" + mSlugSuffix; } }
        public string SW15Latch { get { return "CRFS SW15_CTL" + mSlugSuffix; } }
        public string PrelevelDacName { get { return "CRFS PRESTO_LO_LEVEL_DAC" + mSlugSuffix; } }
        public string AlcRefDacName { get { return "CRFS PRESTO_ALC_REF_DAC" + mSlugSuffix; } }
        public string BulkRDacNAme { get { return "CRFS PRESTO_ALC_BULK_R_DAC" + mSlugSuffix; } }
        public string DetOffDacName { get { return "CRFS PRESTO_ALC_DET_OFS_DAC" + mSlugSuffix; } }
        public string LogOffDacName { get { return "CRFS PRESTO_ALC_LOG_OFFSET_DAC" + mSlugSuffix; } }
        public string AttenLatchName { get { return "CRFS OUTPUT_ATTEN" + mSlugSuffix; } }
        public string AlcOpenLoopLatchHi { get { return "CRFS ALC_OPEN_LOOP" + mSlugSuffix; } }
        public string AlcRFBlankLatchLo { get { return "CRFS ALC_BLANK" + mSlugSuffix; } }
        public string AlcModOffsetDacName { get { return "CRFS PRESTO_ALC_MOD_OFFSET_DAC" + mSlugSuffix; } }
        public string AlcModBiasDacName { get { return "CRFS PRESTO_ALC_MOD_BIAS_DAC" + mSlugSuffix; } }
        public string AlcIntHoldLatchName { get { return "CRFS ALC_INT_GATE_HOLD" + mSlugSuffix; } }
        public string AlcSpeedupLatchName { get { return "CRFS ALC_SPEED_CONTROL" + mSlugSuffix; } }
        public string TCLatchName { get { return "CRFS PRESTO_ALC_TC_ADJUST_DAC" + mSlugSuffix; } }
        public string AttenRouting { get { return "CRFS OUTPUT_ATTEN_ROUTING" + mSlugSuffix; } }
        public string IPOffsetDacName { get { return "CRFS PRESTO_I_P_OFFSET_DAC" + mSlugSuffix; } }
        public string INOffsetDacName { get { return "CRFS PRESTO_I_N_OFFSET_DAC" + mSlugSuffix; } }
        public string QPOffsetDacName { get { return "CRFS PRESTO_Q_P_OFFSET_DAC" + mSlugSuffix; } }
        public string QNOffsetDacName { get { return "CRFS PRESTO_Q_N_OFFSET_DAC" + mSlugSuffix; } }
        public string HWControlReg1 { get { return "CRFS HW_CONTROL_REG1" + mSlugSuffix; } }
        public string HWControlReg2 { get { return "CRFS HW_CONTROL_REG2" + mSlugSuffix; } }
        public string HWControlReg3 { get { return "CRFS HW_CONTROL_REG3" + mSlugSuffix; } }
        public string HWControlReg4 { get { return "CRFS HW_CONTROL_REG4" + mSlugSuffix; } }
        public string HWControlReg5 { get { return "CRFS HW_CONTROL_REG5" + mSlugSuffix; } }
        public string LDFreq { get { return "CRFS PRESTO_LDFREQ" + mSlugSuffix; } }
        public string StartFreq { get { return "CRFS PRESTO_START_FREQ" + mSlugSuffix; } }
        public string AT1Name { get { return "CRFS POST_MOD_ATTEN1" + mSlugSuffix; } }
        public string AT2Name { get { return "CRFS POST_MOD_ATTEN2" + mSlugSuffix; } }
        public string AT3Name { get { return "CRFS POST_MOD_ATTEN3" + mSlugSuffix; } }
        public string T1Name { get { return "CRFS TOPS_ATTEN1" + mSlugSuffix; } }
        public string T2Name { get { return "CRFS TOPS_ATTEN2" + mSlugSuffix; } }
        /// <summary>
        /// The loop gain latch names are CRFS names that take no suffix, so they are the same for
        /// every firmware revision.
        /// </summary>
        public string LoopGain1Latch { get { return "CRFS LOOP_G1_L"; } }
        public string LoopGain2Latch { get { return "CRFS LOOP_G2_H"; } }
        public string LoopGain3Latch { get { return "CRFS LOOP_G3_L"; } }
        public string LoopGain4Latch { get { return "CRFS LOOP_G4_H"; } }
        /// <summary>
        /// Analog bus point names are fixed, except the few below that check the firmware revision
        /// on each read.
        /// </summary>
        public string AbusI { get { return "ABUS_I_P"; } }
        public string AbusIBar { get { return "ABUS_I_N"; } }
        public string AbusQ { get { return "ABUS_Q_P"; } }
        public string AbusQBar { get { return "ABUS_Q_N"; } }
        public string AbusAlcIntegrator { get { return "ABUS_ALC_LOOP_INT"; } }
        public string AbusALCDet { get { return "ABUS_ALC_DETECTOR"; } }
        public string AbusALCLogger { get { return "ABUS_ALC_LOG_DET"; } }
        public string AbusGround { get { return "ACOM"; } }
        public string Abus2_5VRef_Pos { get { return "ABUS_+2.5V_REF"; } }
        public string Abus2_5VRef_Neg { get { return "ABUS_-2.5V_REF"; } }
        public string AbusModulator { get { return "ABUS_PRE_LEVEL_DET"; } }
        public string AbusDetector { get { return "ABUS_DET_LO"; } }
        public string AbusSynthDetector { get { return "ABUS_DET_SYNTH"; } }
        public string AbusVTune { get { return "ABUS_VCO_VTUNE"; } }
        public string AbusModDetector { get { return "ABUS_DET_MOD"; } }
        public string AbusAT3Detector { get { return "ABUS_DET_MOD_FLT"; } }
        public string AbusP32V { get { return "ABUS_+32CHK"; } }
        /// <summary>
        /// String.Compare returns a value below 1 when FWRev sorts at or before the given revision,
        /// or when FWRev is null, since null sorts before any string. The comparison is
        /// culture-sensitive text ordering, not numeric: "A.05.00_P0100" sorts after
        /// "A.05.00_P0038" because '1' follows '0' at the first differing place.
        /// </summary>
        public string AbusP12V { get { if (String.Compare(mDut.FWRev, "A.05.00_P0038") < 1)
                                        { return "ABUS_+11CHK"; }
                                      else
                                       { return "+5VA"; }
                               } }

        public string AbusP10VA { get { return "+10VA"; } }
        /// <summary>
        /// Same cutoff as AbusP12V. On each side of it, this returns the name that AbusP12V returns
        /// on the other side.
        /// </summary>
        public string AbusP5VA { get {  if (String.Compare(mDut.FWRev, "A.05.00_P0038") < 1)
                                        { return "+5VA"; }
                                       else
                                        { return "ABUS_+11CHK"; }
                                } }

        /// <summary>
        /// Same cutoff again. Above it, this returns "ABUS_VCO_TUNE", the name AbusVCOTune returns
        /// at or below its own cutoff.
        /// </summary>
        public string AbusP3_3VA { get {  if (String.Compare(mDut.FWRev, "A.05.00_P0038") < 1)
                                        { return "+3.3VA"; }
                                       else
                                        { return "ABUS_VCO_TUNE"; }
                                   } }
        public string ACOM { get { return "ACOM"; } }
        public string AbusN3_3VA { get { return "-3.3VA"; } }
        public string AbusN5VA { get { return "-5VA"; } }
        public string AbusN6_1VA { get { return "-6.1VA"; } }
        public string AbusN10VA { get { return "-10VA"; } }
        public string AbusN10VPALC { get { return "ABUS_-10VPALC"; } }
        /// <summary>
        /// This cutoff sorts after the one above. A revision can therefore fall above the AbusP12V
        /// cutoff and still at or below this one, getting "ABUS_VCO_TUNE" both here and from
        /// AbusP3_3VA.
        /// </summary>
        public string AbusVCOTune { get { if (String.Compare(mDut.FWRev, "A.05.00_P0044") < 1)
                                      { return "ABUS_VCO_TUNE"; }
                                     else
                                      { return "ABUS_VCO_VTUNE"; }
                              } }
        /// <summary>
        /// Lowest frequency in MHz: 1 for revisions at or below the cutoff and 10 above it. The
        /// cutoff is the same one the constructor uses for the slug suffix.
        /// </summary>
        public double MinFreqMhz { get { if (String.Compare(mDut.FWRev, "A.05.00_P0030") < 1)
                                         return 1;
                                        else
                                         return 10;
                                } }


        /// <summary>
        /// The suffixes are chosen here once. If FWRev changes after construction, the CRFS names
        /// keep the old suffix while the firmware-dependent properties switch.
        /// </summary>
        public SlugNames(ISlugAdjustment dut)
        {
            mDut = dut;
            // A null FWRev compares below every string, so it also gets the "_0032" suffix.
            if (String.Compare(mDut.FWRev, "A.05.00_P0030") < 1)
                mSlugSuffix = "_0032";
            else
                mSlugSuffix = "_0";
            // Fixed for every unit, unlike the slug suffix chosen just above.
            mCarrierSuffix = "_0030";
        }
    }
}
