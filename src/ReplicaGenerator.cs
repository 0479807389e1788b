using System;
using CenterSpace.NMath.Core;

namespace Lornevia.EchoSounderProcessing
{
    /// <summary>
    /// This class contains several methods which can be used to generate a linear FM pulse
    /// </summary>
    public class ReplicaGenerator
    {
        /// <summary>
        /// Creates a linear FM pulse with a raised-cosine envelope applied to supress sidelobes
        /// </summary>
        /// <param name="Frequency">Center frequency [Hz]</param>
        /// <param name="BandWidth">Pulse bandwidth [Hz]</param>
        /// <param name="PulseLength">Pulse length [s]</param>
        /// <param name="Slope">Percentage Slope of the edges of the pulse envelope. The frequency slope is twice as steep within the 
        /// envelope edges</param>
        /// <returns>Complex replica vector</returns>
        public FloatComplexVector GetFilterCoefficients(float Frequency, float BandWidth, float PulseLength, float Slope)
        {
            float fc = Frequency; // center frequency in hz
            float bw = BandWidth; // band width in hz
            float Ti = PulseLength; // pulse length in seconds
            float Sl = Slope; //Transmit signal slope in %
            
            float fs = 2e6F; // this should used signal processor frequency, not processing frequency
            float Ts = 1 / fs; // sample interval in seconds

            float theta0 = 0F, theta = 0F;
            
            // Pulse length in samples at 2 MHz, e.g. 1 ms gives 2000 samples; zero or negative
            // lengths leave no samples to build.
            int N_pulse = (int)Math.Round(fs * Ti);

            float T_lo = Ts; // local oscillator time step
            
            // Phase advance per sample at the centre frequency, e.g. 38 kHz at 2 MHz gives about
            // 0.119 rad.
            theta0 = 2 * (float)Math.PI * (fc * T_lo); // initial phase of the complex exponential
            FloatComplex rotor = new FloatComplex(Math.Cos(theta0), Math.Sin(theta0));
            // The frequency steps once every 64 samples, so the phase increment per step covers
            // bw/N_pulse Hz per sample over 64 samples; across the pulse the sweep spans roughly
            // the full bandwidth.
            theta = 2 * (float)Math.PI * (bw / N_pulse) * (T_lo * 64); // incremental phase of the complex exponential
            FloatComplex driftrotor = new FloatComplex(Math.Cos(theta), Math.Sin(theta));
            FloatComplexVector pulse = new FloatComplexVector(N_pulse);
            pulse[0] = rotor;
            for (int i = 1; i < N_pulse; i++)
            {
                // Each sample is the previous one rotated, so phase accumulates without
                // recomputing sines; rounding error grows along the pulse.
                pulse[i] = pulse[i - 1] * rotor;
                // Updating the rotor only every 64 samples makes the sweep piece-wise constant in
                // frequency.
                if ((i % 64) == 0)
                {
                    rotor *= driftrotor;
                }																		
            }

            
            // Here the slope percentage is passed as given, while the emulated version passes
            // twice the slope.
            FloatVector pulse_env = GetSignalEnvelope(N_pulse, Sl);
            
            FloatComplexVector filter = (FloatComplexVector)pulse_env * pulse;
            // Unit energy normalisation makes correlation peaks comparable between replicas of
            // different length.
            filter /= (FloatComplex)filter.TwoNorm();

            return filter;
        }

