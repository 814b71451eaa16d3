// Stand-in for WCF's named-pipe transport. Mono's cannot open a buffered pipe client and drops
// streamed pipe connections, so each pipe path is carried here over a loopback TCP port of its own.
// Pipes reach only endpoints of the same process.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;

public class NetNamedPipeBinding : CustomBinding
{
    /// <summary>
    /// WCF's NetNamedPipeBinding secures its transport by default, but this binding adds no
    /// security element.
    /// </summary>
    public NetNamedPipeBinding() : base(new BinaryMessageEncodingBindingElement(), new PipeTransportBindingElement()) { }
}

public class PipeTransportBindingElement : TcpTransportBindingElement
{
    private static readonly ConcurrentDictionary<string, int> _ports = new ConcurrentDictionary<string, int>();

    /// <summary>
    /// Settings changed on this element are not carried to its clone, whereas WCF's transport
    /// elements copy their settings when cloned.
    /// </summary>
    public override BindingElement Clone() => new PipeTransportBindingElement();

    public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string path = context.ListenUriBaseAddress.AbsolutePath;
        _ports[path] = port;
        context.ListenUriBaseAddress = TcpUri(path, port);
        context.ListenUriRelativeAddress = "";
        return base.BuildChannelListener<TChannel>(context);
    }

    public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
    {
        return new PipeChannelFactory<TChannel>(base.BuildChannelFactory<TChannel>(context));
    }

    private static Uri TcpUri(string path, int port) => new Uri($"net.tcp://localhost:{port}{path}");

    private class PipeChannelFactory<TChannel> : ChannelFactoryBase<TChannel>
    {
        private readonly IChannelFactory<TChannel> _inner;

        public PipeChannelFactory(IChannelFactory<TChannel> inner) { _inner = inner; }

        protected override TChannel OnCreateChannel(EndpointAddress address, Uri via)
        {
            int port;
            var pipe = via ?? address.Uri;
            if (!_ports.TryGetValue(pipe.AbsolutePath, out port))
                throw new EndpointNotFoundException($"No pipe listens at {pipe}.");
            return _inner.CreateChannel(address, TcpUri(pipe.AbsolutePath, port));
        }

        protected override void OnOpen(TimeSpan timeout) => _inner.Open(timeout);
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => _inner.BeginOpen(timeout, callback, state);
        protected override void OnEndOpen(IAsyncResult result) => _inner.EndOpen(result);
    }
}

/// <summary>Lets App.config name the pipe transport in a customBinding.</summary>
public class PipeTransportElement : BindingElementExtensionElement
{
    public override Type BindingElementType => typeof(PipeTransportBindingElement);

    protected override BindingElement CreateBindingElement() => new PipeTransportBindingElement();
}
