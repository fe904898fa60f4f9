namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// Kind of licence; the numbers equal Key.LicenseType (1 Standard, 2 Enterprise, 3 Service).
    /// None, Demo and DemoLicense all mean a demo engine that needs no key.
    /// </summary>
    public enum LicenseVersion
    {
        None = 0,
        Demo = 0,
        DemoLicense = 0,
        Standard = 1,
        Enterprise = 2,
        Service = 3,
        External = 4
    }
}
