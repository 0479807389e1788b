/*
 * Correlates ping data against a replica by convolving with the replica's time-reversed conjugate,
 * rebuilding the convolution kernel whenever the incoming data length differs from the length it
 * was built for.
 */
using System;
using CenterSpace.NMath.Core;

namespace Lornevia.EchoSounderProcessing 
{
    public class MatchedFilter
    {
        private FloatComplexVector m_FilterCoefficients;
        private int m_DataLength;
        private FloatComplex1DConvolution m_Convolution;

        /// <summary>
        /// Length of the correlated signal
        /// </summary>
        public int LengthResult
        {
            get { return m_Convolution.Length; }
        }


        public MatchedFilter(FloatComplexVector filterCoefficients, int dataLength )
        {
            // Reversing and conjugating the coefficients turns convolution into correlation with
            // the original replica.
            m_FilterCoefficients = NMathFunctions.Conj(filterCoefficients.Reverse());
            m_DataLength = dataLength;

            UpdateCorrelationKernel();
        }
        private void UpdateCorrelationKernel()
        {
            m_Convolution = new FloatComplex1DConvolution(m_FilterCoefficients, m_DataLength);
        }

        public void Correlate(FloatComplexVector pingData, ref FloatComplexVector result)
        {
            // The kernel is sized for one data length, so a differently sized ping rebuilds it
            // before convolving.
            if (m_DataLength != pingData.Length)
            {
                m_DataLength = pingData.Length;
                m_Convolution = new FloatComplex1DConvolution(m_FilterCoefficients, m_DataLength);
            }
            m_Convolution.Convolve(pingData, ref result);
        }
    }
}
