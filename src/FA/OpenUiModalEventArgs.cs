using System;
using Fdt.Dtm.Functions;

namespace FA
{
    /// <summary>
    /// Asks to show a modal user interface function; the handler sets its result.
    /// </summary>
    public class OpenUiModalEventArgs : EventArgs
    {
        public OpenUiModalEventArgs(string uniqueDeviceTag, UiFunction function)
        {
            UniqueDeviceTag = uniqueDeviceTag;
            Function = function;
        }

        public string UniqueDeviceTag { get; private set; }

        public UiFunction Function { get; private set; }

        public FunctionResult Result { get; set; }
    }
}
