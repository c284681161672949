/*
 * Pins down Spectrometry's evaluation rules with xUnit tests. The tests share the global user
 * Settings, so parallel runs are disabled. Helpers build a session in a given mode and temporarily
 * swap the absorbance flag or the stored ratio, restoring it afterwards. The tests cover the
 * calibration check in all three modes, evaluation with and without absorbance, persisting a ratio
 * in one session and loading it in another, and the JSON spectrum file's content.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Multipixel_PbS_Reader.Properties;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Multipixel_PbS_Reader.Tests
{
    public class SpectrometryTests
    {
        /// <summary>
        /// Judging by the tests, mode 0 uses both calibration arrays, mode 1 only the open port,
        /// and mode 2 the open port with a loaded ratio.
        /// </summary>
        private static Spectrometry Session(int mode, double[] open, double[] reference)
        {
            return new Spectrometry { nonRefMeasurement = mode, OpenPortCalMeasurement = open, RefCalMeasurement = reference };
        }

        /// <summary>
        /// Runs the body with Spectroscopy_absorbance set, and puts the setting back.
        /// </summary>
        private static void WithAbsorbance(bool absorbance, Action body)
        {
            bool before = Settings.Default.Spectroscopy_absorbance;
            // Writes through the indexer because the property has no setter. The finally block
            // restores the value even when an assertion inside body throws.
            Settings.Default["Spectroscopy_absorbance"] = absorbance;
            try { body(); }
            finally { Settings.Default["Spectroscopy_absorbance"] = before; }
        }

        /// <summary>
        /// Loads the given stored ratio into the session, and puts the setting back.
        /// </summary>
        private static void LoadRatio(Spectrometry session, string ratio)
        {
            string stored = Settings.Default.Ratio_RefOp;
            Settings.Default.Ratio_RefOp = ratio;
            session.LoadRatioRefOp();
            // Restored in memory only, without Save. The session keeps the ratio it already
            // loaded, as the later AddMeasurement calls show.
            Settings.Default.Ratio_RefOp = stored;
        }

        [Fact]
        public void ProtocolTicksFollowDefaultSampleFrequency()
        {
            Assert.Equal(100000, ProtocolHelper.protocol_Ticks);
        }

        [Fact]
        public void CheckCalibrationInEachMode()
        {
            // 150/100 meets the default minimum of 1.5 exactly and 149/100 falls short. One
            // failing pixel fails the check even though 1100/100 passes.
            Assert.True(Session(0, new double[] { 100, 100 }, new double[] { 150, 1100 }).CheckCalibration());
            Assert.False(Session(0, new double[] { 100, 100 }, new double[] { 149, 1100 }).CheckCalibration());
            // Mode 1 ignores the empty reference and passes with any nonzero open-port pixel, here
            // 1, but fails on 0.
            Assert.True(Session(1, new double[] { 100, 1 }, new double[] { }).CheckCalibration());
            Assert.False(Session(1, new double[] { 100, 0 }, new double[] { }).CheckCalibration());
            // Mode 2 passes once a ratio is loaded, see AddMeasurementEvaluatesEachMode; an empty stored one is none.
            Spectrometry ratio = Session(2, new double[] { 100, 100 }, new double[] { 300, 300 });
            // Without a loaded ratio, mode 2 fails even though its reference would pass mode 0.
            Assert.False(ratio.CheckCalibration());
            LoadRatio(ratio, "");
            Assert.False(ratio.CheckCalibration());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AddMeasurementEvaluatesEachMode(bool absorbance)
        {
            // Expected values are written as transmittances and become −log10 of them when
            // absorbance is on.
            Func<double, double> result = t => absorbance ? -Math.Log10(t) : t;
            WithAbsorbance(absorbance, () =>
            {
                Spectrometry full = Session(0, new double[] { 100, 100 }, new double[] { 1100, 1100 });
                // Mode 0 gives (600 − 100) / (1100 − 100) = 0.5 and (1100 − 100) / (1100 − 100) =
                // 1.
                full.AddMeasurement(new double[] { 600, 1100 });
                Assert.Equal(new[] { result(0.5), result(1) }, full.MeasurementList.Single());

                Spectrometry open = Session(1, new double[] { 100, 100 }, new double[] { });
                // Mode 1 divides by the open port alone: (150 − 100)/100 = 0.5 and (200 − 100)/100
                // = 1.
                open.AddMeasurement(new double[] { 150, 200 });
                Assert.Equal(new[] { result(0.5), result(1) }, open.MeasurementList.Single());

                Spectrometry ratio = Session(2, new double[] { 100, 100 }, new double[] { });
                LoadRatio(ratio, "3;3");
                // Mode 2 takes the reference as open × ratio = 300, so (300 − 100)/(300 − 100) = 1
                // and (200 − 100)/200 = 0.5.
                ratio.AddMeasurement(new double[] { 300, 200 });
                Assert.Equal(new[] { result(1), result(0.5) }, ratio.MeasurementList.Single());

                // A measurement whose length differs from the calibration, shorter or longer, is
                // dropped without adding a spectrum.
                full.AddMeasurement(new double[] { 600 });
                open.AddMeasurement(new double[] { 150, 150, 150 });
                ratio.AddMeasurement(new double[] { 300 });
                Assert.Single(full.MeasurementList);
                Assert.Single(open.MeasurementList);
                Assert.Single(ratio.MeasurementList);
            });
        }

        [Fact]
        public void StoredRatioIsLoadedByAnotherSession()
        {
            string stored = Settings.Default.Ratio_RefOp;
            try
            {
                // Stores 300/100 = 3 and 1000/200 = 5.
                Session(0, new double[] { 100, 200 }, new double[] { 300, 1000 }).CalcRatioRefOp();
                // An insufficient calibration leaves the stored ratio as it is.
                Session(0, new double[] { 100, 200 }, new double[] { 100, 200 }).CalcRatioRefOp();
                // Reload discards unsaved in-memory values, so the later result shows the ratio
                // was persisted.
                Settings.Default.Reload();

                Spectrometry later = Session(2, new double[] { 100, 100 }, new double[] { });
                later.LoadRatioRefOp();
                WithAbsorbance(false, () => later.AddMeasurement(new double[] { 300, 300 }));
                // Ratio 3 gives (300 − 100)/(100 × 2) = 1 and ratio 5 gives (300 − 100)/(100 × 4)
                // = 0.5.
                Assert.Equal(new[] { 1, 0.5 }, later.MeasurementList.Single());
            }
            finally
            {
                // Saving puts back the persisted ratio that the test overwrote.
                Settings.Default.Ratio_RefOp = stored;
                Settings.Default.Save();
            }
        }

        [Fact]
        public void SpectrumFileHoldsNewestSpectrumAndMeta()
        {
            Spectrometry session = Session(1, new double[] { 100, 100, 100 }, new double[] { 1, 2, 3 });
            session.temperature = 21.5;
            Spectrometry.SpectrumFile file = null;
            WithAbsorbance(false, () =>
            {
                session.AddMeasurement(new double[] { 150, 150, 150 });
                // Only this newest measurement reaches y: (150 − 100)/100, (250 − 100)/100 and
                // (400 − 100)/100 give 0.5, 1.5 and 3.
                session.AddMeasurement(new double[] { 150, 250, 400 });
                file = new Spectrometry.SpectrumFile("Sample", session);
            });

            // The UTC timestamp follows the sample name after an underscore, formatted to the
            // second.
            Assert.Equal("Sample" + file.timestamp.ToString("_yyyy-MM-dd_HH-mm-ss"), file.getFilename());
            Assert.Equal(DateTimeKind.Utc, file.timestamp.Kind);

            JObject json = JObject.Parse(JsonConvert.SerializeObject(file));
            Assert.Equal(new double[] { 1, 2, 3 }, json["x"].ToObject<double[]>());
            Assert.Equal(new double[] { 0.5, 1.5, 3 }, json["y"].ToObject<double[]>());
            // With absorbance off, the y label reads Transmittance.
            Assert.Equal(new[] { "Pixel", "Transmittance", file.filename, "Sample" },
                new[] { "xlabel", "ylabel", "filename", "sample" }.Select(key => (string)json[key]));
            JToken meta = json["meta"];
            // meta keeps both calibration arrays, the raw newest measurement before evaluation,
            // and the temperature.
            Assert.Equal(new double[] { 100, 100, 100 }, meta["openPortCalMeasurement"].ToObject<double[]>());
            Assert.Equal(new double[] { 1, 2, 3 }, meta["refCalMeasurement"].ToObject<double[]>());
            Assert.Equal(new double[] { 150, 250, 400 }, meta["rawMeasurement"].ToObject<double[]>());
            Assert.Equal(21.5, (double)meta["temperature"]);
        }
    }
}
