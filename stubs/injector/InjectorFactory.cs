// Stand-in for the live-server writer library (InjectorCommon): the factory of the writers.
// Every writer works on a folder tree under the live root, which is the start parameter
// -liveroot=<folder> (handed in as InitParam "liveroot"), else <application data>/LordaRio/LiveServers.
// Below it: mail/<host>/... (Exchange), cloud/<host>/... (Office 365), sql/<host>/... (SQL Server).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using injector.eswrapper;
using injector.sqlwrapper;

namespace injector
{
    /// <summary>Creates the writer of one kind of live server.</summary>
    public static class InjectorFactory
    {
        public const int ES_INJECTOR_TYPE = 0;
        public const int O365_INJECTOR_TYPE = 1;
        public const int SQL_INJECTOR_TYPE = 2;

        private static string _liveRoot;

        /// <summary>The live root in use: set by the last <see cref="CreateInjector"/> call.</summary>
        internal static string LiveRoot
        {
            get
            {
                return _liveRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LordaRio", "LiveServers");
            }
        }

        /// <summary>Returns a new writer of the given type on the live root named by the "liveroot" parameter.</summary>
        public static iInjector CreateInjector(List<InitParam> initParams, int type)
        {
            var root = initParams == null ? null : initParams.FirstOrDefault(p => p != null && !string.IsNullOrEmpty(p.Value) &&
                                                                                   string.Equals(p.Key, "liveroot", StringComparison.OrdinalIgnoreCase));
            if (root != null)
            {
                _liveRoot = Path.GetFullPath(root.Value);
            }

            switch (type)
            {
                case ES_INJECTOR_TYPE:
                    return new ESWrapper(Path.Combine(LiveRoot, "mail"), ObjectSourcesTypes.ST_ES);
                case O365_INJECTOR_TYPE:
                    return new ESWrapper(Path.Combine(LiveRoot, "cloud"), ObjectSourcesTypes.ST_O365);
                case SQL_INJECTOR_TYPE:
                    return new SQLWrapper(Path.Combine(LiveRoot, "sql"));
                default:
                    throw new ArgumentOutOfRangeException("type");
            }
        }
    }
}
