// Stand-in for the interop interfaces of the echo sounder host's own library, which can't be had
// here: only the members the channel component calls or implements.
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;

namespace Lornevia.CommonAndInterfaces.Interop.ProcessingManagement
{
    /// <summary>Receives the buffers of an open subscription.</summary>
    public interface IProcessedDataSubscriber
    {
        void NotifyDataChanged(int lCookie, int nBufLength, byte[] pBuf);
    }

    /// <summary>A data server: a subscription is named by a string and answered with a non-zero cookie.</summary>
    public interface IProcessedDataPublisher
    {
        void OpenSubscription(string subscription, IProcessedDataSubscriber subscriber, ref int cookie);
        void CloseDataSubscription(int cookie);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.Object
{
    public interface IObjectRunControl
    {
        void LoadConfiguration(object pUnkConfigManager);
        void Start();
        void Stop();
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.Parameter2
{
    /// <summary>The parameter server as a proxy set sees it: values by path, and change notices to subscribed sets.</summary>
    public interface IParameterServerDN
    {
        /// <summary>The value held under the path, or null.</summary>
        object GetValue(string path);
        void Subscribe(ParameterProxySet subscriber);
        void Unsubscribe(ParameterProxySet subscriber);
    }
}
