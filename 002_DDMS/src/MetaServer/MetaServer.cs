/*
 * Fans IDDMS calls out to a list of remote nodes reached over HTTP and merges their answers, while
 * itself implementing IDDMS so it can be hosted as one more service. Reads, deletes, updates and
 * link calls go to every node at once. A Worker per node receives that node's callback, the caller
 * spins until every Worker has set hasReturned, and then the Data values are combined. Adding an
 * object goes to a single node, chosen round robin through writeTo. The Begin/End members wrap the
 * blocking methods so the class satisfies the asynchronous contract.
 */
using DDMS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using BerserkDB;

namespace MetaServer
{
    public class MetaServer : IDDMS
    {
        /// <summary>
        /// Channels to the nodes; in every fan-out call, index i here matches workers[i]. The
        /// constructor puts exactly one channel in the list.
        /// </summary>
        readonly List<IDDMS> nodes;
        /// <summary>
        /// Index of the node the next AddObject writes to. It wraps to 0 once it reaches
        /// nodes.Count, so with three nodes the writes go to 0, 1, 2, 0 and so on.
        /// </summary>
        int writeTo = 0;
        /// <summary>
        /// Base addresses of the nodes, without the "/DDMS" path that the channel endpoint adds;
        /// the constructor's single entry matches the single channel.
        /// </summary>
        public List<string> nodesAddresses;

        public MetaServer(string serverIP, int port)
        {
            nodes = new List<IDDMS>();
            ChannelFactory<IDDMS> channelFactory = new ChannelFactory<IDDMS>(new BasicHttpBinding());
            nodes.Add(channelFactory.CreateChannel(new EndpointAddress(String.Format("http://{0}:{1}/DDMS",serverIP,port))));
            nodesAddresses = new List<string>() { String.Format("http://{0}:{1}", serverIP, port) };
        }

        public JSONObject? Select(long ID)
        {
            List<Worker> workers = new List<Worker>();

            for (int i = 0; i < nodes.Count; i++)
                workers.Add(new Worker());

            // All Workers exist before any Begin call, so a callback that fires at once still
            // finds its Worker. Passing nodes[i] as state lets the Worker cast AsyncState back to
            // the channel and call the matching End.
            for (int i = 0; i < nodes.Count; i++)
                nodes[i].BeginSelect(ID, workers[i].EndSelect, nodes[i]);

            int finished_works = 0;
            JSONObject? response = null;

            // The count is rebuilt from zero on each pass because nodes finish in any order. With
            // no nodes the loop never runs and null is returned.
            while (finished_works < nodes.Count)
            {
                finished_works = 0;
                foreach (Worker w in workers)
                {
                    if (w.hasReturned)
                    {
                        finished_works++;
                        // Every pass overwrites response, so the value kept comes from the last
                        // node in list order with a non-null answer: answers X then null give X,
                        // and X then Y give Y.
                        if (w.Data != null)             //se há retornos diferentes não vão ficar consistentes!!!
                            response = (JSONObject?)w.Data;

                    }
                }
            }

            return response;
        }

        public List<JSONObject> SelectByType(string type)
        {
            List<Worker> workers = new List<Worker>();

            for (int i = 0; i < nodes.Count; i++)
                workers.Add(new Worker());

            for (int i = 0; i < nodes.Count; i++)
                nodes[i].BeginSelectByType(type, workers[i].EndSelectByType, nodes[i]);

            int finished_works = 0;
            List<JSONObject> response = new List<JSONObject>();

            // Merging waits until every node has answered, so the lists are read only after all
            // callbacks have stored them.
            while (finished_works < nodes.Count)
            {
                finished_works = 0;
                foreach (Worker w in workers)
                {
                    if (w.hasReturned)
                    {
                        finished_works++;
                    }
                }
            }

            // Failed nodes leave Data null and are skipped. The others are appended in node order,
            // and an object returned by two nodes appears twice.
            foreach (Worker w in workers)
            {
                if (w.Data != null)             //se há retornos diferentes não vão ficar consistentes!!!
                    response.AddRange((List<JSONObject>)w.Data);
            }

            return response;
        }