        public FloatComplexVector GetEmulatedFilterCoefficients(float Frequency, float BandWidth, float PulseLength, float Slope)
        {
            float fc = Frequency; // center frequency in Hz
            float bw = BandWidth; // band width in Hz
            float Ti = PulseLength; // Pulse length in seconds
            float Sl = Slope; //Transmit signal slope in %
            // Oscillator values are held as 30-bit fixed point, scaled by 2^29.
            int n_bits = 30;

            float fs = 2e6F; // this should used signal processor frequency, not processing frequency
            float Ts = 1/fs; // sample interval in seconds

            float theta0 = 0F, theta = 0F;

            int N_pulse = (int)Math.Round(fs*Ti);

            float T_lo = Ts; // local oscillator time step
            theta0 = 2 * (float)Math.PI * (fc * T_lo); // initial phase of the complex exponential
            FloatComplex rotor = new FloatComplex(Math.Cos(theta0), Math.Sin(theta0)); 
            // incremental phase of the complex exponential 
            theta = 2 * (float)Math.PI * (bw / N_pulse) * (T_lo * 64); // incremental phase of the complex exponential
            FloatComplex driftrotor = new FloatComplex(Math.Cos(theta), Math.Sin(theta));

            // 2^29 keeps a unit-magnitude value within a signed 30-bit range.
            int weight = (int)Math.Pow(2,n_bits-1);
            float RealVal = NMathFunctions.Round(weight * rotor.Real, 0);
            float ImagVal = NMathFunctions.Round(weight * rotor.Imag, 0);
            float RealValStep = NMathFunctions.Round(weight * driftrotor.Real, 0);
            float ImagValStep = NMathFunctions.Round(weight * driftrotor.Imag, 0);

            FloatVector pulseReal = new FloatVector(N_pulse);
            FloatVector pulseImag = new FloatVector(N_pulse);
            pulseReal[0] = RealVal;
            pulseImag[0] = ImagVal;
            float RealProduct = 0F;
            float ImagProduct = 0F;

            for (int i = 1; i < N_pulse; i++)
            {
                // Every product is rescaled back to n_bits, emulating hardware truncation of each
                // multiply.
                nbitsCmplxMult(n_bits, n_bits, pulseReal[i-1], pulseImag[i-1], RealVal, ImagVal, out RealProduct, out ImagProduct);
                pulseReal[i] = RealProduct;
                pulseImag[i] = ImagProduct;
                if ((i % 64) == 0)
                {
                    nbitsCmplxMult(n_bits, n_bits, RealVal, ImagVal, RealValStep, ImagValStep, out RealProduct, out ImagProduct);
                    RealVal = RealProduct;
                    ImagVal = ImagProduct;
                }
            }

            // The envelope slope here is doubled relative to the plain replica.
            FloatVector pulse_env = GetSignalEnvelope(N_pulse, 2 * Sl);
            FloatComplexVector filter = new FloatComplexVector(pulseReal, pulseImag);
            filter = (FloatComplexVector)pulse_env * filter;
            // Normalising removes the 2^29 fixed-point scale along with pulse energy.
            filter /= (FloatComplex)filter.TwoNorm();
            return filter;
        }
        private void nbitsCmplxMult(int n_in, int n_out, float RealIn1, float ImagIn1, float RealIn2, float ImagIn2, out float RealOut, out float ImagOut)
        {
            RealOut = RealIn1*RealIn2-ImagIn1*ImagIn2;
            ImagOut = RealIn1*ImagIn2 + ImagIn1*RealIn2;

            // Two n-bit signed operands give a 2n-1 bit product; shifting by m bits returns it to
            // n_out bits. With 30 and 30, w is 2^29.
            int n = 2*n_in - 1;
            int m = n - n_out;
            float w = (float)Math.Pow(2d, m);

            RealOut = (float)Math.Round((RealOut/w));
            ImagOut = (float)Math.Round((ImagOut/w));
        }

        /// <summary>
        /// Generates a raised-cosine signal envelope for minimum signal sidelobes
        /// </summary>
        /// <param name="pulseLength">The length [samples] of the emitted signal</param>
        /// <param name="Slope">Transmit signal slope [%]</param>
        /// <returns>Vector containing the envelope values</returns>
        public FloatVector GetSignalEnvelope(int pulseLength, float Slope)
        {
            // Slope is divided by 200: half the percentage goes to each edge, e.g. 10% gives 5%
            // rise and 5% fall.
            float Sl = Slope/200; //Transmit signal slope in %
            // Rise length rounds up, so any positive slope gives at least one tapered sample.
            int rise = (int)Math.Ceiling((double)Sl * pulseLength);
            int fall = pulseLength - rise + 1;
            int envLength = 2 * rise;
            FloatVector pulse_env = new FloatVector(pulseLength);
            FloatVector env = new FloatVector(pulseLength);
            int envlen2;
            if (envLength % 2 == 0)
                envlen2 = envLength / 2;
            else
                envlen2 = (envLength + 1) / 2;
            for (int i = 0; i < envlen2; i++)
            {
                // Samples i+1 over envLength+1 skip the zero endpoints, so no envelope sample is
                // exactly zero.
                env[i] = (float)(0.5 * (1.0 - Math.Cos(2 * Math.PI * (i + 1) / (envLength + 1))));
            }

            for (int i = 0; i < pulseLength; i++)
            {
                if (i < rise)
                {
                    pulse_env[i] = env[i];
                }
                else if (i > fall - 2)
                {
                    // The falling edge mirrors the rising edge taken from the end of the pulse.
                    pulse_env[i] = env[pulseLength - i - 1]; // -1 proved necessary after spline fitting of receiver filter
                }
                else
                {
                    pulse_env[i] = 1.0F;
                }
            }

            return pulse_env;
        }
    }
}
