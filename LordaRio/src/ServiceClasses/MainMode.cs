using System;

namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// Run mode decided at start; also the mode flag handed to the licence manager. Console
    /// (alias Worker, 256) is the mode without a windowed UI.
    /// </summary>
    [Flags]
    public enum MainMode
    {
        mmGUI = 0,
        Wizard = 0x1,
        Launch = 0x2,
        Activate = 0x4,
        Deactivate = 0x8,
        RestrictedLaunch = 0x10,
        RestrictedActivate = 0x20,
        RestrictedDeactivate = 0x40,
        ConnectionSettings = 0x80,
        Console = 0x100,
        Worker = 0x100,
        RmcAuthentication = 0x200,
        NoDb = 0x400
    }
}
