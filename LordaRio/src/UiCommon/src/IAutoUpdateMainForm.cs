namespace UiCommon.src
{
    /// <summary>
    /// A main window that the updater can ask to close and that shows the update results.
    /// </summary>
    public interface IAutoUpdateMainForm
    {
        void CloseToUpdate();
        void CheckUpdaterExitCode();
    }
}
