/*
 * Tests two parts of the routing program in-process. One test hosts a Jotter service over the pipe
 * binding and calls it through a client channel. The other checks that LoadBalancerFilter
 * instances take messages in turn.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using WcfRouting;
using WCFRoutingPlus;
using Xunit;

public class JobTests
{
    [Fact]
    public void JotterAnswersOverPipe()
    {
        const string address = "net.pipe://localhost/tests/jotter";
        using (var host = new ServiceHost(typeof(Jotter)))
        {
            host.AddServiceEndpoint(typeof(IJotter), new NetNamedPipeBinding(), address);
            host.Open();
            var jotter = ChannelFactory<IJotter>.CreateChannel(new NetNamedPipeBinding(), new EndpointAddress(address));
            Assert.True(jotter.GetNumber() >= 0);
            // A reply must be seven to thirteen capital letters.
            Assert.Matches("^[A-Z]{7,13}$", jotter.GetString());
        }
    }

    [Fact]
    public void LoadBalancerFiltersTakeMessagesInTurn()
    {
        // EndpointsNumber is static, so it is set before the filters are built and is shared by
        // all three.
        LoadBalancerFilter.EndpointsNumber = 3;
        var filters = new[] { new LoadBalancerFilter(), new LoadBalancerFilter(), new LoadBalancerFilter() };
        var message = Message.CreateMessage(MessageVersion.Default, "GetString");
        // FindIndex asks filters in order and stops at the first match, as the router does. The
        // expected 0, 1, 2, 0 shows that the fourth message wraps back to the first filter.
        var takers = Enumerable.Range(0, 4).Select(_ => Array.FindIndex(filters, f => f.Match(message)));
        Assert.Equal(new[] { 0, 1, 2, 0 }, takers);
    }
}
