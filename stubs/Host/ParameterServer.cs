// Stand-in for the echo sounder host's parameter server: holds values by path, answers polls and
// tells subscribed proxy sets of each change.
using System.Collections.Generic;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;

namespace Lornevia.EchoSounderHost
{
    public class ParameterServer : IParameterServerDN
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly List<ParameterProxySet> m_subscribers = new List<ParameterProxySet>();

        public object GetValue(string path)
        {
            object value;
            return m_values.TryGetValue(path, out value) ? value : null;
        }

        /// <summary>Stores the value, as an operator's change reaches the server, and tells every subscribed set.</summary>
        public void SetValue(string path, object value)
        {
            m_values[path] = value;
            foreach (ParameterProxySet subscriber in m_subscribers.ToArray())
                subscriber.ValueChanged(path, value);
        }

        public void Subscribe(ParameterProxySet subscriber)
        {
            if (!m_subscribers.Contains(subscriber))
                m_subscribers.Add(subscriber);
        }

        public void Unsubscribe(ParameterProxySet subscriber) { m_subscribers.Remove(subscriber); }
    }
}
