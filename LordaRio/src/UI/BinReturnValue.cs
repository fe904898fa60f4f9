using ORDllWrapper;

namespace LordaRio.UI
{
    /// <summary>
    /// Exit code of a console recovery (a list keeps the highest), and the engine's code of an
    /// input without data.
    /// </summary>
    public enum BinReturnValue
    {
        NoError = 0,
        OkWithErrors = 1,
        NoErrorNDR = 2,
        Error = 3,
        NdrError = ORRetCodeAnalyzer.NdrCode
    }
}
