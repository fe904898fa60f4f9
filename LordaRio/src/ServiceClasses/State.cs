namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// The controller's state: idle, parsing a file, saving, or both.
    /// </summary>
    public enum State
    {
        NotInitialized,
        ST_NONE,
        ST_INIT,
        ST_NORMAL,
        ST_WORK,
        ST_PARSING,
        ST_PARSINGSAVING,
        ST_SAVING
    }
}
