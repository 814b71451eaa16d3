    /*
     * Starts local Jotter services on named pipes and puts a TCP routing service in front of them,
     * with one load-balancing filter per endpoint. Each press of Enter sends a GetString call
     * through the router. The routing table is built from the hosts' endpoint descriptions, so the
     * hosts are opened first. Any other key closes the router and then the hosts.
     */
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using WcfRouting;
    using System.ServiceModel.Routing;
    
    namespace WCFRoutingPlus
    {
        internal class Program
        {
            /// <summary>
            /// This also becomes the filter's wrap point through EndpointsNumber, which holds only
            /// while each host has exactly one endpoint.
            /// </summary>
            private static int maxHostNumber = 10;
            private static void Main(string[] args)
            {
                int index = 0;
                List<ServiceHost> hostList = new List<ServiceHost>(maxHostNumber);
    
                for (int i = 0; i < maxHostNumber; i++)
                {
                    hostList.Add(new ServiceHost(typeof(Jotter)));
                }
    
                hostList.ForEach(x =>
                {
                    // The pre-increment gives addresses HostEndPoint1 to HostEndPoint10 and leaves
                    // index at 10 for the priorities below.
                    x.AddServiceEndpoint(typeof(IJotter), new NetNamedPipeBinding(), $"net.pipe://localHost/services/HostEndPoint{++index}");
                    x.Open();
                });
    
                try
                {
                    var serverEndpoints = new List<ServiceEndpoint>();
                    hostList.ForEach(x =>
                    {
                        serverEndpoints.AddRange(x.Description.Endpoints);
                    });
    
                    Console.WriteLine("Hit <ENTER> to Move Next!!");
                    Console.WriteLine("Hit <Any Other Key> to Terminate!!");
    
                    using (var routingServiceHost = new ServiceHost(typeof(RoutingService)))
                    {
                        String endpointAddress = "net.tcp://localhost:8000/router/routerendpoint";
                        routingServiceHost.AddServiceEndpoint(typeof(IRequestReplyRouter), new NetTcpBinding(), endpointAddress);
    
                        var config = new RoutingConfiguration();
                        LoadBalancerFilter.EndpointsNumber = maxHostNumber;
                        serverEndpoints.ForEach(x =>
                        {
                            // The post-decrement gives the first endpoint priority 10 and the last
                            // priority 1, so filter rank follows host order.
                            config.FilterTable.Add(new LoadBalancerFilter(), new ServiceEndpoint[] { x } , index--);
                        });
    
                        routingServiceHost.Description.Behaviors.Add(new RoutingBehavior(config));
                        routingServiceHost.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
                        routingServiceHost.Open();
    
                        // The client reaches the services only through the router's TCP address.
                        var channel = ChannelFactory<IJotter>.CreateChannel(new NetTcpBinding(), new EndpointAddress(endpointAddress));
    
                        while (Console.ReadKey().Key == ConsoleKey.Enter)
                        {
                            Console.WriteLine(channel.GetString());
                        }
    
                        routingServiceHost.Close();
                    }
                    hostList.ForEach(x => x.Close());
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    // Abort tears the hosts down without waiting on an orderly close.
                    hostList.ForEach(x => x.Abort());
                }
            }
        }
    }
