using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.Threading;

namespace FA.CommonUtil
{
    /// <summary>
    /// Stands in front of a client channel and lets one service call through at a time. Mono's
    /// duplex channel hands each reply to the oldest waiting call and loses a reply when a call
    /// starts before the previous one has ended, so a Begin call holds the channel until its End
    /// call has returned (or, when nothing ends it, until its completion callback has run), and a
    /// synchronous call until it returns. A completion callback may thus call the channel again
    /// after its End call. Members that are not service operations (State, Close, ...) pass
    /// straight through.
    /// </summary>
    internal class OneCallAtATimeProxy : RealProxy, IRemotingTypeInfo
    {
        private readonly object mChannel;
        private readonly SemaphoreSlim mGate = new SemaphoreSlim(1, 1);
        private readonly ConditionalWeakTable<IAsyncResult, GateHold> mHolds = new ConditionalWeakTable<IAsyncResult, GateHold>();

        private OneCallAtATimeProxy(object channel, Type contractType)
            : base(contractType)
        {
            mChannel = channel;
        }

        /// <summary>
        /// Returns an object that casts to every type the channel casts to.
        /// </summary>
        public static object Create(object channel, Type contractType)
        {
            return new OneCallAtATimeProxy(channel, contractType).GetTransparentProxy();
        }

        /// <summary>
        /// Name of the type the proxy stands for (part of IRemotingTypeInfo, not used).
        /// </summary>
        public string TypeName { get; set; }

        /// <summary>
        /// True for every type the channel is an instance of.
        /// </summary>
        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.IsInstanceOfType(mChannel);
        }

        /// <summary>
        /// Calls the member on the channel, a service operation only when the channel is free.
        /// </summary>
        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            MethodInfo method = (MethodInfo)call.MethodBase;
            object[] args = call.Args;
            try
            {
                object result;
                if (!method.DeclaringType.IsDefined(typeof(ServiceContractAttribute), false))
                {
                    result = method.Invoke(mChannel, args);
                }
                else if (IsEndCall(method))
                {
                    GateHold hold;
                    mHolds.TryGetValue((IAsyncResult)args[args.Length - 1], out hold);
                    try
                    {
                        result = method.Invoke(mChannel, args);
                    }
                    finally
                    {
                        if (hold != null)
                        {
                            hold.Release();
                        }
                    }
                }
                else if (IsBeginCall(method))
                {
                    mGate.Wait();
                    GateHold hold = new GateHold(mGate);
                    AsyncCallback callback = (AsyncCallback)args[args.Length - 2];
                    args[args.Length - 2] = new AsyncCallback(asyncResult =>
                    {
                        mHolds.GetValue(asyncResult, key => hold);
                        try
                        {
                            if (callback != null)
                            {
                                callback(asyncResult);
                            }
                        }
                        finally
                        {
                            hold.Release();
                        }
                    });
                    try
                    {
                        result = method.Invoke(mChannel, args);
                        mHolds.GetValue((IAsyncResult)result, key => hold);
                    }
                    catch
                    {
                        hold.Release();
                        throw;
                    }
                }
                else
                {
                    mGate.Wait();
                    try
                    {
                        result = method.Invoke(mChannel, args);
                    }
                    finally
                    {
                        mGate.Release();
                    }
                }
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException e)
            {
                return new ReturnMessage(e.InnerException, call);
            }
        }

        /// <summary>
        /// The gate taken by one Begin call, released exactly once.
        /// </summary>
        private sealed class GateHold
        {
            private readonly SemaphoreSlim mGate;
            private int mReleased;

            public GateHold(SemaphoreSlim gate)
            {
                mGate = gate;
            }

            public void Release()
            {
                if (Interlocked.Exchange(ref mReleased, 1) == 0)
                {
                    mGate.Release();
                }
            }
        }

        private static bool IsBeginCall(MethodInfo method)
        {
            ParameterInfo[] parameters = method.GetParameters();
            return method.Name.StartsWith("Begin", StringComparison.Ordinal) && parameters.Length >= 2
                && parameters[parameters.Length - 2].ParameterType == typeof(AsyncCallback);
        }

        private static bool IsEndCall(MethodInfo method)
        {
            ParameterInfo[] parameters = method.GetParameters();
            return method.Name.StartsWith("End", StringComparison.Ordinal) && parameters.Length >= 1
                && parameters[parameters.Length - 1].ParameterType == typeof(IAsyncResult);
        }
    }
}
