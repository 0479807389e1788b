// Stand-in for the wideband transceiver, a device: from one channel's settings on the parameter
// server and a list of point targets it makes one ping's Complex4Float32 sample block and
// publishes it through the sample-data server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;

namespace Lornevia.EchoSounderHost
{
    public class Transceiver
    {
        /// <summary>A point target: range in m, echo level in dB re one sample unit, angles in degrees.</summary>
        public class Target
        {
            public double Range;
            public double Level;
            public double Athwartship;
            public double Alongship;
        }

        private readonly IParameterServerDN m_parameterServer;
        private readonly SampleDataServer m_sampleDataServer;
        private readonly string m_channelId;

        public Transceiver(IParameterServerDN parameterServer, SampleDataServer sampleDataServer, string channelId)
        {
            m_parameterServer = parameterServer;
            m_sampleDataServer = sampleDataServer;
            m_channelId = channelId;
        }

        private double Setting(string name)
        {
            return Convert.ToDouble(m_parameterServer.GetValue("TransceiverMgr/" + m_channelId + "/" + name), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each target echoes the transmitted pulse, a sweep from Frequency up by Sweep x PulseLength
        /// (a tone when Sweep is 0) with raised-cosine edges of Slope x PulseLength, delayed by
        /// 2 x range / SoundVelocity. The quadrants' phases are set by the electrical angles.
        /// </summary>
        public void Ping(int noOfSamples, IEnumerable<Target> targets)
        {
            double frequency = Setting("Frequency"), sweep = Setting("Sweep"), pulseLength = Setting("PulseLength");
            double edge = Setting("Slope") * pulseLength, sampleInterval = Setting("SampleInterval");
            Complex[,] samples = new Complex[noOfSamples, 4];
            foreach (Target target in targets)
            {
                double delay = 2.0 * target.Range / Setting("SoundVelocity");
                double amplitude = Math.Pow(10.0, target.Level / 20.0);
                double athwartship = target.Athwartship * Setting("AngleSensitivityAthwartship") * Math.PI / 360.0;
                double alongship = target.Alongship * Setting("AngleSensitivityAlongship") * Math.PI / 360.0;
                // Port-fore, fore-starboard, starboard-aft, aft-port: half the electrical angle on each side.
                double[] quadrantPhase = { alongship - athwartship, alongship + athwartship, athwartship - alongship, -alongship - athwartship };
                for (int n = 0; n < noOfSamples; n++)
                {
                    double t = n * sampleInterval - delay;
                    if (t < 0.0 || t >= pulseLength)
                        continue;
                    double fromEnd = Math.Min(t, pulseLength - t);
                    double envelope = fromEnd < edge ? 0.5 * (1.0 - Math.Cos(Math.PI * fromEnd / edge)) : 1.0;
                    double phase = 2.0 * Math.PI * (frequency * t + sweep * t * t / 2.0);
                    for (int q = 0; q < 4; q++)
                        samples[n, q] += Complex.FromPolarCoordinates(amplitude * envelope, phase + quadrantPhase[q]);
                }
            }

            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((ulong)DateTime.UtcNow.Ticks);
            writer.Write(noOfSamples);
            writer.Write(4); // complex values a sample
            writer.Write(4); // bytes a float
            foreach (Complex sample in samples)
            {
                writer.Write((float)sample.Real);
                writer.Write((float)sample.Imaginary);
            }
            m_sampleDataServer.Publish(m_channelId, stream.ToArray());
        }
    }
}
