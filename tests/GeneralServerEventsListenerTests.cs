/*
 * Checks that GeneralServerEventsListener keeps exceptions thrown by ErrorEvent and
 * ProgressCallbackEvent subscribers from reaching the code that fires them.
 */
using System;
using Xunit;

namespace FA.ServiceClients.Tests
{
    public class GeneralServerEventsListenerTests
    {
        [Fact]
        public void ThrowingSubscriber_DoesNotReachTheCaller()
        {
            GeneralServerEventsListener listener = new GeneralServerEventsListener();
            listener.ErrorEvent += (tag, status) => throw new InvalidOperationException("subscriber failed");
            listener.ProgressCallbackEvent += (tag, progress) => throw new InvalidOperationException("subscriber failed");

            // The test passes just by returning; a null status is passed here.
            listener.FireError("TT-100", null);
            listener.FireProgressCallback("TT-100", new FAProgressInfo());
        }
    }
}
