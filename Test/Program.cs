/*
 * Hosts a Jotter service and a WCF RoutingService in one process, then repeatedly calls GetString
 * through a named-pipe channel addressed to the router and prints each reply until a key is
 * pressed.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Routing;
using WcfRouting;

namespace Test
{
    class Program
    {
        static void Main(string[] args)
        {
            // starting WCF services
            using (ServiceHost jotterHost = new ServiceHost(typeof(Jotter)))
            {
                jotterHost.Open();
                // The nested using blocks close the router host before the Jotter host.
                using (ServiceHost routerHost = new ServiceHost(typeof(RoutingService)))
                {
                    routerHost.Open();
                    IJotter proxy = ChannelFactory<IJotter>.CreateChannel(
                        new NetNamedPipeBinding(), new EndpointAddress("net.pipe://localhost/router"));

                    // sending messages and getting responses
                    while (!Console.KeyAvailable)
                    {
                        // Each call blocks until its reply returns; the loop only checks for a key
                        // and never reads it.
                        Console.WriteLine(proxy.GetString());
                    }
                }
            }
        }
    }
}
