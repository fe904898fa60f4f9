namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// The status-bar slot a message is shown in.
    /// </summary>
    public enum StatusMessagePriority
    {
        MP_NORMAL,
        MP_PARSE,
        MP_RECOVER,
        MP_SEARCH,
        MP_GETITEMS,
        MP_TOPLEVEL,
        MP_HEAD
    }
}
