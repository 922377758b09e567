namespace FA.ServiceClients
{
    /// <summary>
    /// Tells whether the user interface reaches a host on the same PC or on another PC.
    /// </summary>
    public enum ServiceClientType
    {
        /// <summary>
        /// This enum member represents that the UI and the host are running on the same PC.
        /// </summary>
        LOCAL,

        /// <summary>
        /// This enum member represents that the UI and the host are running on the different PCs.
        /// </summary>
        REMOTE,

        /// <summary>
        /// This enum member represents that the DTM user interfaces run in a plugin host process of
        /// their own, reached through the plugin API.
        /// </summary>
        BackendUi
    }
}
