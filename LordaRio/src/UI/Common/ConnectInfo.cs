using AsyncClient.DataTypes.Full;

namespace LordaRio.UI.Common
{
    /// <summary>
    /// Kind of live server. Several names stand for the same kind.
    /// </summary>
    public enum InjectionTypes
    {
        Exchange = 0,
        ExternalStore = Exchange,
        Sql = 1,
        SqlServer = Sql,
        Extends = Sql,
        O365 = 2,
        All = 3,
        Both = All
    }

    /// <summary>
    /// Which live-server families the program offers.
    /// </summary>
    public enum LiveServerMode
    {
        None,
        Exchange,
        Sql,
        All
    }

    /// <summary>
    /// Where the restore prefix is added to folder names; kept as a number in User/RestorePrefix.
    /// </summary>
    public enum RestorePrefixMod
    {
        No = 0,
        Injection = 1,
        Pst = 2,
        Both = 3,
        Recover = 4
    }

    /// <summary>
    /// One live-server connection: a menu entry, a saved connection or a connected server.
    /// </summary>
    public struct ConnectInfo
    {
        public string Host;
        public string Username;
        public string Password;
        public string EncryptedPassword;
        public string SourceName;
        public string MenuItemText;
        public bool UseCurrentUserCredential;
        public bool KeepDomainInUsername;
        public bool FromOriginal;
        public bool FromFile;
        public bool UseImpersonation;
        public bool AddToTop;
        public InjectionTypes InjectionType;
        public BaseId MainSourceNode;
        public BaseId ServerNode;
    }
}
