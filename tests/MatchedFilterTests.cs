/*
 * Checks MatchedFilter against a ping that carries one copy of a 400-sample replica (0.0002 s at 2
 * MHz) among zeros. Each test builds a filter from that replica for a 1000-sample ping, correlates
 * one ping, and checks both the full-correlation length and where the magnitude peaks.
 */
using CenterSpace.NMath.Core;
using Lornevia.EchoSounderProcessing;
using Xunit;

namespace Lornevia.EchoSounderProcessing.Tests
{
    public class MatchedFilterTests
    {
        /// <summary>
        /// Shared by both tests; its 400-sample length is where the 400 in the expected lengths and
        /// peak indexes comes from.
        /// </summary>
        private readonly FloatComplexVector m_replica = new ReplicaGenerator().GetFilterCoefficients(120000F, 40000F, 0.0002F, 10F);

        /// <summary>
        /// Copies the replica into a zero ping starting at offset, so offset plus the replica's
        /// length must not exceed length.
        /// </summary>
        private FloatComplexVector PingWithReplicaAt(int length, int offset)
        {
            FloatComplexVector ping = new FloatComplexVector(length, 0F);
            for (int i = 0; i < m_replica.Length; i++)
                ping[offset + i] = m_replica[i];
            return ping;
        }

        /// <summary>
        /// Returns the first index of the largest magnitude, so a complex peak is found whatever
        /// its phase.
        /// </summary>
        private static int PeakIndex(FloatComplexVector signal)
        {
            FloatVector magnitude = new FloatVector(signal.Length);
            for (int i = 0; i < signal.Length; i++)
                magnitude[i] = NMathFunctions.Abs(signal[i]);
            return NMathFunctions.MaxIndex(magnitude);
        }

        [Fact]
        public void CorrelatePeaksWhereTheReplicaEnds()
        {
            MatchedFilter filter = new MatchedFilter(m_replica, 1000);
            FloatComplexVector result = new FloatComplexVector();

            filter.Correlate(PingWithReplicaAt(1000, 300), ref result);

            // A full correlation of N ping samples with M replica samples gives N + M - 1 outputs.
            Assert.Equal(1000 + 400 - 1, filter.LengthResult);
            Assert.Equal(filter.LengthResult, result.Length);
            // The peak comes once the whole replica overlaps its copy: 300 + 399 = 699, not the
            // offset 300.
            Assert.Equal(300 + 400 - 1, PeakIndex(result));
            // A unit-energy replica correlates with itself to 1.
            Assert.Equal(1.0, NMathFunctions.Abs(result[699]), 3);
        }

        [Fact]
        public void CorrelateRebuildsTheKernelForAPingOfAnotherLength()
        {
            MatchedFilter filter = new MatchedFilter(m_replica, 1000);
            FloatComplexVector result = new FloatComplexVector();

            // The filter was built for 1000 samples, so a 600-sample ping has to change
            // LengthResult to 999.
            filter.Correlate(PingWithReplicaAt(600, 100), ref result);

            Assert.Equal(600 + 400 - 1, filter.LengthResult);
            Assert.Equal(100 + 400 - 1, PeakIndex(result));
        }
    }
}
