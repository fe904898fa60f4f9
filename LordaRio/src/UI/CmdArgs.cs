using System;

namespace LordaRio.UI
{
    /// <summary>
    /// The console switches given; the engine's CheckCommandLineParams answers with the same bits.
    /// </summary>
    [Flags]
    public enum CmdArgs
    {
        FileMaskPath = 0x1,
        OutputDir = 0x2,
        LogPath = 0x4,
        Pwd = 0x8,
        RunDemo = 0x10,
        TempDir = 0x20,
        S = 0x40,
        Sflat = 0x80,
        RecoverToCommonDir = 0x100,
        Report = 0x200,
        Hash = 0x400,
        Replace = 0x800,
        InputFormat = 0x1000
    }
}
