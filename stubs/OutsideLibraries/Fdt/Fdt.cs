// Stand-in for part of the FDT .NET common components (outside code, not served by any registry):
// only the members the service clients, the host stand-in and the tests use.
using System;
using System.Collections.Generic;

namespace Fdt
{
    /// <summary>
    /// List type of the FDT interfaces.
    /// </summary>
    public class FdtList<T> : List<T>
    {
        public FdtList()
        {
        }

        public FdtList(IEnumerable<T> items)
            : base(items)
        {
        }
    }

    /// <summary>
    /// An FDT operation failed.
    /// </summary>
    public class FdtOperationFailedException : Exception
    {
        public FdtOperationFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
