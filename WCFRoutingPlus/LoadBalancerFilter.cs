    /*
     * Picks which of a row of routing filters accepts each message, using counters shared by every
     * instance. All calls to Match(Message) form one sequence of growing runs of rejections, each
     * followed by a single acceptance. The sequence restarts once the turn reaches the endpoint
     * count.
     */
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Channels;
    
    namespace WCFRoutingPlus
    {
        internal class LoadBalancerFilter : MessageFilter
        {
            /// <summary>
            /// These are static, so the turn belongs to the whole filter table rather than to any
            /// one filter.
            /// </summary>
            private static int _numberOfRejections = 0;
            private static int _index = 0;
            private static int _numberOfEndpoints;
     
            public static int EndpointsNumber
            {
                set { _numberOfEndpoints = value; }
            }
    
            public override bool Match(Message message)
            {
                var isMatch = true;
                // Rejects one filter for each step _index has advanced, then accepts and moves the
                // turn on.
                if (_numberOfRejections >= _index)
                {
                    isMatch = true;
                    _index++;
                    _numberOfRejections = 0;
                }
                else
                {
                    isMatch = false;
                    _numberOfRejections++;
                }
                // With 10 endpoints, the acceptance that raises _index to 10 resets it to 0 here,
                // so the very next call accepts at once.
                if (_index >= _numberOfEndpoints)
                    _index = 0;
                return isMatch;
            }
            /// <summary>
            /// Buffered matching ignores the turn and accepts every time.
            /// </summary>
            public override bool Match(MessageBuffer buffer)
            {
                return true;
            }
        }
    }
