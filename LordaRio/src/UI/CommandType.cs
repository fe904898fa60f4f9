namespace LordaRio.UI
{
    /// <summary>
    /// Kind of a console source or destination argument; Empty when none was given.
    /// </summary>
    public enum CommandType
    {
        Empty = 0,
        File,
        Dir,
        Mask,
        List
    }
}
