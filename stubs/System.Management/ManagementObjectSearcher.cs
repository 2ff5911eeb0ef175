// Stand-in for the WMI part of System.Management on machines without WMI (anything but Windows).
// It answers a "SELECT ... FROM <class>" query with the property sets listed for that class in the JSON
// file named by the TELVIRIX_WMI_DATA environment variable: { "<class>": [ { "<property>": value, ... }, ... ] }.
// With no such file every query answers an empty collection.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public const string DataFileVariable = "TELVIRIX_WMI_DATA";

        private readonly string _className;

        public ManagementObjectSearcher(string queryString)
        {
            var words = queryString.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int from = Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase));
            _className = from >= 0 && from + 1 < words.Length ? words[from + 1] : string.Empty;
        }

        public ManagementObjectCollection Get()
        {
            var objects = new List<ManagementBaseObject>();
            string dataFile = Environment.GetEnvironmentVariable(DataFileVariable);
            if (string.IsNullOrEmpty(dataFile) || !File.Exists(dataFile))
            {
                return new ManagementObjectCollection(objects);
            }

            using (var document = JsonDocument.Parse(File.ReadAllText(dataFile)))
            {
                var wmiClass = document.RootElement.EnumerateObject()
                    .FirstOrDefault(p => p.Name.Equals(_className, StringComparison.OrdinalIgnoreCase));
                if (wmiClass.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in wmiClass.Value.EnumerateArray())
                    {
                        objects.Add(new ManagementBaseObject(item.EnumerateObject()
                            .ToDictionary(p => p.Name, p => ToValue(p.Value), StringComparer.OrdinalIgnoreCase)));
                    }
                }
            }

            return new ManagementObjectCollection(objects);
        }

        private static object ToValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // Any whole number comes back as long, and others as double, whereas
                    // System.Management gives the CIM type of the property, such as UInt32.
                    return element.TryGetInt64(out long number) ? number : element.GetDouble();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                default:
                    return null;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// An unknown property name gives null here, while System.Management throws a
        /// ManagementException.
        /// </summary>
        public object this[string propertyName] =>
            _properties.TryGetValue(propertyName, out var value) ? value : null;
    }
}
