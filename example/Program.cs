// The host's part for one channel, and no more: reads a settings file, puts its values on the
// parameter server stand-in, loads WBTChannelProcessing and hands it the services, and has the
// transceiver stand-in publish each ping; after each ping it reads and prints the channel's results.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;
using Lornevia.EchoSounderHost;

namespace Lornevia.EchoSounderProcessing.Example
{
    public class Program
    {
        /// <summary>dB to the 16-bit power units of a PowerData word, as the component scales them.</summary>
        private const double DBW2EKCONVERSION = 85.0413592;

        public readonly ParameterServer ParameterServer = new ParameterServer();
        public readonly SampleDataServer SampleDataServer = new SampleDataServer();
        public readonly WBTChannelProcessing Channel = new WBTChannelProcessing();
        private readonly TextWriter m_output;
        private string m_channelId = "";
        private int m_samples;
        private List<Transceiver.Target> m_targets;

        // The last ping's results.
        public int[] PowerData;
        public int PeakIndex;
        public double PeakPowerDB, PeakAthwartship, PeakAlongship;
        public ParameterAcquisitionEventArgs.ValueResult FrequencyTSResult;
        public float[] FrequencyTSData;
        public double NominalFrequency;

        public Program(TextWriter output) { m_output = output; }

        public static void Main(string[] args)
        {
            string file = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.txt"));
            new Program(Console.Out).Run(File.ReadAllLines(file), Path.GetDirectoryName(file));
        }

        /// <summary>
        /// One "key value" a line: ChannelIdLong, AppDataFolder (from the settings folder), Samples
        /// (a ping), a parameter server path (&lt;id&gt; stands for the channel id) with its value,
        /// Ping, and Target range level athwartship alongship. Each Ping starts the values that
        /// change before that ping and its targets; the first also starts the channel.
        /// </summary>
        public void Run(IEnumerable<string> lines, string folder)
        {
            foreach (string line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                string[] parts = line.Split(new[] { ' ' }, 2);
                string value = parts.Length > 1 ? parts[1].Trim() : "";
                if (parts[0] == "ChannelIdLong")
                    m_channelId = value;
                else if (parts[0] == "AppDataFolder")
                    ApplicationProperties.ApplicationDataFolder = Path.Combine(folder, value);
                else if (parts[0] == "Samples")
                    m_samples = int.Parse(value);
                else if (parts[0] == "Ping")
                {
                    if (m_targets == null)
                        Start();
                    else
                        Ping();
                    m_targets = new List<Transceiver.Target>();
                }
                else if (parts[0] == "Target")
                {
                    double[] target = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
                    m_targets.Add(new Transceiver.Target { Range = target[0], Level = target[1], Athwartship = target[2], Alongship = target[3] });
                }
                else
                    ParameterServer.SetValue(parts[0].Replace("<id>", m_channelId), Number(value));
            }
            if (m_targets != null)
                Ping();
            Channel.Stop();
            Channel.ReleaseServices();
        }

        private static double Number(string text) { return double.Parse(text, CultureInfo.InvariantCulture); }

        private void Start()
        {
            Channel.InitializeServices(ParameterServer, SampleDataServer);
            Channel.LoadConfiguration(null);
            Channel.Start();
            Channel.SetParameter("ChannelIdLong", m_channelId);
        }

        private void Ping()
        {
            new Transceiver(ParameterServer, SampleDataServer, m_channelId).Ping(m_samples, m_targets);
            ParameterAcquisitionEventArgs.ValueResult result;
            PowerData = (int[])Channel.GetParameter("PowerData", out result);
            m_output.WriteLine("PowerData: " + PowerData.Length + " samples");
            if (PowerData.Length > 0)
            {
                PeakIndex = Enumerable.Range(0, PowerData.Length).OrderByDescending(i => (short)PowerData[i]).First();
                // Power in the low 16 bits; the high 16 bits hold alongship * 256 + athwartship, in steps of pi / 128.
                int angles = (PowerData[PeakIndex] >> 16) & 0xFFFF;
                sbyte athwartship = (sbyte)(angles & 0xFF), alongship = (sbyte)((angles - athwartship) >> 8);
                PeakPowerDB = (short)PowerData[PeakIndex] / DBW2EKCONVERSION;
                PeakAthwartship = athwartship * 180.0 / 128.0 / Setting("AngleSensitivityAthwartship");
                PeakAlongship = alongship * 180.0 / 128.0 / Setting("AngleSensitivityAlongship");
                m_output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  strongest sample {0}: {1:F2} dB, athwartship {2:F2} deg, alongship {3:F2} deg", PeakIndex, PeakPowerDB, PeakAthwartship, PeakAlongship));
                Channel.SetParameter("TracePeakSampleIndex", PeakIndex);
            }

            FrequencyTSData = (float[])Channel.GetParameter("FrequencyTSData", out FrequencyTSResult);
            m_output.WriteLine("FrequencyTSData: " + FrequencyTSResult + ", " + FrequencyTSData.Length + " values");
            for (int i = 0; i < FrequencyTSData.Length; i++)
            {
                // Values 0 and 1 are the band edges, then target strength at 1000 steps across the band.
                double frequency = i < 2 ? FrequencyTSData[i] : FrequencyTSData[0] + (i - 2) * (FrequencyTSData[1] - FrequencyTSData[0]) / 1000.0;
                m_output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,8:F0} Hz  {1}", frequency, i < 2 ? (i == 0 ? "band start" : "band end") : FrequencyTSData[i].ToString("F2", CultureInfo.InvariantCulture) + " dB"));
            }

            NominalFrequency = (double)Channel.GetParameter("WBTNominalFrequency", out result);
            m_output.WriteLine("WBTNominalFrequency: " + NominalFrequency.ToString(CultureInfo.InvariantCulture) + " Hz");
        }

        private double Setting(string name)
        {
            return Convert.ToDouble(ParameterServer.GetValue("TransceiverMgr/" + m_channelId + "/" + name), CultureInfo.InvariantCulture);
        }
    }
}