        /// <summary>
        /// Same fan-out and merge as SelectByType; the field name and value go to every node
        /// unchanged.
        /// </summary>
        public List<JSONObject> SelectByValue(string type, string field, object value)
        {
            List<Worker> workers = new List<Worker>();

            for (int i = 0; i < nodes.Count; i++)
                workers.Add(new Worker());

            for (int i = 0; i < nodes.Count; i++)
                nodes[i].BeginSelectByValue(type, field, value, workers[i].EndSelectByValue, nodes[i]);

            int finished_works = 0;
            List<JSONObject> response = new List<JSONObject>();

            while (finished_works < nodes.Count)
            {
                finished_works = 0;
                foreach (Worker w in workers)
                {
                    if (w.hasReturned)
                    {
                        finished_works++;
                    }
                }
            }

            foreach (Worker w in workers)
            {
                if (w.Data != null)             //se há retornos diferentes não vão ficar consistentes!!!
                    response.AddRange((List<JSONObject>)w.Data);
            }

            return response;
        }

        public long? AddObject(object data)
        {
            Worker worker;

            // The wrap happens before the index is used, so between calls writeTo may equal
            // nodes.Count.
            if (writeTo == nodes.Count)
                writeTo = 0;

            worker = new Worker();
            nodes[writeTo].BeginAddObject(data, worker.EndAddObject, nodes[writeTo]);

            // The wait has no limit here. It ends when the callback runs, on success or failure,
            // because Worker sets hasReturned either way.
            while(!worker.hasReturned)
            {
            }

            // The index advances only after the answer arrives, even when the node failed, so a
            // failing node still gets its turn skipped next time.
            writeTo++;

            // This is null when that node's EndAddObject returned null or the call failed.
            return (long?)worker.Data;
        }

        /// <summary>
        /// AddObject stores each object on one node only, so the ID is sent to every node and any
        /// one of them may hold it.
        /// </summary>
        public bool DeleteObject(long ID)
        {
            List<Worker> workers = new List<Worker>();
            
            for (int i = 0; i < nodes.Count; i++)
                workers.Add(new Worker());

            for (int i = 0; i < nodes.Count; i++)
                nodes[i].BeginDeleteObject(ID, workers[i].EndDeleteObject, nodes[i]);

            int finished_works = 0;
            bool response = false;

            while(finished_works < nodes.Count)
            {
                finished_works = 0;
                foreach (Worker w in workers)
                {
                    if (w.hasReturned)
                    {
                        finished_works++;
                        // This becomes true once any node answers true. It never goes back to
                        // false.
                        if ((bool?)w.Data == true)             //se há retornos diferentes não vão ficar consistentes!!!
                            response = true;

                    }
                }
            }

            return response;
        }

        public bool Set(long ID, object data)
        {
            List<Worker> workers = new List<Worker>();

            for (int i = 0; i < nodes.Count; i++)
                workers.Add(new Worker());

            for (int i = 0; i < nodes.Count; i++)
                nodes[i].BeginSet(ID, data, workers[i].EndSet, nodes[i]);

            int finished_works = 0;
            bool response = false;

            while (finished_works < nodes.Count)
            {
                finished_works = 0;
                foreach (Worker w in workers)
                {
                    if (w.hasReturned)
                    {
                        finished_works++;
                        // A failed node leaves Data null, and (bool?)null == true is false, so it
                        // counts as not updated; Set is true when at least one node reports true.
                        if ((bool?)w.Data == true)             //se há retornos diferentes não vão ficar consistentes!!!
                            response = true;

                    }
                }
            }

            return response;
        }

