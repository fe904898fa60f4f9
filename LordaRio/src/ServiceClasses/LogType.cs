namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// Kind of a log line. The files spell the same kinds in several ways; Logger maps each name
    /// to one of its levels.
    /// </summary>
    public enum LogType
    {
        Activity,
        Console,
        ConsoleAndFile,
        DEBUG,
        Debug,
        Error,
        ErrorsOnly,
        Exception,
        FILE,
        FILE_AND_CONSOLE,
        File,
        FileAndCon,
        FileAndConsole,
        FileAndDebug,
        FileAndEvent,
        FileAndServer,
        FileAndUi,
        FileError,
        FileInfo,
        FileOnly,
        ForceNormal,
        FullInfo,
        Info,
        Information,
        LOG_ERROR,
        LOG_WRITE_MESSAGE,
        LogInfo,
        LogWarning,
        Trace,
        Unprotected,
        Verbose,
        Warn,
        Warning,
        arError,
        debug,
        error,
        info,
        logError,
        logInfo
    }

    /// <summary>
    /// How much Logger writes: LL_Normal skips component chatter (writeFile: false), LL_Full
    /// (the /fulllogging switch) writes everything.
    /// </summary>
    public enum LoggerrDetailsLevel
    {
        LL_Normal,
        LL_Full
    }
}
