using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CVManaged
{
    /// <summary>
    /// Message texts by id, from the catalog Messages.txt that ships in this assembly ("0xID=text" lines).
    /// </summary>
    public class EvEventManaged
    {
        private static Dictionary<uint, string> s_catalog;

        public EvEventManaged()
        {
            if (s_catalog != null)
                return;
            Dictionary<uint, string> catalog = new Dictionary<uint, string>();
            using (Stream stream = typeof(EvEventManaged).Assembly.GetManifestResourceStream("CVManaged.Messages.txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#") || eq < 0)
                        continue;
                    catalog[UInt32.Parse(line.Substring(2, eq - 2), NumberStyles.HexNumber)] = line.Substring(eq + 1);
                }
            }
            s_catalog = catalog;
        }

        /// <summary>
        /// Puts the text of message id in text, cut to size - 1 characters; returns 0, or -1 for an unknown id.
        /// The catalog has one language, used whatever the locale.
        /// </summary>
        public int evPrintf(uint id, ref string text, int size, uint locale)
        {
            string message;
            if (!s_catalog.TryGetValue(id, out message))
            {
                text = "";
                return -1;
            }
            text = message.Length >= size ? message.Substring(0, size - 1) : message;
            return 0;
        }
    }

    /// <summary>
    /// Undoes the caller's password protection: the machine's data protection (ProtectedData) of the
    /// password's UTF-8 bytes, carried as base64.
    /// </summary>
    public class CVPasswordManaged
    {
        private readonly DataProtectionScope m_scope;

        public CVPasswordManaged(bool machineScope)
        {
            m_scope = machineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        }

        public int decrypt(string encrypted, ref string password)
        {
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, m_scope);
            password = Encoding.UTF8.GetString(plain);
            return 0;
        }
    }
}
