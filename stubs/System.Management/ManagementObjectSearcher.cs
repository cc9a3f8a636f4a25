// Stand-in for System.Management, whose searcher Mono does not implement: answers the one WMI query
// the program asks, SELECT * FROM Win32_Printer, from the system's printers (CUPS's under Mono).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public string QueryString { get; }

        public ManagementObjectSearcher(string queryString)
        {
            QueryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            if (!Regex.IsMatch(QueryString ?? "", @"^\s*SELECT\s+\*\s+FROM\s+Win32_Printer\s*$", RegexOptions.IgnoreCase))
                throw new ManagementException("Invalid query: " + QueryString);

            var printers = new List<ManagementObject>();
            foreach (string printerName in PrinterSettings.InstalledPrinters)
            {
                var settings = new PrinterSettings { PrinterName = printerName };
                printers.Add(new ManagementObject(new PropertyData("Name", printerName), new PropertyData("Default", settings.IsDefaultPrinter)));
            }
            return new ManagementObjectCollection(printers);
        }

        public void Dispose() { }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;
        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }
        public int Count => objects.Count;
        public IEnumerator GetEnumerator() => objects.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObject
    {
        internal ManagementObject(params PropertyData[] properties) { Properties = new PropertyDataCollection(properties.ToList()); }
        public PropertyDataCollection Properties { get; }
        public object this[string propertyName] => Properties.First(p => p.Name == propertyName).Value;
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> properties;
        internal PropertyDataCollection(List<PropertyData> properties) { this.properties = properties; }
        public List<PropertyData>.Enumerator GetEnumerator() => properties.GetEnumerator();
        IEnumerator<PropertyData> IEnumerable<PropertyData>.GetEnumerator() => properties.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => properties.GetEnumerator();
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }
}
