using System;
using System.Collections.Generic;
using System.Linq;


namespace Multipixel_PbS_Reader
{
    public static class ProtocolHelper
    {
        //upon receiving a complete msg without error it is sent to probe
        //then, it will be decoded accordingly and the results will be plotted
        public static readonly byte[] protocol_header = { 0x01, 0x02, 0x65, 0x76 };//Do not change
        public static readonly byte[] protocol_footer = { 0x61, 0x6C, 0x04, 0x0A };//Do not change
        public const int protocol_messageLength = 971;
        public const int protocol_channelCount = 16;
        public const int protocol_sampleCount = 30;

        //DEV SET paramter in byte array info for decoding
        public static readonly int protocol_SampleFrequency = Properties.Settings.Default.FW_SampleFrequency; //in Hz, used in Firmware
        /// <summary>
        /// TimeSpan ticks are 100 ns, so 10,000,000 ticks make one second. At 100 Hz this gives
        /// 100,000 ticks (10 ms) between records. The integer division truncates, and a setting of
        /// 0 makes the type initializer throw.
        /// </summary>
        public static readonly long protocol_Ticks = TimeSpan.TicksPerSecond / protocol_SampleFrequency; // number of ticks between two records to compute timestamps, see .NET doc

        /// <summary>
        /// This is the first byte after the 4-byte header.
        /// </summary>
        public const int protocol_pckNoPos = 4;

        public const int protocol_TempPos = 965;
    }

    class Spectrometry
    {
        public double[] OpenPortCalMeasurement = { }, RefCalMeasurement = { };
        /// <summary>
        /// The Add methods only append here; SpectrumFile reads just the last entry.
        /// </summary>
        public List<double[]> MeasurementList = new List<double[]> { };
        private double[] rawMeasurement = { };
        private double[] ratioRefOp = { };
        public double temperature;
        public int nonRefMeasurement;

        /// <summary>
        /// Pick the correct evaluation method an execute check
        /// </summary>
        /// <returns>True if calibration is sufficient</returns>
        public bool CheckCalibration()
        {
            // 1 selects open-port-only evaluation and 2 selects the stored Ref/Open ratio. Any
            // other value, 0 included, uses the full open-port plus reference calibration.
            if (nonRefMeasurement == 1)
                return ChecknonRefCalibMeasurements();
            else if (nonRefMeasurement == 2)
                return CheckRefOpRatioCalibMeasurements();
            else
                return CheckCalibrationMeasurements();
        }

        /// <summary>
        /// Pick the correct evaluation method an execute it
        /// </summary>
        /// <param name="currentAmplitudes">Array of amplitudes from spectrometer measurement</param>
        public void AddMeasurement(double[] currentAmplitudes)
        {
            if (nonRefMeasurement == 2) //RefOpRatio
                AddRefOpRatioMeasurement(currentAmplitudes);
            else if (nonRefMeasurement == 1) //nonRef
                AddNonRefMeasurement(currentAmplitudes);
            else //Ref
                AddSpectraMeasurement(currentAmplitudes);
        }

        /// <summary>
        /// Usual evaluation method: Compute transmittance with (Sample_i - open_i)/(ref_i - open_i)
        /// </summary>
        /// <returns>True if calibration is sufficient</returns>
        private bool CheckCalibrationMeasurements()
        {
            float minRef2DarkRatio = Properties.Settings.Default.Ref_to_Dark_minRatio;

            if (OpenPortCalMeasurement != null && RefCalMeasurement != null && OpenPortCalMeasurement.Length != 0 &&
                OpenPortCalMeasurement.Length == RefCalMeasurement.Length)
            {
                try
                {
                    for (int i = 0; i < OpenPortCalMeasurement.Length; i++)
                    {
                        // A single channel below the minimum ratio fails the whole calibration.
                        if (RefCalMeasurement[i] / OpenPortCalMeasurement[i] < minRef2DarkRatio)
                            return false;
                    }
                    return true;
                }
                catch
                { }
            }

            // Null, empty or differently sized calibration arrays all count as insufficient.
            return false;
        }

