/*
 * Builds an in-memory instrument at 1000 MHz and loads it with cal tables for two frequencies and
 * two rows. It then runs three ALC jobs in order: attenuator setup, integrator nulling and a reset
 * to defaults. After each job it prints the settings held by the ALC helper and the integrator
 * voltage read from the instrument.
 */
using System;
using System.Collections.Generic;
using Agilent.Dalvinor.MfgTools.MfgUtils;
using Agilent.Dalvinor.MfgTools.SlugUtils;

namespace Agilent.Dalvinor.MfgTools.SlugUtils.Example
{
    /// <summary>
    /// Sets up, nulls and defaults the level-control attenuators of an instrument (here the
    /// in-memory stand-in) from its cal arrays.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // 1000 MHz is the second entry of the frequency index array below, and 2500 lies
            // between the two reference DAC rows, 1000 and 3000.
            double freq_MHz = 1000;
            double refDac = 2500;
            var dut = new InMemorySlugAdjustment("N9030A", "A.05.00_P0050", freq_MHz);
            // GetNames hands back the same object for later instruments in the process, so these
            // names come from the first instrument it was given.
            SlugNames names = SlugUtilities.GetNames(dut);

            // Two frequencies, two power rows; cal tables are flattened as ampIndex * 2 + freqIndex.
            dut.SetCalArray(names.FrequencyIndexArrayName, new List<double> { 100, 1000 });
            dut.SetTwoDimCalArray(names.RefDacArrayName, new List<List<double>> { new List<double> { 1000, 1000 }, new List<double> { 3000, 3000 } });
            // Packed inverse settings AT1|AT2|Tops1|Tops2: 0b101_110_11_10 = 750 gives AT1 2, AT2 1, Tops1 0, Tops2 1.
            dut.SetCalArray(names.AT12AttenName, new List<double> { 750, 750, 1023, 1023 });
            dut.SetCalArray(names.AT3AttenName, new List<double> { 87, 87, 127, 127 });
            dut.SetCalArray(names.AT1DefaultArrayName, new List<double> { 1, 2 });
            dut.SetCalArray(names.AT2DefaultArrayName, new List<double> { 1, 1 });
            dut.SetCalArray(names.AT3DefaultArrayName, new List<double> { 40, 48 });
            dut.SetCalArray(names.T1DefaultArrayName, new List<double> { 0, 1 });
            dut.SetCalArray(names.T2DefaultArrayName, new List<double> { 0, 0 });

            var alc = new SlugAlcUtilities(dut);
            alc.SetupALCAttens(freq_MHz, refDac);
            Print("SetupALCAttens", alc, dut, names);

            // In the in-memory instrument the integrator reads (attenuator dB - 27.5) / 4 V. With
            // AT1 2, AT2 1, Tops1 0 and Tops2 1 (4 + 2 + 0 + 5 = 11 dB), AT3 would need 66 steps
            // of 0.25 dB to read 0 V.
            dut.LevelAttenuation_dB = 27.5;
            alc.MinimizeIntV(refDac);
            Print("MinimizeIntV", alc, dut, names);

            alc.DefaultALCAttens(1, false);
            Print("DefaultALCAttens", alc, dut, names);
        }

        private static void Print(string job, SlugAlcUtilities alc, InMemorySlugAdjustment dut, SlugNames names)
        {
            Console.WriteLine("{0}: AT1 {1} AT2 {2} AT3 {3} Tops1 {4} Tops2 {5}; integrator {6} V", job,
                alc.AT1.SettingValue, alc.AT2.SettingValue, alc.AT3.SettingValue, alc.T1.SettingValue, alc.T2.SettingValue,
                SlugUtilities.ReadAndAverage(names.AbusAlcIntegrator, dut));
        }
    }
}
