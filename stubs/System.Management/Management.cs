// Stand-in for System.Management (WMI), which throws under Mono: only the members the program
// calls. It answers the WQL queries the program makes from this machine's /proc and /etc/passwd:
// Win32_Process (Name, ProcessId, CommandLine, and GetOwner), Win32_Account (Name, Domain) and
// Win32_ComputerSystem (TotalPhysicalMemory).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; protected set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string className) : base("select * from " + className)
        {
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> _values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            _values = values;
        }

        public PropertyData this[string name] =>
            _values.TryGetValue(name, out var value) ? new PropertyData(name, value) : throw new ManagementException("Not found");
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public PropertyDataCollection Properties => new PropertyDataCollection(Values);

        public object this[string propertyName] => Properties[propertyName].Value;
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string ClassName;

        /// <summary>
        /// GetOwner of a Win32_Process fills the user and the domain and answers 0.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (ClassName != "win32_process" || methodName != "GetOwner")
                throw new ManagementException("Invalid method " + methodName);
            var owner = Wmi.Owner((int)Values["ProcessId"]);
            if (owner == null) return 2u;
            args[0] = owner;
            args[1] = Environment.MachineName;
            return 0u;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(string queryString) : this(new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get() => Wmi.Query(_query.QueryString);

        public void Dispose()
        {
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string _className;

        public ManagementClass(string path)
        {
            _className = path;
        }

        public ManagementObjectCollection GetInstances() => Wmi.Query("select * from " + _className);

        public void Dispose()
        {
        }
    }

    internal static class Wmi
    {
        private static readonly Regex Select = new Regex(
            @"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*(?:""([^""]*)""|'([^']*)'|(\S+)))?\s*$",
            RegexOptions.IgnoreCase);

        internal static ManagementObjectCollection Query(string query)
        {
            var match = Select.Match(query);
            if (!match.Success) throw new ManagementException("Invalid query " + query);
            var className = match.Groups[1].Value.ToLowerInvariant();
            IEnumerable<ManagementObject> all;
            switch (className)
            {
                case "win32_process": all = Processes(); break;
                case "win32_account": all = Accounts(); break;
                case "win32_computersystem": all = new[] { ComputerSystem() }; break;
                default: throw new ManagementException("Invalid class " + className);
            }

            var objects = all.Select(o => { o.ClassName = className; return o; });
            if (match.Groups[2].Success)
            {
                var property = match.Groups[2].Value;
                var value = match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Success ? match.Groups[4].Value : match.Groups[5].Value;
                objects = objects.Where(o => o.Values.TryGetValue(property, out var v) &&
                                             string.Equals(Convert.ToString(v), value, StringComparison.OrdinalIgnoreCase));
            }

            return new ManagementObjectCollection(objects.ToList());
        }

        private static IEnumerable<ManagementObject> Processes()
        {
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
                var process = new ManagementObject();
                try
                {
                    process.Values["ProcessId"] = pid;
                    process.Values["Name"] = File.ReadAllText(Path.Combine(dir, "comm")).Trim();
                    var cmdline = File.ReadAllText(Path.Combine(dir, "cmdline"));
                    process.Values["CommandLine"] = cmdline.Length == 0 ? null : cmdline.TrimEnd('\0').Replace('\0', ' ');
                }
                catch (IOException)
                {
                    continue; // the process ended while it was read
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }

                yield return process;
            }
        }

        private static IEnumerable<string[]> Passwd() =>
            File.ReadAllLines("/etc/passwd").Select(line => line.Split(':')).Where(f => f.Length > 2);

        private static IEnumerable<ManagementObject> Accounts()
        {
            foreach (var fields in Passwd())
            {
                var account = new ManagementObject();
                account.Values["Name"] = fields[0];
                account.Values["Domain"] = Environment.MachineName;
                yield return account;
            }
        }

        private static ManagementObject ComputerSystem()
        {
            var memTotalKb = File.ReadAllLines("/proc/meminfo")
                .Where(line => line.StartsWith("MemTotal:"))
                .Select(line => ulong.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]))
                .First();
            var system = new ManagementObject();
            system.Values["Name"] = Environment.MachineName;
            system.Values["TotalPhysicalMemory"] = memTotalKb * 1024;
            return system;
        }

        internal static string Owner(int pid)
        {
            try
            {
                var uidLine = File.ReadAllLines($"/proc/{pid}/status").First(line => line.StartsWith("Uid:"));
                var uid = uidLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[1];
                return Passwd().FirstOrDefault(f => f[2] == uid)?[0];
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
