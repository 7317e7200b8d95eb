// Stand-in for Windows' WMI client (System.Management): it answers for this machine only,
// from its live process table (/proc) and its accounts (/etc/passwd).
namespace System.Management
{
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    public enum ImpersonationLevel
    {
        Impersonate
    }

    public enum AuthenticationLevel
    {
        Packet
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation;
        public AuthenticationLevel Authentication;
        public string Username;
        public string Password;
        public TimeSpan Timeout;
    }

    public class ObjectQuery
    {
        public string query;

        public ObjectQuery(string query)
        {
            this.query = query;
        }
    }

    public class ManagementScope
    {
        public string path;
        public ConnectionOptions options;

        public ManagementScope(string path, ConnectionOptions options)
        {
            this.path = path;
            this.options = options;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private ManagementScope scope;
        private ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            string computer = scope.path.TrimStart('\\').Split('\\')[0];
            if (!computer.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                && !computer.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                // Any other computer fails here, unlike WMI, which would try to reach it over the
                // network.
                throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
            }
            string user = scope.options.Username;
            // Only the user name is checked against local accounts and the password is ignored,
            // unlike WMI, which authenticates the credentials.
            if (!string.IsNullOrEmpty(user) && ManagementObject.findAccount(0, user.Substring(user.IndexOf('\\') + 1)) == null)
            {
                throw new UnauthorizedAccessException("Access is denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
            }
            // Only the Name='...' value is used and the rest of the WQL query is ignored, unlike
            // WMI, which runs the whole query.
            string name = Regex.Match(query.query, "Name='([^']*)'").Groups[1].Value;
            ManagementObjectCollection found = new ManagementObjectCollection();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (int.TryParse(Path.GetFileName(dir), out _) && File.ReadAllText(dir + "/comm").TrimEnd('\n') == name)
                    {
                        found.Add(new ManagementObject { procDir = dir });
                    }
                }
                catch (IOException)
                {
                    //the process ended while it was read
                }
            }
            return found;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        internal string procDir;

        public void Dispose()
        {
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            // Only GetOwner is supported, unlike WMI, which can invoke any method the object's
            // class defines.
            if (methodName != "GetOwner")
            {
                throw new NotSupportedException(methodName);
            }
            string uid = Regex.Match(File.ReadAllText(procDir + "/status"), @"Uid:\s+(\d+)").Groups[1].Value;
            args[0] = findAccount(2, uid);
            args[1] = Environment.MachineName;
            return 0;
        }

        //the name of the first account in /etc/passwd whose field number 'field' is 'value', or null
        internal static string findAccount(int field, string value)
        {
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string[] fields = line.Split(':');
                if (fields.Length > field && fields[field] == value)
                {
                    return fields[0];
                }
            }
            return null;
        }
    }
}
