/*
 * Declares the service contract that both the remote nodes and MetaServer implement: looking
 * objects up by ID, by type or by a field value, adding, replacing and deleting objects, and
 * adding, deleting and querying typed links between object IDs. Every operation is a Begin call,
 * which takes a callback and a state object, paired with an End call that yields the answer from
 * the IAsyncResult that Begin produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using BerserkDB;

namespace DDMS
{
    [ServiceContract]
    public interface IDDMS
    {
        //Assincrono para Demonstrar melhor a desvantagem do RMI tradicional
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginSelect(long ID, AsyncCallback cb, Object state);
        JSONObject? EndSelect(IAsyncResult ar);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginSelectByType(string type, AsyncCallback cb, Object state);
        List<JSONObject> EndSelectByType(IAsyncResult ar);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginSelectByValue(string type, string field, object value, AsyncCallback cb, Object state);
        List<JSONObject> EndSelectByValue(IAsyncResult ar);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginAddObject(object data, AsyncCallback cb, Object state);
        long? EndAddObject(IAsyncResult ar);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginDeleteObject(long ID, AsyncCallback cb, Object state);
        bool EndDeleteObject(IAsyncResult ar);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginSet(long ID, object data, AsyncCallback cb, Object state);
        bool EndSet(IAsyncResult ar);

        /// <summary>
        /// A link is named by three longs: source ID, target ID and link type.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginAddLink(long from, long to, long type, AsyncCallback cb, Object state);
        bool EndAddLink(IAsyncResult ar);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginDeleteLink(long from, long to, long type, AsyncCallback cb, Object state);
        bool EndDeleteLink(IAsyncResult ar);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginSelectSourceObjectByLinkType(long type, AsyncCallback cb, Object state);
        List<JSONObject> EndSelectSourceObjectByLinkType(IAsyncResult ar);

    }
}
