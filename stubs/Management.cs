// Stand-in for WMI (System.Management), which Mono leaves unimplemented: answers queries on
// Win32_NetworkAdapterConfiguration from this machine's network interfaces.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace System.Management
{
  public class ManagementObjectSearcher : IDisposable
  {
    private readonly string query;

    public ManagementObjectSearcher(string queryString)
    {
      query = queryString;
    }

    public ManagementObjectCollection Get()
    {
      var m = Regex.Match(query,
        @"^\s*SELECT\s+\*\s+FROM\s+Win32_NetworkAdapterConfiguration(\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$",
        RegexOptions.IgnoreCase);
      if (!m.Success)
      {
        // Only SELECT * on Win32_NetworkAdapterConfiguration with at most one equality condition
        // is handled here; real WMI also answers other classes and clauses.
        throw new NotSupportedException("Unsupported WMI query: " + query);
      }

      var adapters = NetworkInterface.GetAllNetworkInterfaces().Select(ni => new ManagementObject(ni));
      if (m.Groups[1].Success)
      {
        adapters = adapters.Where(o =>
          string.Equals(Convert.ToString(o[m.Groups[2].Value]), m.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
      }

      return new ManagementObjectCollection(adapters.ToList());
    }

    public void Dispose()
    {
    }
  }

  public class ManagementObjectCollection : IEnumerable, IDisposable
  {
    private readonly List<ManagementObject> objects;

    internal ManagementObjectCollection(List<ManagementObject> objects)
    {
      this.objects = objects;
    }

    public IEnumerator GetEnumerator()
    {
      return objects.GetEnumerator();
    }

    public void Dispose()
    {
    }
  }

  public class ManagementObject
  {
    private readonly Dictionary<string, object> properties =
      new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    internal ManagementObject(NetworkInterface ni)
    {
      var mac = ni.GetPhysicalAddress().GetAddressBytes();
      properties["Description"] = ni.Description;
      properties["MACAddress"] = mac.Any(b => b != 0) ? string.Join(":", mac.Select(b => b.ToString("X2"))) : null;
      properties["IPEnabled"] = ni.GetIPProperties().UnicastAddresses.Count > 0;
    }

    public object this[string propertyName]
    {
      // An unknown property name gives null in this stub, while the real indexer throws
      // ManagementException.
      get { return properties.TryGetValue(propertyName, out var value) ? value : null; }
    }
  }
}
