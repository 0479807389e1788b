/*
 * Runs the example Program end to end on the setup lines of settings.txt, with chosen lines
 * replaced and its own ping commands appended. It uses a temporary folder as the application data
 * folder, and some tests first write receive-filter files into that folder's Rxfilters tree. The
 * checks then read the program's results: power data, the peak's position and angles, the
 * frequency target strength data and its result code, and the nominal frequency.
 */
using System;
using System.IO;
using System.Linq;
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;
using Lornevia.EchoSounderHost;
using Lornevia.EchoSounderProcessing.Example;
using Xunit;
using ValueResult = Lornevia.CommonAndInterfaces.Utility.Parameter.Provider.ParameterAcquisitionEventArgs.ValueResult;

namespace Lornevia.EchoSounderProcessing.Tests
{
    /// <summary>
    /// The channel as the example joins it, from the example's settings. One class, so that the
    /// tests take turns with the application data folder.
    /// </summary>
    public class WBTChannelProcessingTests : IDisposable
    {
        // 2 us samples at 1500 m/s; a 1.024 ms pulse is 516 samples at 500 kHz.
        private const double SampleDistance = 0.0015;
        private const int ReplicaLength = 516;
        /// <summary>
        /// Reads only the lines before the first "Ping", so each test supplies its own pings.
        /// </summary>
        private static readonly string[] Setup = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "settings.txt")).TakeWhile(l => l != "Ping").ToArray();
        /// <summary>
        /// A CW setup: no sweep, a 120 kHz tone of 0.256 ms, and a channel whose filter folder is
        /// "1.1".
        /// </summary>
        private static readonly string[] CwSetup = { "ChannelIdLong WBT 120 1.1 Split120", "TransceiverMgr/<id>/Sweep 0", "TransceiverMgr/<id>/Frequency 120000", "TransceiverMgr/<id>/PulseLength 0.000256", "TransceiverMgr/<id>/Slope 0" };
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
        /// deletes it with everything written into it.
        /// </summary>
        private readonly string m_folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() { Directory.Delete(m_folder, true); }

        /// <summary>
        /// The example's settings with the setup lines of the same keys replaced, then the pings:
        /// by default one, with one target at 4 m.
        /// </summary>
        private Program Run(string[] changes, params string[] pings)
        {
            // The program's text output is discarded; only its properties are checked.
            Program program = new Program(TextWriter.Null);
            // A change replaces the setup line whose first word, its key, is the same. A change
            // whose key no setup line has is not added. A change with nothing after the key, such
            // as "ChannelIdLong", replaces the line with an empty value.
            program.Run(Setup.Select(l => changes.FirstOrDefault(c => c.Split(' ')[0] == l.Split(' ')[0]) ?? l).Concat(pings.Length > 0 ? pings : new[] { "Ping", "Target 4 -40 0 0" }), m_folder);
            return program;
        }

        private static double PeakRange(Program program, double pulseLength)
        {
            // The matched filter peaks once the whole replica overlaps the echo, so half the pulse
            // length in metres is taken off. For example, 1.024 ms × 1500 / 2 is 0.768 m.
            return program.PeakIndex * SampleDistance - pulseLength * 1500.0 / 2.0;
        }

        private void WriteFile(string folder, string name, params string[] lines)
        {
            // The filter files go to Rxfilters/<folder> under the data folder.
            Directory.CreateDirectory(Path.Combine(m_folder, "Rxfilters", folder));
            File.WriteAllLines(Path.Combine(m_folder, "Rxfilters", folder, name), lines);
        }

        [Fact]
        public void FmTargetPeaksAtItsRangeWithAFlatTargetStrengthAcrossTheBand()
        {
            Program program = Run(new string[0], "Ping", "Target 4 -40 1.5 -0.5");

            // 4000 samples plus the replica less one: the full-correlation length.
            Assert.Equal(4000 + ReplicaLength - 1, program.PowerData.Length);
            Assert.Equal(4.0, PeakRange(program, 0.001024), 1);
            // Electrical angle steps of pi / 128 are 0.06 degrees at sensitivity 23.
            Assert.Equal(1.5, program.PeakAthwartship, 0.06);
            Assert.Equal(-0.5, program.PeakAlongship, 0.06);

            Assert.Equal(ValueResult.ValueRead, program.FrequencyTSResult);
            float[] ts = program.FrequencyTSData;
            // The first two values are the band edges and the other 1000 are target strengths.
            Assert.Equal(1002, ts.Length);
            Assert.Equal(new[] { 90000F, 170000F }, ts.Take(2));
            Assert.All(ts, v => Assert.True(float.IsFinite(v)));
            // 100 to 160 kHz.
            Assert.All(ts.Skip(2 + 125).Take(750), v => Assert.Equal(ts[2 + 500], v, 1.0));
            Assert.Equal(120000.0, program.NominalFrequency);
        }

        [Fact]
        public void ReplicaIsBuiltWhenItsLengthIsAMultipleOfTheDecimationFactor()
        {
            // 2050 samples at 2 MHz and 14 more from the filter: 2064, decimated by 4 to 516.
            Program program = Run(new[] { "TransceiverMgr/<id>/PulseLength 0.001025" });

            // The pulse is 1 µs longer, but the replica still comes to 516 samples, so the result
            // length is the same as for 1.024 ms.
            Assert.Equal(4000 + 516 - 1, program.PowerData.Length);
            Assert.Equal(4.0, PeakRange(program, 0.001025), 1);
        }

        [Fact]
        public void TargetSixDBStrongerGivesTargetStrengthSixDBHigher()
        {
            float[] weak = Run(new string[0]).FrequencyTSData;
            float[] strong = Run(new string[0], "Ping", "Target 4 -34 0 0").FrequencyTSData;

            // Index 2 onward skips the band edges.
            for (int i = 2; i < weak.Length; i++)
                Assert.Equal(weak[i] + 6.0, strong[i], 0.1);
        }

        [Fact]
        public void TwoTargetsInTheWindowFailTheOnePeakCheck()
        {
            // A second target 0.15 m behind the first and 3 dB weaker lies in the same window, so
            // no frequency target strength is given.
            Program program = Run(new string[0], "Ping", "Target 4 -40 0 0", "Target 4.15 -43 0 0");

            Assert.Equal(ValueResult.NotAvailable, program.FrequencyTSResult);
        }

        [Theory]
        [InlineData(0, 0, ValueResult.ValueRead)]
        [InlineData(3, 0, ValueResult.NotAvailable)]
        [InlineData(0, -3, ValueResult.NotAvailable)]
        public void TwoMergedTargetsAtOtherAnglesFailThePhaseStabilityCheck(double athwartship, double alongship, ValueResult expected)
        {
            // At 4 mm the two echoes merge. At the same angles they pass, but 3 degrees
            // athwartship or -3 degrees alongship must fail. Invariant formatting keeps the
            // decimal point whatever the culture.
            Program program = Run(new string[0], "Ping", "Target 4 -40 0 0", FormattableString.Invariant($"Target 4.004 -40 {athwartship} {alongship}"));

            Assert.Equal(expected, program.FrequencyTSResult);
        }

        [Fact]
        public void CwTargetShowsInPowerDataAndTheBandIsTheFrequency()
        {
            // A 0.256 ms tone at 120 kHz, 128 samples at 500 kHz, scaled by the divisor 1000.
            WriteFile("1.1", "rxCWfilter.txt", new[] { "CW filter 120000 1000" }.Concat(Enumerable.Range(0, 128).Select(n =>
                FormattableString.Invariant($"{1000 * Math.Cos(2 * Math.PI * 120000 * n / 500000.0)} {1000 * Math.Sin(2 * Math.PI * 120000 * n / 500000.0)}"))).ToArray());

            // The filter written above is in the CW setup's folder "1.1".
            Program program = Run(CwSetup);

            Assert.Equal(4.0, PeakRange(program, 0.000256), 1);
            // Echo amplitude over the transmit amplitude sqrt(1000 W x 75 ohm / 2), as RMS.
            Assert.Equal(-40 - 20 * Math.Log10(Math.Sqrt(1000 * 75 / 2.0) * Math.Sqrt(2)), program.PeakPowerDB, 0.6);
            // A CW channel reports ValueUpdated, not ValueRead, and its band collapses to the one
            // frequency.
            Assert.Equal(ValueResult.ValueUpdated, program.FrequencyTSResult);
            Assert.Equal(new[] { 120000F, 120000F }, program.FrequencyTSData);
            Assert.Equal(120000.0, program.NominalFrequency);

            // With the CW match filter setting at 0, no power data comes out.
            Program unfiltered = Run(CwSetup.Append("ProcessingMgr/WBTCwMatchFilter 0").ToArray());

            Assert.Empty(unfiltered.PowerData);
        }

        [Fact]
        public void EmptyChannelIdIsIgnored()
        {
            // Standard error is captured to prove that nothing is written there. The finally block
            // restores it so that later output is not swallowed.
            TextWriter standardError = Console.Error;
            StringWriter errors = new StringWriter();
            Console.SetError(errors);
            try
            {
                Program program = Run(new[] { "ChannelIdLong" });

                Assert.Empty(program.PowerData);
                Assert.Equal("", errors.ToString());
            }
            finally
            {
                Console.SetError(standardError);
            }
        }

        [Theory]
        [InlineData("WBT 120 1 Split120", "192.168.1.40")]
        [InlineData("WBT 200 1 Split200", "192.168.1.41")]
        [InlineData("WBT 70 1 Split70", "192.168.1.42")]
        [InlineData("WBT 330 1 Split330", "192.168.1.43")]
        [InlineData("WBT 38 1 Split38", "192.168.1.40")]
        [InlineData("WBT 120 5.5 Split120", "5.5")]
        public void FactoryFilterInTheCaseFolderIsTakenBeforeTheDefault(string channelId, string caseFolder)
        {
            // Each channel id is paired with the folder its filter should be read from. The first
            // run is made before the file exists, so it uses the default filter.
            string[] changes = { "ChannelIdLong " + channelId };
            double defaultPower = Run(changes).PeakPowerDB;
            // The default's single centre tap at half amplitude: the replica halves, the echo doubles.
            WriteFile(caseFolder, "rx0filter.txt", new[] { "32767", "0x00004000" }.Concat(Enumerable.Repeat("0x00000000", 7)).ToArray());

            // 6.02 dB is 20 log10 2: halving the replica doubles the echo after normalisation.
            Assert.Equal(defaultPower + 6.02, Run(changes).PeakPowerDB, 0.05);
        }

        [Fact]
        public void FmFilterTapsReadAsSignedHexWithTheImaginaryPartFirst()
        {
            double defaultPower = Run(new string[0]).PeakPowerDB;
            // C000 is -0.5 of 32767, as the imaginary part: the replica's magnitude halves.
            WriteFile("192.168.1.40", "rx0filter.txt", new[] { "32767", "0xC0000000" }.Concat(Enumerable.Repeat("0x00000000", 7)).ToArray());

            Assert.Equal(defaultPower + 6.02, Run(new string[0]).PeakPowerDB, 0.05);
        }

        [Theory]
        [InlineData(90000, 80000, 120000)] // only 120 kHz inside
        [InlineData(30000, 50000, 55000)] // 38 and 70 kHz inside: the middle of the band
        [InlineData(140000, 40000, 160000)] // none inside: the middle of the band
        public void NominalFrequencyIsTheOnlyNominalFrequencyInsideTheBand(double frequency, double bandWidth, double expected)
        {
            // Frequency is where the band starts, and the sweep rate times the 1.024 ms pulse
            // gives the band width. For example, 90 kHz plus 80 kHz spans 90 to 170 kHz, and 30
            // kHz plus 50 kHz spans 30 to 80 kHz.
            Program program = Run(new[] { FormattableString.Invariant($"TransceiverMgr/<id>/Frequency {frequency}"), FormattableString.Invariant($"TransceiverMgr/<id>/Sweep {bandWidth / 0.001024}") });

            Assert.Equal(expected, program.NominalFrequency, 3);
        }

        [Fact]
        public void FrequencyChangeOnTheServerRebuildsTheReplica()
        {
            // The second ping changes the frequency before its target, so the band moves to start
            // at 95 kHz and keeps its 80 kHz width.
            Program program = Run(new string[0], "Ping", "Target 4 -40 0 0", "Ping", "TransceiverMgr/<id>/Frequency 95000", "Target 4 -40 0 0");

            Assert.Equal(ValueResult.ValueRead, program.FrequencyTSResult);
            Assert.Equal(new[] { 95000F, 175000F }, program.FrequencyTSData.Take(2));
        }

        [Fact]
        public void PingAfterReleaseServicesDoesNotReachTheChannel()
        {
            Program program = Run(new string[0]);

            // Run has already finished when this new transceiver pings on the same servers. The
            // channel's PowerData must still equal what the program kept.
            new Transceiver(program.ParameterServer, program.SampleDataServer, "WBT 120 1 Split120").Ping(3000, new[] { new Transceiver.Target { Range = 2, Level = -40 } });

            ValueResult result;
            Assert.Equal(program.PowerData, (int[])program.Channel.GetParameter("PowerData", out result));
        }
    }
}
