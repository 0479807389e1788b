/*
 * Checks the replicas that ReplicaGenerator builds at 2 MHz: the length rounded from the pulse
 * duration, unit energy, and the taper from the slope percentage. It also checks how the emulated
 * replica relates to the plain one, and that the sweep moves up in 64-sample steps. Each test
 * works on one shared generator.
 */
using System;
using CenterSpace.NMath.Core;
using Lornevia.EchoSounderProcessing;
using Xunit;

namespace Lornevia.EchoSounderProcessing.Tests
{
    public class ReplicaGeneratorTests
    {
        private readonly ReplicaGenerator m_generator = new ReplicaGenerator();

        [Fact]
        public void FilterCoefficientsHaveRoundedLengthUnitEnergyAndTaperedEdges()
        {
            // 0.0010004 s at 2 MHz is 2000.8 samples, which round to 2001.
            FloatComplexVector replica = m_generator.GetFilterCoefficients(38000F, 10000F, 0.0010004F, 10F);

            Assert.Equal(2001, replica.Length);
            Assert.Equal(1.0, replica.TwoNorm(), 4);
            float middle = NMathFunctions.Abs(replica[1000]);
            // A 10 % slope tapers about 5 % of 2001 samples, roughly 100, at each end, so sample
            // 150 already lies on the flat part.
            Assert.Equal(middle, NMathFunctions.Abs(replica[150]), 4);
            Assert.True(NMathFunctions.Abs(replica[0]) < 0.01 * middle);
            Assert.True(NMathFunctions.Abs(replica[2000]) < 0.01 * middle);
        }

        [Fact]
        public void EmulatedFilterCoefficientsHaveUnitEnergyAndFollowThePlainReplica()
        {
            // The emulated replica doubles the slope it is given.
            FloatComplexVector emulated = m_generator.GetEmulatedFilterCoefficients(90000F, 80000F, 0.001024F, 10F);
            // A plain replica with twice the slope, 20 %, should match the emulated one.
            FloatComplexVector plain = m_generator.GetFilterCoefficients(90000F, 80000F, 0.001024F, 20F);

            Assert.Equal(plain.Length, emulated.Length);
            Assert.Equal(1.0, emulated.TwoNorm(), 4);
            // Both vectors have unit norm, so this inner product is at most 1 and comes near 1
            // only when the two are nearly the same.
            FloatComplex product = 0F;
            for (int i = 0; i < plain.Length; i++)
                product += emulated[i] * NMathFunctions.Conj(plain[i]);
            Assert.True(product.Real > 0.999, "inner product " + product.Real);
        }

        [Fact]
        public void SignalEnvelopeRisesAndFallsOverHalfTheSlopeEachWithNoZeroSample()
        {
            // 25 % of 80 samples: 0.125 * 80 = 10 samples rise and 10 fall.
            FloatVector envelope = m_generator.GetSignalEnvelope(80, 25F);

            // The rising edge must climb strictly from above 0 to below 1, and the falling edge
            // must mirror it: sample i equals sample 79 - i.
            for (int i = 0; i < 10; i++)
            {
                Assert.True(envelope[i] > 0F && envelope[i] < 1F && envelope[i] < envelope[i + 1]);
                Assert.Equal(envelope[i], envelope[79 - i]);
            }
            for (int i = 10; i < 70; i++)
                Assert.Equal(1F, envelope[i]);

            // A zero slope leaves no taper, so every sample is 1.
            FloatVector flat = m_generator.GetSignalEnvelope(10, 0F);
            for (int i = 0; i < 10; i++)
                Assert.Equal(1F, flat[i]);
        }

        [Fact]
        public void FrequencyStepsOnceEverySixtyFourSamples()
        {
            // 2000 samples sweep 20 kHz, so each 64-sample step adds 640 Hz: 2 pi 640 / 2 MHz a sample.
            FloatComplexVector replica = m_generator.GetFilterCoefficients(50000F, 20000F, 0.001F, 0F);
            // The phase of each sample times the conjugate of the one before it is the angle
            // turned in one sample, which is the instantaneous frequency. The magnitude plays no
            // part, and slope 0 means there is no taper anyway.
            Func<int, double> step = i => NMathFunctions.Arg(replica[i] * NMathFunctions.Conj(replica[i - 1]));

            // The first step is the 50 kHz start frequency.
            Assert.Equal(2 * Math.PI * 50000 / 2e6, step(1), 4);
            // The frequency holds from sample 1 through sample 64.
            Assert.Equal(step(1), step(64), 4);
            // A 20 kHz sweep over 2000 samples gains 10 Hz a sample, so one 64-sample step adds
            // 640 Hz.
            Assert.Equal(2 * Math.PI * 640 / 2e6, step(65) - step(64), 4);
            Assert.Equal(step(65), step(128), 4);
        }
    }
}