        public bool AddLink(long from, long to, long type)
        {
            // One Worker per node, in the same order as nodes, so workers[i] receives the answer
            // from nodes[i].
            List<Worker> workers = nodes.Select(n => new Worker()).ToList();
            for (int i = 0; i < nodes.Count; i++)
                nodes[i].BeginAddLink(from, to, type, workers[i].EndAddLink, nodes[i]);
            return AnyTrue(workers);
        }

        public bool DeleteLink(long from, long to, long type)
        {
            List<Worker> workers = nodes.Select(n => new Worker()).ToList();
            for (int i = 0; i < nodes.Count; i++)
                nodes[i].BeginDeleteLink(from, to, type, workers[i].EndDeleteLink, nodes[i]);
            return AnyTrue(workers);
        }

        public List<JSONObject> SelectSourceObjectByLinkType(long type)
        {
            List<Worker> workers = nodes.Select(n => new Worker()).ToList();
            for (int i = 0; i < nodes.Count; i++)
                nodes[i].BeginSelectSourceObjectByLinkType(type, workers[i].EndSelectSourceObjectByLinkType, nodes[i]);
            return Joined(workers);
        }

        /// <summary>
        /// Waits, as DeleteObject does, until every node has answered; true when some node
        /// answered true.
        /// </summary>
        static bool AnyTrue(List<Worker> workers)
        {
            // With an empty list the loop exits at once and the method returns false.
            while (workers.Any(w => !w.hasReturned))
            {
            }
            // Null Data from a failed node compares false here, as it does in DeleteObject.
            return workers.Any(w => (bool?)w.Data == true);
        }

        /// <summary>
        /// Waits, as SelectByType does, until every node has answered; the lists are joined in node
        /// order.
        /// </summary>
        static List<JSONObject> Joined(List<Worker> workers)
        {
            while (workers.Any(w => !w.hasReturned))
            {
            }
            // Example: nodes answering [a], a failure and [b, c] give [a, b, c].
            return workers.Where(w => w.Data != null).SelectMany(w => (List<JSONObject>)w.Data).ToList();
        }

        // Each Begin runs the synchronous method above and returns its answer already completed.
        public IAsyncResult BeginSelect(long ID, AsyncCallback cb, Object state) { return new CompletedAsyncResult<JSONObject?>(Select(ID), cb, state); }
        public JSONObject? EndSelect(IAsyncResult ar) { return CompletedAsyncResult<JSONObject?>.End(ar); }
        /// <summary>
        /// Each Begin's argument is evaluated first, so the blocking method finishes, after waiting
        /// on every node it contacts, before Begin returns to its caller.
        /// </summary>
        public IAsyncResult BeginSelectByType(string type, AsyncCallback cb, Object state) { return new CompletedAsyncResult<List<JSONObject>>(SelectByType(type), cb, state); }
        public List<JSONObject> EndSelectByType(IAsyncResult ar) { return CompletedAsyncResult<List<JSONObject>>.End(ar); }
        public IAsyncResult BeginSelectByValue(string type, string field, object value, AsyncCallback cb, Object state) { return new CompletedAsyncResult<List<JSONObject>>(SelectByValue(type, field, value), cb, state); }
        public List<JSONObject> EndSelectByValue(IAsyncResult ar) { return CompletedAsyncResult<List<JSONObject>>.End(ar); }
        public IAsyncResult BeginAddObject(object data, AsyncCallback cb, Object state) { return new CompletedAsyncResult<long?>(AddObject(data), cb, state); }
        public long? EndAddObject(IAsyncResult ar) { return CompletedAsyncResult<long?>.End(ar); }
        public IAsyncResult BeginDeleteObject(long ID, AsyncCallback cb, Object state) { return new CompletedAsyncResult<bool>(DeleteObject(ID), cb, state); }
        public bool EndDeleteObject(IAsyncResult ar) { return CompletedAsyncResult<bool>.End(ar); }
        public IAsyncResult BeginSet(long ID, object data, AsyncCallback cb, Object state) { return new CompletedAsyncResult<bool>(Set(ID, data), cb, state); }
        public bool EndSet(IAsyncResult ar) { return CompletedAsyncResult<bool>.End(ar); }
        public IAsyncResult BeginAddLink(long from, long to, long type, AsyncCallback cb, Object state) { return new CompletedAsyncResult<bool>(AddLink(from, to, type), cb, state); }
        public bool EndAddLink(IAsyncResult ar) { return CompletedAsyncResult<bool>.End(ar); }
        public IAsyncResult BeginDeleteLink(long from, long to, long type, AsyncCallback cb, Object state) { return new CompletedAsyncResult<bool>(DeleteLink(from, to, type), cb, state); }
        public bool EndDeleteLink(IAsyncResult ar) { return CompletedAsyncResult<bool>.End(ar); }
        public IAsyncResult BeginSelectSourceObjectByLinkType(long type, AsyncCallback cb, Object state) { return new CompletedAsyncResult<List<JSONObject>>(SelectSourceObjectByLinkType(type), cb, state); }
        public List<JSONObject> EndSelectSourceObjectByLinkType(IAsyncResult ar) { return CompletedAsyncResult<List<JSONObject>>.End(ar); }
    }

