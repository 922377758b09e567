namespace FA
{
    /// <summary>
    /// Progress that the DTM of a device reports while it works.
    /// </summary>
    public interface IDtmFunctionsExt
    {
        event ProgressCallbackHandler ProgressCallbackReceived;
    }
}
