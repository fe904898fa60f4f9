namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// Result of a licence key check. The values are fixed by the checker's return codes:
    /// 0 success, 1 product not in the key, 2 expired.
    /// </summary>
    public enum KeyErrors
    {
        Ok = 0,
        ErrNone = 0,
        NoErrors = 0,
        BadKey = 1,
        OutDated = 2,
        Common = 3,
        NullLicense = 4
    }
}
