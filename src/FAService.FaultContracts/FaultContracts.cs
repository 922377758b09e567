using System.Runtime.Serialization;
using FA;

namespace FAService.FaultContracts
{
    /// <summary>
    /// Base of the faults the host sends: carries the error.
    /// </summary>
    [DataContract]
    public class FAGenericFault
    {
        [DataMember]
        public ErrorInfo Error { get; set; }
    }

    /// <summary>
    /// An operation of the host failed.
    /// </summary>
    [DataContract]
    public class FAOperationFault : FAGenericFault
    {
    }

    /// <summary>
    /// The host refused to register a client.
    /// </summary>
    [DataContract]
    public class FAClientRegFault : FAGenericFault
    {
    }

    /// <summary>
    /// An operation ended because it was cancelled.
    /// </summary>
    [DataContract]
    public class FAOperationCancelledFault : FAGenericFault
    {
    }

    /// <summary>
    /// A cancel request could not be carried out.
    /// </summary>
    [DataContract]
    public class FAOperationCancelFailedFault : FAGenericFault
    {
    }

    /// <summary>
    /// A project could not be saved.
    /// </summary>
    [DataContract]
    public class FASaveProjectFault : FAGenericFault
    {
    }
}
