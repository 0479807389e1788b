// Stand-in for the echo sounder host's sample-data server: hands each buffer published for a
// channel to the open subscriptions whose string names that ChannelID.
using System;
using System.Collections.Generic;
using System.Linq;
using Lornevia.CommonAndInterfaces.Interop.ProcessingManagement;

namespace Lornevia.EchoSounderHost
{
    public class SampleDataServer : IProcessedDataPublisher
    {
        private readonly Dictionary<int, Tuple<string, IProcessedDataSubscriber>> m_subscriptions = new Dictionary<int, Tuple<string, IProcessedDataSubscriber>>();
        private int m_lastCookie;

        public void OpenSubscription(string subscription, IProcessedDataSubscriber subscriber, ref int cookie)
        {
            cookie = ++m_lastCookie;
            m_subscriptions[cookie] = Tuple.Create(subscription, subscriber);
        }

        public void CloseDataSubscription(int cookie) { m_subscriptions.Remove(cookie); }

        public void Publish(string channelId, byte[] buffer)
        {
            foreach (KeyValuePair<int, Tuple<string, IProcessedDataSubscriber>> subscription in m_subscriptions.ToArray())
                if (subscription.Value.Item1.Split(',').Contains("ChannelID=" + channelId))
                    subscription.Value.Item2.NotifyDataChanged(subscription.Key, buffer.Length, buffer);
        }
    }
}
