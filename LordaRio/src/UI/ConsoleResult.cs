namespace LordaRio.UI
{
    /// <summary>
    /// Result of the console's licence and argument checks; ShowError maps each to its text.
    /// </summary>
    public enum ConsoleResult
    {
        Ok = 0,
        NoParams,
        Help,
        KeyError,
        InvalidSignature,
        CommandLineNotSupported,
        FileDirNotExist,
        FileNotExist,
        FileDirIsEmpty,
        FileListNotFound,
        WrongFilelistType,
        TempDirPathDoesntExist,
        SfNotSupported,
        SfManyFilesError,
        SfNoFileName,
        InvalidOutFormat,
        InvalidInFormat,
        BadParams,
        BadParametr,
        BadParamCombination,
        BadSflatCombination,
        CombinationOfSourceAndDestinationParamsNotSupport,
        UnknownArgument,
        InvalidParams,
        InvalidParameter
    }
}
