// Stand-in for the Windows Installer DTF API (Microsoft.Deployment.WindowsInstaller.dll).
// The real assembly only wraps Windows' msi.dll, which can't run on this machine, so this file gives the
// members that the custom actions of GigEPerformanceCustomActions and ManagedCustomActions call, with a session that a host (examples/CustomActionHost,
// the tests) fills: properties, the deferred CustomActionData, a Binary table, and it keeps the log and modes.
// ActionResult.Skip is not in DTF; GigEPerformanceCustomActions uses it, so it is here as 259 (ERROR_NO_MORE_ITEMS).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public enum ActionResult
    {
        Success = 0,
        Skip = 259,
        Failure = 1603,
    }

    public enum InstallRunMode
    {
        RebootAtEnd = 6,
        RebootNow = 7,
    }

    public sealed class Session
    {
        readonly Dictionary<string, string> properties;

        /// <summary>A session over the given properties; the property "CustomActionData" feeds the deferred data.</summary>
        public Session(IDictionary<string, string> properties)
        {
            this.properties = new Dictionary<string, string>(properties);
            CustomActionData = new CustomActionData(this["CustomActionData"]);
            Database = new Database();
            LogLines = new List<string>();
            Modes = new Dictionary<InstallRunMode, bool>();
        }

        /// <summary>What the action logged, a line each.</summary>
        public List<string> LogLines { get; private set; }

        /// <summary>The run modes that the action set.</summary>
        public Dictionary<InstallRunMode, bool> Modes { get; private set; }

        /// <summary>All properties as they are now.</summary>
        public IDictionary<string, string> Properties { get { return properties; } }

        public string this[string property]
        {
            get { string value; return properties.TryGetValue(property, out value) ? value : ""; }
            set { properties[property] = value; }
        }

        public CustomActionData CustomActionData { get; private set; }

        public Database Database { get; private set; }

        public void Log(string msg)
        {
            LogLines.Add(msg);
        }

        public void Log(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }

        public void SetMode(InstallRunMode mode, bool value)
        {
            Modes[mode] = value;
        }
    }

    /// <summary>The deferred data, "key=value;key2=value2"; a missing key throws as DTF's dictionary does.</summary>
    public sealed class CustomActionData
    {
        readonly Dictionary<string, string> data = new Dictionary<string, string>();

        public CustomActionData(string text)
        {
            foreach (string pair in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = pair.IndexOf('=');
                data[i < 0 ? pair : pair.Substring(0, i)] = i < 0 ? "" : pair.Substring(i + 1);
            }
        }

        public string this[string key] { get { return data[key]; } }
    }

    /// <summary>The installer database; only its Binary table (Name, Data), which the host fills.</summary>
    public sealed class Database
    {
        public Dictionary<string, byte[]> Binary { get; private set; }

        public Database()
        {
            Binary = new Dictionary<string, byte[]>();
        }

        /// <summary>Supports the one query form "SELECT column FROM Binary WHERE Name = ?".</summary>
        public View OpenView(string sqlFormat, params object[] args)
        {
            Match m = Regex.Match(string.Format(sqlFormat, args), @"^\s*SELECT\s+(\w+)\s+FROM\s+(\w+)\s+WHERE\s+Name\s*=\s*\?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success || m.Groups[2].Value != "Binary")
            {
                throw new InvalidOperationException("Unsupported query: " + sqlFormat);
            }
            return new View(this, m.Groups[1].Value);
        }
    }

    public sealed class View
    {
        readonly Database database;
        readonly string column;
        Record row;

        internal View(Database database, string column)
        {
            this.database = database;
            this.column = column;
        }

        public void Execute(Record executeParams)
        {
            byte[] data;
            row = database.Binary.TryGetValue((string)executeParams[1], out data) ? new Record(data) { Columns = new[] { column } } : null;
        }

        /// <summary>The next row, or null when there is none.</summary>
        public Record Fetch()
        {
            Record next = row;
            row = null;
            return next;
        }

        public void Close()
        {
            row = null;
        }
    }

    public sealed class Record
    {
        readonly object[] fields;

        public Record(params object[] fields)
        {
            this.fields = fields;
        }

        internal string[] Columns { get; set; }

        /// <summary>Field n, counted from 1 as in Windows Installer.</summary>
        public object this[int field] { get { return fields[field - 1]; } }

        public Stream GetStream(string fieldName)
        {
            byte[] data = (byte[])fields[Array.IndexOf(Columns, fieldName)];
            return data == null ? null : new MemoryStream(data, false);
        }
    }
}
