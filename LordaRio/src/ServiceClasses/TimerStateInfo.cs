namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// Payload of UGCommand.SendTimerInfo: the progress timer runs or pauses.
    /// </summary>
    public enum TimerStateInfo
    {
        ST_START,
        ST_PAUSE
    }
}
