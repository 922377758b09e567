// Stand-in for part of the FDT .NET common components (outside code, not served by any registry):
// only the members the service clients, the host stand-in and the tests use.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Fdt.Dtm.Functions
{
    /// <summary>
    /// The functions a DTM offers.
    /// </summary>
    [DataContract]
    public class FunctionInfo
    {
        [DataMember]
        public List<FunctionItem> Functions { get; set; }
    }

    /// <summary>
    /// One function of a DTM.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ExecutableFunction))]
    [KnownType(typeof(UiFunction))]
    public class FunctionItem
    {
        [DataMember]
        public int FunctionId { get; set; }

        [DataMember]
        public string Label { get; set; }
    }

    /// <summary>
    /// A function that can be executed, such as a command.
    /// </summary>
    [DataContract]
    public class ExecutableFunction : FunctionItem
    {
    }

    /// <summary>
    /// A function that shows a user interface.
    /// </summary>
    [DataContract]
    public class UiFunction : ExecutableFunction
    {
    }

    /// <summary>
    /// Result of an executed function.
    /// </summary>
    [DataContract]
    public class FunctionResult
    {
        [DataMember]
        public string Output { get; set; }
    }
}
