// Stand-in for Windows' WMI (System.Management), compiled on builds that are not on Windows.
// A query reads the table <Class>.tsv in the current folder: tab-separated, the first line names
// the properties, an empty cell is null, no file means no instances. Rows are kept when they meet
// one of the WHERE clause's Prop='value' terms joined by OR; each object hands out the selected
// properties.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management {
 public sealed class ManagementObjectSearcher : IDisposable {
  readonly string query;
  public ManagementObjectSearcher(string query) { this.query = query; }
  public ManagementObjectCollection Get() {
   var parts = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
   if (!parts.Success) throw new ArgumentException("Unsupported query: " + query);
   var selected = parts.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
   var terms = parts.Groups[3].Success ? Regex.Split(parts.Groups[3].Value, @"\s+OR\s+", RegexOptions.IgnoreCase).Select(t => Regex.Match(t, @"^\s*(\w+)\s*=\s*'(.*)'\s*$")).ToArray() : null;
   var result = new List<ManagementObject>();
   var table = parts.Groups[2].Value + ".tsv";
   if (File.Exists(table)) {
    var lines = File.ReadAllLines(table).Where(l => l.Length > 0).ToArray();
    var header = lines.Length > 0 ? lines[0].Split('\t') : new string[0];
    foreach (var line in lines.Skip(1)) {
     var cells = line.Split('\t');
     var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
     for (var i = 0; i < header.Length; i++) row[header[i]] = i < cells.Length && cells[i].Length > 0 ? cells[i] : null;
     if (terms != null && !terms.Any(t => row.TryGetValue(t.Groups[1].Value, out var v) && string.Equals((string)v, t.Groups[2].Value, StringComparison.OrdinalIgnoreCase))) continue;
     result.Add(new ManagementObject(selected.ToDictionary(p => p, p => row.TryGetValue(p, out var v) ? v : null, StringComparer.OrdinalIgnoreCase)));
    }
   }
   return new ManagementObjectCollection(result);
  }
  public void Dispose() { }
 }
 public sealed class ManagementObjectCollection : IEnumerable, IDisposable {
  readonly List<ManagementObject> objects;
  internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }
  public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
  public void Dispose() { }
 }
 public sealed class ManagementObject : IDisposable {
  readonly Dictionary<string, object> properties;
  internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }
  public object this[string propertyName] { get { return properties[propertyName]; } }
  public void Dispose() { }
 }
}
