namespace Logging
{
    /// <summary>
    /// Category of an internal log entry. Members spelled two ways (Debug/DEBUG, Error/ERROR) are one
    /// category.
    /// </summary>
    public enum InternalLogCategory
    {
        Trace,
        Debug,
        DEBUG = Debug,
        Info,
        Error,
        ERROR = Error,
        Exception,
        Entry,
        EnterExit,
        Function,
        BeginFunction,
        Methodtrace,
        Network,
        Detailed
    }
}
