// Stand-in for the provided-parameter part of the echo sounder host's own library, which can't
// be had here: a component registers named parameters, and the host sets and reads them through
// the component's events.
using System;
using System.Collections.Generic;

namespace Lornevia.CommonAndInterfaces.Utility.Parameter
{
    public abstract class ProvidedParameter
    {
        public abstract void SetValue(object value);
    }

    public class ValueParameter<T> : ProvidedParameter
    {
        public T Value { get; set; }

        public T GetValue() { return Value; }

        public override void SetValue(object value) { Value = (T)value; }
    }

    public class StringParameter : ValueParameter<string> { }

    public class IntParameter : ValueParameter<int>
    {
        public static implicit operator int(IntParameter parameter) { return parameter.Value; }
    }

    public class DoubleParameter : ValueParameter<double> { }

    /// <summary>An array that grows when an index at or past its end is set.</summary>
    public class ArrayParameter<T> : ProvidedParameter
    {
        private T[] m_values = new T[0];

        public int Length { get { return m_values.Length; } }

        public void Resize(int length) { Array.Resize(ref m_values, length); }

        public T this[int index]
        {
            get { return m_values[index]; }
            set
            {
                if (index >= m_values.Length)
                    Resize(index + 1);
                m_values[index] = value;
            }
        }

        /// <summary>A copy of the values.</summary>
        public T[] GetValue() { return (T[])m_values.Clone(); }

        public override void SetValue(object value) { m_values = (T[])((T[])value).Clone(); }
    }

    public class IntArrayParameter : ArrayParameter<int> { }

    public class FloatArrayParameter : ArrayParameter<float> { }
}

namespace Lornevia.CommonAndInterfaces.Utility.Parameter.Provider
{
    public class ParameterChangingEventArgs : EventArgs
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ParameterAcquisitionEventArgs : EventArgs
    {
        public enum ValueResult { ValueRead, ValueUpdated, NotAvailable }

        public string Name { get; set; }
        public object Value { get; set; }
        public ValueResult Result { get; set; } = ValueResult.NotAvailable;
    }

    /// <summary>A component whose named parameters the host sets and reads.</summary>
    public class ParameterProviderComponent
    {
        private readonly Dictionary<string, ProvidedParameter> m_parameters = new Dictionary<string, ProvidedParameter>();

        public event EventHandler<ParameterChangingEventArgs> ParameterChanging;
        public event EventHandler<ParameterAcquisitionEventArgs> ParameterAcquisition;

        protected void RegisterParameter(string name, ProvidedParameter parameter) { m_parameters[name] = parameter; }

        /// <summary>The host's set: raises ParameterChanging, then stores the value into the parameter registered under the name.</summary>
        public void SetParameter(string name, object value)
        {
            ParameterChanging?.Invoke(this, new ParameterChangingEventArgs { Name = name, Value = value });
            ProvidedParameter parameter;
            if (m_parameters.TryGetValue(name, out parameter))
                parameter.SetValue(value);
        }

        /// <summary>The host's read: raises ParameterAcquisition and hands back its Value and Result.</summary>
        public object GetParameter(string name, out ParameterAcquisitionEventArgs.ValueResult result)
        {
            ParameterAcquisitionEventArgs args = new ParameterAcquisitionEventArgs { Name = name };
            ParameterAcquisition?.Invoke(this, args);
            result = args.Result;
            return args.Value;
        }
    }
}
