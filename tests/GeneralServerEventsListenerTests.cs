using System;
using Xunit;

namespace FA.ServiceClients.Tests
{
    public class GeneralServerEventsListenerTests
    {
        [Fact]
        public void FireError_RaisesFailedStatusCarryingTheError_EvenWithoutError()
        {
            GeneralServerEventsListener listener = new GeneralServerEventsListener();
            string raisedTag = null;
            FAOperationStatusInfo raised = null;
            listener.ErrorEvent += (tag, status) => { raisedTag = tag; raised = status; };
            ErrorInfo error = new ErrorInfo(ErrorType.General, "Device lost", "No answer", "Check the cable", "", ErrorCriticality.Critical);

            listener.FireError("TT-100", error);

            Assert.Equal("TT-100", raisedTag);
            Assert.Equal(OperationStatus.Failed, raised.Status);
            Assert.Same(error, raised.Error);

            listener.FireError("TT-101", null);

            Assert.Equal("TT-101", raisedTag);
            Assert.Equal(OperationStatus.Failed, raised.Status);
            Assert.Null(raised.Error);
        }

        [Fact]
        public void FireProgressCallback_RaisesTagAndProgress()
        {
            GeneralServerEventsListener listener = new GeneralServerEventsListener();
            object[] raised = null;
            listener.ProgressCallbackEvent += (tag, progress) => raised = new object[] { tag, progress };
            FAProgressInfo progressInfo = new FAProgressInfo { Percentage = 40, Message = "Uploading" };

            listener.FireProgressCallback("PT-7", progressInfo);

            Assert.Equal(new object[] { "PT-7", progressInfo }, raised);
        }

        [Fact]
        public void ThrowingSubscriber_DoesNotReachTheCaller()
        {
            GeneralServerEventsListener listener = new GeneralServerEventsListener();
            listener.ErrorEvent += (tag, status) => throw new InvalidOperationException("subscriber failed");
            listener.ProgressCallbackEvent += (tag, progress) => throw new InvalidOperationException("subscriber failed");

            listener.FireError("TT-100", null);
            listener.FireProgressCallback("TT-100", new FAProgressInfo());
        }
    }
}
