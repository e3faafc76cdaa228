// Stand-in for Windows Management Instrumentation (WMI), which this machine lacks: the few members of
// System.Management that PC Check calls, answering from a JSON file (environment variable WMI_DATA)
// that describes one machine as { "namespace": { "Class": [ { "Property": value } ] } }.
// The file is read afresh at each query; it has no values of its own.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    /// <summary>
    /// Answers two WQL query forms from a JSON description of one machine. The forms are SELECT,
    /// with at most one equality test in WHERE, and ASSOCIATORS OF with AssocClass. Get picks the
    /// namespace, keeps the matching rows of a class or the objects linked through an association
    /// class, and returns each one as a property bag with case-insensitive names.
    /// </summary>
    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> _properties;

        internal ManagementBaseObject(IDictionary<string, object> properties)
        {
            _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                // An unknown property gives null in this stub, unlike System.Management, which
                // throws ManagementException.
                return _properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            _items = items;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_items);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// This does nothing in this stub, whereas the real collection releases the underlying WMI
        /// objects.
        /// </summary>
        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> _items;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                _items = items;
            }

            public ManagementBaseObject Current
            {
                get { return _items[_index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++_index < _items.Count;
            }

            public void Reset()
            {
                _index = -1;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementObjectSearcher : Component
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<fields>.+?)\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<property>\w+)\s*=\s*'(?<value>[^']*)')?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex Associators = new Regex(@"^\s*ASSOCIATORS\s+OF\s+\{(?<path>.+)\}\s+WHERE\s+AssocClass\s*=\s*(?<assoc>\w+)\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex Path = new Regex(@"(?<class>\w+)\.(?<key>\w+)\s*=\s*['""](?<value>.*)['""]\s*$");

        private readonly string _scope;
        private readonly string _query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope;
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // A namespace missing from the file, or an unset or missing file, gives an empty
            // collection here, where real WMI throws ManagementException for an invalid namespace.
            Dictionary<string, object> space = Lookup(ReadMachine(), _scope);
            List<ManagementBaseObject> result = new List<ManagementBaseObject>();
            Match select = Select.Match(_query);
            Match associators = Associators.Match(_query);
            if (select.Success)
            {
                string[] fields = select.Groups["fields"].Value.Split(',').Select(f => f.Trim()).ToArray();
                foreach (Dictionary<string, object> row in Rows(space, select.Groups["class"].Value))
                {
                    if (select.Groups["property"].Success && !Matches(row, select.Groups["property"].Value, select.Groups["value"].Value))
                    {
                        continue;
                    }
                    result.Add(new ManagementBaseObject(fields.Contains("*") ? row : row.Where(p => fields.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(p => p.Key, p => p.Value)));
                }
            }
            else if (associators.Success)
            {
                string from = Unescape(associators.Groups["path"].Value);
                foreach (Dictionary<string, object> link in Rows(space, associators.Groups["assoc"].Value))
                {
                    string antecedent = Convert.ToString(Get(link, "Antecedent"));
                    string dependent = Convert.ToString(Get(link, "Dependent"));
                    string other = SamePath(antecedent, from) ? dependent : (SamePath(dependent, from) ? antecedent : null);
                    Match target = other == null ? Match.Empty : Path.Match(other);
                    if (!target.Success)
                    {
                        continue;
                    }
                    foreach (Dictionary<string, object> row in Rows(space, target.Groups["class"].Value))
                    {
                        if (Matches(row, target.Groups["key"].Value, target.Groups["value"].Value))
                        {
                            result.Add(new ManagementBaseObject(row));
                        }
                    }
                }
            }
            else
            {
                // Only these two query forms are understood here, while real WQL accepts many more
                // and rejects a malformed query with ManagementException rather than
                // ArgumentException.
                throw new ArgumentException("Unsupported query: " + _query);
            }
            return new ManagementObjectCollection(result);
        }

        private static Dictionary<string, object> ReadMachine()
        {
            string file = Environment.GetEnvironmentVariable("WMI_DATA");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return new Dictionary<string, object>();
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static object Get(Dictionary<string, object> map, string name)
        {
            if (map == null)
            {
                return null;
            }
            KeyValuePair<string, object> found = map.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
            return found.Value;
        }

        private static Dictionary<string, object> Lookup(Dictionary<string, object> map, string name)
        {
            return Get(map, name) as Dictionary<string, object>;
        }

        private static IEnumerable<Dictionary<string, object>> Rows(Dictionary<string, object> space, string className)
        {
            object[] rows = Get(space, className) as object[];
            return rows == null ? Enumerable.Empty<Dictionary<string, object>>() : rows.OfType<Dictionary<string, object>>();
        }

        private static bool Matches(Dictionary<string, object> row, string property, string value)
        {
            return string.Equals(Convert.ToString(Get(row, property), Globalization.CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase);
        }

        private static bool SamePath(string path, string wanted)
        {
            Match a = Path.Match(path ?? string.Empty);
            Match b = Path.Match(wanted);
            return a.Success && b.Success
                && string.Equals(a.Groups["class"].Value, b.Groups["class"].Value, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Groups["key"].Value, b.Groups["key"].Value, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Groups["value"].Value, b.Groups["value"].Value, StringComparison.OrdinalIgnoreCase);
        }

        private static string Unescape(string path)
        {
            return path.Replace("\\'", "'").Replace("\\\\", "\\");
        }
    }
}
