using System;
using System.Security.Cryptography;
using System.Text;

namespace LordaRio.Protection
{
    /// <summary>
    /// Client of the online activation server. No activation server can be reached from this
    /// build, so every request fails closed: commits give ERR_CONNECT and response checks ERR_RSA.
    /// </summary>
    internal class ActivationManager
    {
        private readonly Action<string> _log;

        public ActivationManager(Action<string> log)
        {
            _log = log;
        }

        /// <summary>
        /// Refuses: no activation server is reachable. The error text goes back in srvResponse.
        /// </summary>
        public ErrorCodes CommitActivation(string key, bool activate, ref byte[] srvResponse, ref int timeout)
        {
            const string text = "The activation server cannot be reached.";
            _log(text);
            srvResponse = Encoding.ASCII.GetBytes(text);
            return ErrorCodes.ERR_CONNECT;
        }

        /// <summary>
        /// Refuses: a server response cannot be verified without the server's signature.
        /// </summary>
        public ErrorCodes CheckActivation(string key, byte[] response, int length)
        {
            _log("The activation response cannot be verified.");
            return ErrorCodes.ERR_RSA;
        }

        /// <summary>
        /// A hardware id derived from the machine name, user and processor count.
        /// </summary>
        public void GenerateHID(ref string hid)
        {
            string machine = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.ProcessorCount;
            using (var md5 = MD5.Create())
            {
                hid = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(machine))).Replace("-", "");
            }
        }
    }
}
