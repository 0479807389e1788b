// Stand-in for CenterSpace NMath, a commercial numeric library that no registry here serves.
// It holds only the members this project calls and does the real arithmetic; the FFT is handed
// to MathNet.Numerics.
using System;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace CenterSpace.NMath.Core
{
    public struct FloatComplex
    {
        public float Real { get; }
        public float Imag { get; }

        public FloatComplex(float real) : this(real, 0.0) { }

        public FloatComplex(double real, double imag)
        {
            Real = (float)real;
            Imag = (float)imag;
        }

        public static implicit operator FloatComplex(float value) { return new FloatComplex(value); }

        public static FloatComplex operator +(FloatComplex a, FloatComplex b)
        {
            return new FloatComplex(a.Real + b.Real, a.Imag + b.Imag);
        }

        public static FloatComplex operator *(FloatComplex a, FloatComplex b)
        {
            return new FloatComplex(a.Real * b.Real - a.Imag * b.Imag, a.Real * b.Imag + a.Imag * b.Real);
        }

        public static FloatComplex operator /(FloatComplex a, FloatComplex b)
        {
            double d = (double)b.Real * b.Real + (double)b.Imag * b.Imag;
            return new FloatComplex((a.Real * (double)b.Real + a.Imag * (double)b.Imag) / d, (a.Imag * (double)b.Real - a.Real * (double)b.Imag) / d);
        }
    }

    /// <summary>Elements start, start + stride, ... count of them.</summary>
    public class Slice
    {
        public int Start { get; }
        public int Count { get; }
        public int Stride { get; }

        public Slice(int start, int count, int stride)
        {
            Start = start;
            Count = count;
            Stride = stride;
        }
    }

    /// <summary>Elements start to end, both included.</summary>
    public class Range : Slice
    {
        public Range(int start, int end) : base(start, end - start + 1, 1) { }
    }

    public class FloatVector
    {
        internal float[] m_data;

        public FloatVector(int length) { m_data = new float[length]; }

        public int Length { get { return m_data.Length; } }

        public float this[int index]
        {
            get { return m_data[index]; }
            set { m_data[index] = value; }
        }

        public static FloatVector operator /(FloatVector v, float divisor)
        {
            FloatVector result = new FloatVector(v.Length);
            for (int i = 0; i < v.Length; i++)
                result.m_data[i] = v.m_data[i] / divisor;
            return result;
        }
    }

    public class FloatComplexVector
    {
        internal FloatComplex[] m_data;

        public FloatComplexVector() : this(0) { }

        public FloatComplexVector(int length) { m_data = new FloatComplex[length]; }

        public FloatComplexVector(int length, FloatComplex value) : this(length)
        {
            for (int i = 0; i < length; i++)
                m_data[i] = value;
        }

        public FloatComplexVector(FloatComplexVector other) { m_data = (FloatComplex[])other.m_data.Clone(); }

        public FloatComplexVector(FloatVector real, FloatVector imag) : this(real.Length)
        {
            for (int i = 0; i < real.Length; i++)
                m_data[i] = new FloatComplex(real[i], imag[i]);
        }

        public static explicit operator FloatComplexVector(FloatVector real)
        {
            return new FloatComplexVector(real, new FloatVector(real.Length));
        }

        public int Length { get { return m_data.Length; } }

        public FloatComplex this[int index]
        {
            get { return m_data[index]; }
            set { m_data[index] = value; }
        }

        /// <summary>A copy of the elements that the slice (or range) names.</summary>
        public FloatComplexVector this[Slice slice]
        {
            get
            {
                // Copies the named elements into a new vector, so writes to the result never reach
                // this vector; NMath's slice and range indexers instead return a view that shares
                // this vector's data.
                FloatComplexVector result = new FloatComplexVector(slice.Count);
                for (int i = 0; i < slice.Count; i++)
                    result.m_data[i] = m_data[slice.Start + i * slice.Stride];
                return result;
            }
        }

        public FloatComplexVector Reverse()
        {
            FloatComplexVector result = new FloatComplexVector(this);
            Array.Reverse(result.m_data);
            return result;
        }

        public void Resize(int length) { Array.Resize(ref m_data, length); }

        public void ResizeAndClear(int length) { m_data = new FloatComplex[length]; }

        public void Append(FloatComplex value)
        {
            Resize(Length + 1);
            m_data[Length - 1] = value;
        }

        public void Append(FloatComplexVector other)
        {
            int start = Length;
            Resize(start + other.Length);
            Array.Copy(other.m_data, 0, m_data, start, other.Length);
        }

        public float TwoNorm()
        {
            double sum = 0.0;
            foreach (FloatComplex c in m_data)
                sum += (double)c.Real * c.Real + (double)c.Imag * c.Imag;
            return (float)Math.Sqrt(sum);
        }

        internal static FloatComplexVector Map(FloatComplexVector v, Func<int, FloatComplex> element)
        {
            FloatComplexVector result = new FloatComplexVector(v.Length);
            for (int i = 0; i < v.Length; i++)
                result.m_data[i] = element(i);
            return result;
        }

        /// <summary>
        /// Elements are paired by index over a's length with no length check, so a longer b is cut
        /// short and a shorter b throws IndexOutOfRangeException; NMath throws a
        /// MismatchedSizeException when the lengths differ.
        /// </summary>
        public static FloatComplexVector operator +(FloatComplexVector a, FloatComplexVector b) { return Map(a, i => a.m_data[i] + b.m_data[i]); }

        /// <summary>Element by element.</summary>
        public static FloatComplexVector operator *(FloatComplexVector a, FloatComplexVector b) { return Map(a, i => a.m_data[i] * b.m_data[i]); }

        public static FloatComplexVector operator *(FloatComplexVector a, FloatComplex c) { return Map(a, i => a.m_data[i] * c); }

        public static FloatComplexVector operator /(FloatComplexVector a, FloatComplex c) { return Map(a, i => a.m_data[i] / c); }
    }

    public static class NMathFunctions
    {
        public const double Pi = Math.PI;

        public static FloatComplex Conj(FloatComplex c) { return new FloatComplex(c.Real, -c.Imag); }

        public static FloatComplexVector Conj(FloatComplexVector v) { return FloatComplexVector.Map(v, i => Conj(v[i])); }

        public static float Round(float value, int decimals) { return (float)Math.Round(value, decimals); }

        public static float Abs(FloatComplex c) { return (float)Math.Sqrt((double)c.Real * c.Real + (double)c.Imag * c.Imag); }

        public static float Arg(FloatComplex c) { return (float)Math.Atan2(c.Imag, c.Real); }

        public static FloatVector Real(FloatComplexVector v)
        {
            FloatVector result = new FloatVector(v.Length);
            for (int i = 0; i < v.Length; i++)
                result[i] = v[i].Real;
            return result;
        }

        public static FloatVector Imag(FloatComplexVector v)
        {
            FloatVector result = new FloatVector(v.Length);
            for (int i = 0; i < v.Length; i++)
                result[i] = v[i].Imag;
            return result;
        }

        /// <summary>Index of the largest element, the first one on a tie.</summary>
        public static int MaxIndex(FloatVector v)
        {
            int index = 0;
            for (int i = 1; i < v.Length; i++)
                if (v[i] > v[index])
                    index = i;
            return index;
        }
    }

    /// <summary>Full convolution of a kernel with data of a given length.</summary>
    public class FloatComplex1DConvolution
    {
        private readonly FloatComplexVector m_kernel;

        /// <summary>Kernel length + data length - 1.</summary>
        public int Length { get; }

        public FloatComplex1DConvolution(FloatComplexVector kernel, int dataLength)
        {
            m_kernel = new FloatComplexVector(kernel);
            Length = kernel.Length + dataLength - 1;
        }

        public FloatComplexVector Convolve(FloatComplexVector data)
        {
            FloatComplexVector result = new FloatComplexVector(Length);
            FloatComplex[] y = result.m_data, h = m_kernel.m_data, x = data.m_data;
            for (int k = 0; k < h.Length; k++)
                for (int n = 0; n < x.Length; n++)
                    y[k + n] += h[k] * x[n];
            return result;
        }

        public void Convolve(FloatComplexVector data, ref FloatComplexVector result) { result = Convolve(data); }
    }

    /// <summary>Unscaled forward transform, exponent -i.</summary>
    public class FloatComplexForward1DFFT
    {
        private readonly int m_length;

        public FloatComplexForward1DFFT(int length) { m_length = length; }

        public void FFTInPlace(FloatComplexVector data)
        {
            Complex32[] samples = new Complex32[m_length];
            for (int i = 0; i < m_length; i++)
                samples[i] = new Complex32(data[i].Real, data[i].Imag);
            Fourier.Forward(samples, FourierOptions.Matlab);
            for (int i = 0; i < m_length; i++)
                data[i] = new FloatComplex(samples[i].Real, samples[i].Imaginary);
        }
    }
}
