/*
 * Walks one measurement session from start to finish. It prints the record spacing, builds uniform
 * calibration and sample arrays, checks calibration and evaluates one spectrum. It then derives
 * and persists a Ref/Open ratio so that a second session, given only an open-port measurement, can
 * evaluate the same sample. Finally it writes the first session's newest spectrum as JSON.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;


namespace Multipixel_PbS_Reader
{
    static class Program
    {
        static void Main()
        {
            // At the default FW_SampleFrequency of 100, the tests expect this to be 100000.
            Console.WriteLine("Ticks between two records: " + ProtocolHelper.protocol_Ticks);

            // 16 pixels: open port 100 counts, reference 1100 counts, sample 600 counts.
            double[] openPort = Enumerable.Repeat(100.0, ProtocolHelper.protocol_channelCount).ToArray();
            double[] reference = Enumerable.Repeat(1100.0, ProtocolHelper.protocol_channelCount).ToArray();
            double[] sample = Enumerable.Repeat(600.0, ProtocolHelper.protocol_channelCount).ToArray();

            Spectrometry session = new Spectrometry { OpenPortCalMeasurement = openPort, RefCalMeasurement = reference, temperature = 25 };
            Console.WriteLine("Calibration sufficient: " + session.CheckCalibration());

            session.AddMeasurement(sample);
            Console.WriteLine("Spectrum: " + string.Join(" ", session.MeasurementList.Last()));

            // Store the Ref/Open ratio, then measure with the open port and the stored ratio only.
            session.CalcRatioRefOp();
            // CalcRatioRefOp saved 1100/100 = 11 per pixel into the user setting Ratio_RefOp, so
            // every run overwrites a ratio stored earlier. Mode 2 reads that ratio back and needs
            // no reference array.
            Spectrometry ratioSession = new Spectrometry { OpenPortCalMeasurement = openPort, nonRefMeasurement = 2 };
            ratioSession.LoadRatioRefOp();
            ratioSession.AddMeasurement(sample);
            // By the tests' mode 2 arithmetic, (600 − 100) / (100 × (11 − 1)) = 0.5, the same
            // transmittance that mode 0 gives with the real reference.
            Console.WriteLine("Spectrum with stored Ref/Open ratio: " + string.Join(" ", ratioSession.MeasurementList.Last()));

            Spectrometry.SpectrumFile file = new Spectrometry.SpectrumFile("Sample", session);
            // The name joins the sample name and a UTC timestamp to the second, so runs in
            // different seconds write different files.
            File.WriteAllText(file.getFilename() + ".json", JsonConvert.SerializeObject(file));
            Console.WriteLine("Written: " + file.getFilename() + ".json");
        }
    }
}
