/*
 * WCF service contract with two operations, one returning an integer and one returning a string.
 */
using System.ServiceModel;

namespace WcfRouting
{
    [ServiceContract]
    public interface IJotter
    {
        [OperationContract]
        int GetNumber();

        [OperationContract]
        string GetString();
    }
}
