/*
 * Implements the contract with one shared Random instance, returning random integers and random
 * uppercase strings, and logs the endpoint address that received the string request.
 */
using System;
using System.ServiceModel;
using System.Text;

namespace WcfRouting
{
    public class Jotter : IJotter
    {
        private Random _rdm = new Random();

        [OperationBehavior]
        public int GetNumber()
        {
            return _rdm.Next();
        }

        [OperationBehavior]
        public string GetString()
        {
            // Upper bounds are exclusive, so lengths run from 7 to 13 and character codes from 65
            // to 90 (A to Z).
            int rndLength = _rdm.Next(7, 14);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < rndLength; i++)
                sb.Append((char)_rdm.Next(65, 91));

            Console.WriteLine($"Request came from : {OperationContext.Current.EndpointDispatcher.EndpointAddress.Uri}");
            return sb.ToString();
        }
    }
}
