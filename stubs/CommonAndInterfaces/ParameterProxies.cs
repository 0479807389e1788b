// Stand-in for the parameter-user part of the echo sounder host's own library, which can't be had
// here: local proxies of parameter server values, gathered in a set that subscribes to the server.
using System;
using System.Collections.Generic;
using System.Globalization;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;

namespace Lornevia.CommonAndInterfaces.Utility.Parameter.User
{
    public abstract class ParameterProxy
    {
        internal ParameterProxySet Set;

        public string Path { get; set; }

        public ParameterProxy Initialize(string path)
        {
            Path = path;
            return this;
        }

        /// <summary>Asks the server for the value; the answer comes once the set is subscribed.</summary>
        public void PollValue() { Set.Poll(this); }

        /// <summary>A value from the server.</summary>
        internal abstract void Receive(object value);
    }

    public class ParameterProxy<T> : ParameterProxy
    {
        public class ValueChangeEventArgs : EventArgs
        {
            /// <summary>The new value, boxed.</summary>
            public object parameterValue;
        }

        private T m_value;

        public event EventHandler<ValueChangeEventArgs> ValueChangeEvent;

        public T GetValue() { return m_value; }

        /// <summary>Sets the local value only.</summary>
        public void SetValue(T value) { m_value = value; }

        internal override void Receive(object value)
        {
            m_value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            ValueChangeEvent?.Invoke(this, new ValueChangeEventArgs { parameterValue = m_value });
        }
    }

    public class DoubleParameterProxy : ParameterProxy<double> { }

    public class IntParameterProxy : ParameterProxy<int> { }

    /// <summary>
    /// Proxies on one parameter server. Polls wait until the set is subscribed, so that the
    /// proxies' handlers are joined before the answers arrive; after that, changes on the server
    /// reach the proxies of their path.
    /// </summary>
    public class ParameterProxySet
    {
        private IParameterServerDN m_server;
        private readonly List<ParameterProxy> m_polled = new List<ParameterProxy>();
        private bool m_subscribed;

        /// <summary>Null until the set is initialized on a server.</summary>
        public List<ParameterProxy> Parameters { get; private set; }

        public void Initialize(IParameterServerDN server)
        {
            m_server = server;
            Parameters = new List<ParameterProxy>();
        }

        public void Add(ParameterProxy proxy)
        {
            Parameters.Add(proxy);
            proxy.Set = this;
        }

        internal void Poll(ParameterProxy proxy)
        {
            m_polled.Add(proxy);
            if (m_subscribed)
                AnswerPolls();
        }

        public void Subscribe(string applicationPrefix)
        {
            m_server.Subscribe(this);
            m_subscribed = true;
            AnswerPolls();
        }

        private void AnswerPolls()
        {
            ParameterProxy[] polled = m_polled.ToArray();
            m_polled.Clear();
            foreach (ParameterProxy proxy in polled)
            {
                object value = m_server.GetValue(proxy.Path);
                if (value != null)
                    proxy.Receive(value);
            }
        }

        /// <summary>The server's notice of a changed value.</summary>
        public void ValueChanged(string path, object value)
        {
            foreach (ParameterProxy proxy in Parameters.ToArray())
                if (proxy.Path == path)
                    proxy.Receive(value);
        }

        public void Unsubscribe()
        {
            m_server.Unsubscribe(this);
            m_subscribed = false;
        }

        public void Terminate()
        {
            Parameters = null;
            m_server = null;
        }
    }
}