        /// <summary>
        /// Usual evaluation method: Compute transmittance with (Sample_i - open_i)/(ref_i - open_i)
        /// </summary>
        /// <param name="currentAmplitudes">Array of amplitudes from spectrometer measurement</param>
        private void AddSpectraMeasurement(double[] currentAmplitudes)
        {
            // The raw reading is kept even when no spectrum is added below, so Meta.rawMeasurement
            // always shows the last input.
            rawMeasurement = currentAmplitudes;

            try
            {
                // If the calibration check fails or the lengths differ, nothing is appended.
                // Exceptions are swallowed too, so the caller gets no signal either way.
                if (CheckCalibrationMeasurements() && OpenPortCalMeasurement.Length == currentAmplitudes.Length &&
                    RefCalMeasurement.Length == currentAmplitudes.Length)
                {
                    double[] counts = new double[currentAmplitudes.Length];

                    for (int i = 0; i < currentAmplitudes.Length; i++)
                    {
                        // Example: sample 600, open 100, ref 1100 gives 500 / 1000 = 0.5
                        // transmittance.
                        counts[i] = (currentAmplitudes[i] - OpenPortCalMeasurement[i]) / (RefCalMeasurement[i] - OpenPortCalMeasurement[i]);
                    }

                    if (Properties.Settings.Default.Spectroscopy_absorbance)
                        MeasurementList.Add(CalcAbsorbance(counts));
                    else
                        MeasurementList.Add(counts);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Evaluation method for measurements without reference-port: Compute absorption with (Sample_i - open_i)/(open_i)
        /// </summary>
        /// <returns>True if calibration is sufficient</returns>
        private bool ChecknonRefCalibMeasurements()
        {
            // Requiring every open-port value above 0 keeps the per-channel division below from
            // hitting zero.
            if (OpenPortCalMeasurement != null && OpenPortCalMeasurement.Length != 0 && OpenPortCalMeasurement.Min() > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Evaluation method for measurements without reference-port: Compute absorption with (Sample_i - open_i)/(open_i)
        /// </summary>
        /// <param name="currentAmplitudes">Array of amplitudes from spectrometer measurement</param>
        private void AddNonRefMeasurement(double[] currentAmplitudes)
        {
            rawMeasurement = currentAmplitudes;

            try
            {
                if (ChecknonRefCalibMeasurements() && OpenPortCalMeasurement.Length == currentAmplitudes.Length)
                {
                    double[] absorbance = new double[currentAmplitudes.Length];

                    for (int i = 0; i < currentAmplitudes.Length; i++)
                    {
                        // Example: sample 150, open 100 gives 50 / 100 = 0.5.
                        absorbance[i] = (currentAmplitudes[i] - OpenPortCalMeasurement[i]) / (OpenPortCalMeasurement[i]);
                    }

                    if (Properties.Settings.Default.Spectroscopy_absorbance)
                        MeasurementList.Add(CalcAbsorbance(absorbance));
                    else
                        MeasurementList.Add(absorbance);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Evaluation method for measurements with preset Ref/Open ratio (replaces measurement over reference-port): Compute absorption with (Sample_i - open_i)/(open_i * ratioRefOp_i - open_i)
        /// </summary>
        /// <returns>True if calibration is sufficient</returns>
        private bool CheckRefOpRatioCalibMeasurements()
        {
            // ratioRefOp is filled only by CalcRatioRefOp or LoadRatioRefOp, so one of them must
            // run before this mode can succeed.
            if (OpenPortCalMeasurement != null && OpenPortCalMeasurement.Length != 0 && OpenPortCalMeasurement.Min() > 0 && ratioRefOp.Length != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Evaluation method for measurements without reference-port: Compute absorption with (Sample_i - open_i)/(open_i * ratioRefOp_i - open_i)
        /// </summary>
        /// <param name="currentAmplitudes">Array of amplitudes from spectrometer measurement</param>
        private void AddRefOpRatioMeasurement(double[] currentAmplitudes)
        {
            rawMeasurement = currentAmplitudes;

            try
            {
                if (CheckRefOpRatioCalibMeasurements() && OpenPortCalMeasurement.Length == currentAmplitudes.Length && ratioRefOp.Length == currentAmplitudes.Length)
                {
                    double[] absorbance = new double[currentAmplitudes.Length];

                    for (int i = 0; i < currentAmplitudes.Length; i++)
                    {
                        // This equals (sample - open) / (open * (ratio - 1)). Example: open 100,
                        // ratio 3, sample 300 gives 200 / 200 = 1.
                        absorbance[i] = (currentAmplitudes[i] - OpenPortCalMeasurement[i]) / (OpenPortCalMeasurement[i] * ratioRefOp[i] - OpenPortCalMeasurement[i]);
                    }

                    if (Properties.Settings.Default.Spectroscopy_absorbance)
                        MeasurementList.Add(CalcAbsorbance(absorbance));
                    else
                        MeasurementList.Add(absorbance);
                }
            }
            catch
            { }
        }


        /// <summary>
        /// Compute the ratio between Open Port and Reference Calibration Measurements to get a fixed ratio between them (in array ratioRefOp)
        /// </summary>
        public void CalcRatioRefOp()
        {
            if (CheckCalibrationMeasurements())
            {
                ratioRefOp = new double[OpenPortCalMeasurement.Length];

                for (int i = 0; i < ratioRefOp.Length; i++)
                {
                    ratioRefOp[i] = RefCalMeasurement[i] / OpenPortCalMeasurement[i];
                }

                SaveRatioRefOp();
            }
        }

        /// <summary>
        /// Save current ratioRefOp-Array persistently into Properties
        /// </summary>
        private void SaveRatioRefOp()
        {
            // Doubles are joined with the current culture's default formatting. LoadRatioRefOp
            // parses with the current culture too, so both must run under the same culture.
            Properties.Settings.Default.Ratio_RefOp = string.Join(";", ratioRefOp);
            Properties.Settings.Default.Save();
        }


        /// <summary>
        /// Load ratioRefOp-Array from Properties and overwrite currently loaded values
        /// </summary>        
        public void LoadRatioRefOp()
        {
            string[] words = Properties.Settings.Default.Ratio_RefOp.Split(';', StringSplitOptions.RemoveEmptyEntries);

            ratioRefOp = new double[words.Length];

            for (int i = 0; i < words.Length; i++)
            {
                // TryParse leaves 0 for any entry it cannot read, and the array length follows the
                // number of non-empty ';'-separated parts.
                double.TryParse(words[i], out ratioRefOp[i]);
            }
        }


        private static double[] CalcAbsorbance(double[] transmittance)
        {
            double[] absorbance = new double[transmittance.Length];

            for (int i = 0; i < transmittance.Length; i++)
            {
                // Example: 0.5 gives about 0.301 and 0.1 gives 1. A transmittance of 0 gives
                // +Infinity and a negative one gives NaN; neither throws.
                absorbance[i] = -1 * Math.Log10(transmittance[i]);
            }

            return absorbance;
        }


        /// <summary>
        /// Newtonsoft.Json writes the public getters; the private setters limit changes to the
        /// constructor.
        /// </summary>
        public class SpectrumFile
        {
            public double[] x { get; private set; } = null;
            public double[] y { get; private set; } = null;
            public string xlabel { get; private set; }
            public string ylabel { get; private set; }
            public string device { get; private set; }
            public DateTime timestamp { get; private set; }
            public string user { get; private set; }
            public string filename { get; private set; }
            public string sample { get; private set; }
            public Meta meta { get; set; }

            public SpectrumFile(string samplename, Spectrometry session)
            {

                // Only the newest spectrum is saved. With an empty list y is null and x stays
                // null.
                y = session.MeasurementList.LastOrDefault();
                if (y != null)
                    x = Enumerable.Range(1, y.Length).Select(i => Convert.ToDouble(i)).ToArray();

                xlabel = "Pixel";
                ylabel = Properties.Settings.Default.Spectroscopy_absorbance ? "Absorbance" : "Transmittance";
                device = "Multipixel";
                timestamp = DateTime.UtcNow;
                user = Environment.UserName;
                // The name is built from the UTC timestamp as sample name plus
                // _yyyy-MM-dd_HH-mm-ss, not local time.
                filename = samplename + timestamp.ToString("_yyyy-MM-dd_HH-mm-ss");
                sample = samplename;
                meta = new Meta(session);
            }

            public String getFilename()
            {
                return this.filename;
            }

            //contains all meta-information that is attached to the *.json files
            public class Meta
            {
                public double[] openPortCalMeasurement { get; private set; }
                public double[] refCalMeasurement { get; private set; }
                public double[] rawMeasurement { get; private set; }
                public double temperature { get; set; }
                public Meta(Spectrometry session)
                {
                    // These arrays are shared by reference with the session, so in-place changes
                    // to them show up here until the file is written.
                    this.openPortCalMeasurement = session.OpenPortCalMeasurement;
                    this.refCalMeasurement = session.RefCalMeasurement;
                    this.rawMeasurement = session.rawMeasurement;
                    this.temperature = session.temperature;
                }
            }
        }
    }
}
