namespace LordaRio.UI
{
    /// <summary>
    /// The licence manager action asked for by "mode:l|a|d".
    /// </summary>
    public enum LaunchLmParams
    {
        Launch,
        Activate,
        Deactivate
    }
}
