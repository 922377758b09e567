// Stand-in for the FAService host: how it answers Begin/End operations.
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace FAServiceHost.Hosting
{
    /// <summary>
    /// Runs the work of a Begin operation at once and keeps its result or failure for End. Mono's
    /// dispatcher calls End right after Begin on the same thread, so an operation holds its session
    /// channel until it has finished in any case.
    /// </summary>
    internal sealed class CompletedResult : IAsyncResult
    {
        private readonly object mResult;
        private readonly Exception mError;

        private CompletedResult(object asyncState, object result, Exception error)
        {
            AsyncState = asyncState;
            mResult = result;
            mError = error;
        }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle
        {
            get { return new ManualResetEvent(true); }
        }

        public bool CompletedSynchronously
        {
            get { return true; }
        }

        public bool IsCompleted
        {
            get { return true; }
        }

        public static IAsyncResult Run(Func<object> work, AsyncCallback callback, object asyncState)
        {
            object result = null;
            Exception error = null;
            try
            {
                result = work();
            }
            catch (Exception e)
            {
                error = e;
            }
            CompletedResult completed = new CompletedResult(asyncState, result, error);
            if (callback != null)
            {
                callback(completed);
            }
            return completed;
        }

        public static IAsyncResult Run(Action work, AsyncCallback callback, object asyncState)
        {
            return Run(() => { work(); return null; }, callback, asyncState);
        }

        public static T End<T>(IAsyncResult asyncResult)
        {
            CompletedResult completed = (CompletedResult)asyncResult;
            if (completed.mError != null)
            {
                ExceptionDispatchInfo.Capture(completed.mError).Throw();
            }
            return (T)completed.mResult;
        }

        public static void End(IAsyncResult asyncResult)
        {
            End<object>(asyncResult);
        }
    }
}
