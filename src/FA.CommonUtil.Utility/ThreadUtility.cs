using System;

namespace FA.CommonUtil.Utility
{
    /// <summary>
    /// Runs delegates for the service clients.
    /// </summary>
    public static class ThreadUtility
    {
        /// <summary>
        /// Invokes the delegate with the given arguments on the calling thread.
        /// </summary>
        public static object FireDelegate(Delegate del, params object[] parameters)
        {
            return del.DynamicInvoke(parameters);
        }

        /// <summary>
        /// Runs the action on the calling thread while the caller waits for it.
        /// </summary>
        public static void DoEvents(Action action)
        {
            action();
        }
    }
}
