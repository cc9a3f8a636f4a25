// Stand-in for System.Management, whose searcher Mono does not implement: answers the one WMI query
// the program asks, SELECT * FROM Win32_Printer, from the system's printers (CUPS's under Mono).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        /// <summary>
        /// Unlike System.Management, which runs the WQL query given to the constructor, this stub
        /// ignores the query and always returns one object per installed printer, holding only Name
        /// and Default.
        /// </summary>
        public ManagementObjectCollection Get()
        {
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

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;
        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }
        public IEnumerator GetEnumerator() => objects.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        internal ManagementObject(params PropertyData[] properties) { Properties = new PropertyDataCollection(properties.ToList()); }
        public PropertyDataCollection Properties { get; }
        public void Dispose() { }
    }

    public class PropertyDataCollection
    {
        private readonly List<PropertyData> properties;
        internal PropertyDataCollection(List<PropertyData> properties) { this.properties = properties; }
        public List<PropertyData>.Enumerator GetEnumerator() => properties.GetEnumerator();
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }
}
