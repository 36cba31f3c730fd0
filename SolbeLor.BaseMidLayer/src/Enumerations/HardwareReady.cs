namespace SolbeLor.BaseMidLayer.Enumerations {

    /// <summary>
    /// NotReady is the default value 0, so an uninitialised field reads as not ready.
    /// </summary>
    public enum HardwareReady {
        NotReady = 0,
        Ready,
        Reconnecting,

        // Other names of the same states, as the remote measurement handler calls them.
        Initialized = Ready,
        NotInitialized = Reconnecting,
        NotInitializable = NotReady
    }
}
