// Stand-in for System.ServiceModel.Routing. Mono's RoutingService calls its targets through the
// endpoint's own contract, ignores filter priorities and keeps its first target for good, so it
// cannot route here. This one forwards each request to the endpoint of the first filter that
// matches, checked from the highest priority down.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace System.ServiceModel.Routing
{
    [ServiceContract]
    public interface IRequestReplyRouter
    {
        [OperationContract(Action = "*", ReplyAction = "*")]
        Message ProcessRequest(Message message);
    }

    public class RoutingConfiguration
    {
        public MessageFilterTable<IEnumerable<ServiceEndpoint>> FilterTable { get; set; } = new MessageFilterTable<IEnumerable<ServiceEndpoint>>();
    }

    public class RoutingBehavior : IServiceBehavior
    {
        internal RoutingConfiguration Configuration { get; }

        public RoutingBehavior(RoutingConfiguration routingConfiguration) { Configuration = routingConfiguration; }

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }
        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host) { }
        public void Validate(ServiceDescription description, ServiceHostBase host) { }
    }

    public class RoutingService : IRequestReplyRouter
    {
        // One channel per target, kept open: Mono's TCP listener can miss a connection that comes
        // in while it starts its next accept, so a new connection for every request would hang.
        private static readonly ConcurrentDictionary<ServiceEndpoint, IRequestReplyRouter> _targets = new ConcurrentDictionary<ServiceEndpoint, IRequestReplyRouter>();

        public Message ProcessRequest(Message message)
        {
            var table = OperationContext.Current.Host.Description.Behaviors.Find<RoutingBehavior>().Configuration.FilterTable;
            // Where stops at the first match, as LoadBalancerFilter needs: FirstOrDefault(predicate)
            // on a sorted sequence would try every filter.
            var filter = table.Keys.OrderByDescending(table.GetPriority).Where(f => f.Match(message)).FirstOrDefault();
            if (filter == null)
                throw new EndpointNotFoundException($"No filter matches {message.Headers.To}.");
            var endpoint = table[filter].First();
            message.Headers.To = endpoint.Address.Uri;
            return _targets.GetOrAdd(endpoint, e => new ChannelFactory<IRequestReplyRouter>(e.Binding, e.Address).CreateChannel()).ProcessRequest(message);
        }
    }
}

namespace System.ServiceModel.Routing.Configuration
{
    /// <summary>Builds the RoutingBehavior of App.config's routing filter table.</summary>
    public class RoutingExtensionElement : BehaviorExtensionElement
    {
        public override Type BehaviorType => typeof(RoutingBehavior);

        [System.Configuration.ConfigurationProperty("filterTableName")]
        public string FilterTableName => (string)this["filterTableName"];

        protected override object CreateBehavior()
        {
            // Mono's reader of the <routing> section; its assembly is not referenced, since its
            // type names are the ones this file stands in for.
            var section = Type.GetType("System.ServiceModel.Routing.Configuration.RoutingSection, System.ServiceModel.Routing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35", true);
            var table = section.GetMethod("CreateFilterTable").Invoke(null, new object[] { FilterTableName });
            return new RoutingBehavior(new RoutingConfiguration { FilterTable = (MessageFilterTable<IEnumerable<ServiceEndpoint>>)table });
        }
    }
}
