using System;
using System.Threading;

namespace DDMS
{
    /// <summary>
    /// The IAsyncResult that a Begin method returns when it has already run the synchronous
    /// method: it holds the answer for the matching End method and calls the callback at once.
    /// </summary>
    public class CompletedAsyncResult<T> : IAsyncResult
    {
        public readonly T Data;

        public CompletedAsyncResult(T data, AsyncCallback cb, Object state)
        {
            Data = data;
            AsyncState = state;
            if (cb != null)
                cb(this);
        }

        public static T End(IAsyncResult ar)
        {
            return ((CompletedAsyncResult<T>)ar).Data;
        }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }
    }
}