    /// <summary>
    /// Receives one node's completion callback for one call and holds the answer until the
    /// MetaServer loop reads it. A Worker is never reset, so each call creates new ones.
    /// </summary>
    class Worker
    {
        /// <summary>
        /// Whatever End returned, boxed; the MetaServer casts it back to the type its operation
        /// expects. It stays null when the call failed or the node itself answered null.
        /// </summary>
        public object Data;
        /// <summary>
        /// Volatile so the spinning loops on the calling thread see the change. Data is assigned
        /// before it, so a reader that sees true also sees the answer.
        /// </summary>
        public volatile bool hasReturned;

        /// <summary>
        /// Keeps the node's answer, or leaves Data null when the call failed (a fault, a timeout,
        /// a node that is down), and then sets hasReturned.
        /// </summary>
        void Answer(Func<object> end)
        {
            try
            {
                // The End call rethrows any fault from the remote call, so catching it here keeps
                // hasReturned from staying false.
                Data = end();
            }
            catch (Exception)
            {
            }
            hasReturned = true;
        }

        public void EndSelect(IAsyncResult ar)
        {
            // AsyncState is the channel passed as state to Begin, so the End called on that same
            // channel completes this call.
            Answer(() => ((IDDMS)ar.AsyncState).EndSelect(ar));
        }

        public void EndSelectByType(IAsyncResult ar)
        {
            Answer(() => ((IDDMS)ar.AsyncState).EndSelectByType(ar));
        }

        public void EndSelectByValue(IAsyncResult ar)
        {
            Answer(() => ((IDDMS)ar.AsyncState).EndSelectByValue(ar));
        }

        public void EndAddObject(IAsyncResult ar)
        {
            Answer(() => ((IDDMS)ar.AsyncState).EndAddObject(ar));
        }

        public void EndDeleteObject(IAsyncResult ar)
        {
            Answer(() => ((IDDMS)ar.AsyncState).EndDeleteObject(ar));
        }

        public void EndSet(IAsyncResult ar)
        {
            Answer(() => ((IDDMS)ar.AsyncState).EndSet(ar));
        }

        public void EndAddLink(IAsyncResult ar)
        {
            Answer(() => ((IDDMS)ar.AsyncState).EndAddLink(ar));
        }

        public void EndDeleteLink(IAsyncResult ar)
        {
            Answer(() => ((IDDMS)ar.AsyncState).EndDeleteLink(ar));
        }

        /// <summary>
        /// Like the other End handlers, this must be passed as the callback to the Begin of the
        /// same name, with the channel as state.
        /// </summary>
        public void EndSelectSourceObjectByLinkType(IAsyncResult ar)
        {
            Answer(() => ((IDDMS)ar.AsyncState).EndSelectSourceObjectByLinkType(ar));
        }
    }
}
