// Stand-in for the live-server writer library (InjectorCommon), part eswrapper: the worker of the
// "new mailbox" wizard. No mail server runs here: a server is the folder <live root>/mail/<server>,
// a new mailbox is the folder <server>/<user logon name> with a .mailbox file, and the mailbox
// databases are the lines "name" or "name,unmounted" of <server>/.databases.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace injector.eswrapper
{
    /// <summary>Settings of a new mailbox and the calls that check the server and create the mailbox.</summary>
    public class MailboxCreator
    {
        public MailboxCreator()
        {
            DatabaseIsMounted = true;
            UpnSuffixesList = new List<string>();
        }

        public string Server { get; set; }
        public string ServerUserName { get; set; }
        public string ServerPassword { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Initials { get; set; }
        public string Name { get; set; }
        public string UserLogonName { get; set; }
        public string Password { get; set; }
        public string UpnSuffix { get; set; }
        public string Alias { get; set; }
        public string Database { get; set; }
        public bool DatabaseIsMounted { get; set; }
        public List<string> UpnSuffixesList { get; set; }

        /// <summary>One mailbox database of the server.</summary>
        public class MailboxDatabase
        {
            public string Name { get; set; }
            public bool IsMounted { get; set; }
        }

        private static string HostPath(string server) => InjectorBase.FindChild(Path.Combine(InjectorFactory.LiveRoot, "mail"), server);

        /// <summary>Checks that the server exists and reads its UPN suffix (the server name).</summary>
        public void LoadMailboxSettingsLists(string server, string user, string password, ref bool exchangeIsAvailable)
        {
            var host = HostPath(server);
            exchangeIsAvailable = host != null;
            UpnSuffixesList = host == null ? new List<string>() : new List<string> { Path.GetFileName(host) };
        }

        public List<MailboxDatabase> GetMailboxDatabases(string server, string user, string password)
        {
            var host = HostPath(server);
            var file = host == null ? null : Path.Combine(host, ".databases");
            if (file == null || !File.Exists(file))
                return new List<MailboxDatabase>();
            return File.ReadAllLines(file).Where(l => l.Trim().Length > 0).Select(l => l.Split(','))
                       .Select(p => new MailboxDatabase { Name = p[0].Trim(), IsMounted = p.Length < 2 || p[1].Trim() != "unmounted" }).ToList();
        }

        public bool CreateMailboxByIp(string user, string password, string server, out string message) => CreateMailbox(server, out message);

        public bool CreateMailboxByName(string user, string password, string server, out string message) => CreateMailbox(server, out message);

        /// <summary>Makes the mailbox folder named by <see cref="UserLogonName"/>; false with a reason when it cannot.</summary>
        private bool CreateMailbox(string server, out string message)
        {
            var host = HostPath(server);
            if (host == null)
            {
                message = "The server " + server + " was not found.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(UserLogonName))
            {
                message = "The user logon name is empty.";
                return false;
            }
            if (InjectorBase.FindChild(host, UserLogonName) != null)
            {
                message = "A mailbox named " + UserLogonName + " already exists.";
                return false;
            }
            var path = Path.Combine(host, InjectorBase.SafeName(UserLogonName));
            Directory.CreateDirectory(path);
            File.WriteAllLines(Path.Combine(path, ".mailbox"), new[]
            {
                "Guid=" + Guid.NewGuid(), "Name=" + Name, "Alias=" + Alias, "Upn=" + UserLogonName + "@" + UpnSuffix, "Database=" + Database
            });
            message = "";
            return true;
        }
    }
}
