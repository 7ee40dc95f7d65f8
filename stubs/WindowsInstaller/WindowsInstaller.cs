// Stand-in for the Windows Installer API (Microsoft.Deployment.WindowsInstaller), which only wraps
// msi.dll, a host no machine here has. It holds the members CustomActions.cs calls: a Session's
// properties, its log (written to the console) and the temporary rows that views insert.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// What a custom action returns to the installer.
    /// </summary>
    public enum ActionResult
    {
        Success,
        Failure,
        NotExecuted
    }

    /// <summary>
    /// How View.Modify changes a table; only temporary inserts are supported.
    /// </summary>
    public enum ViewModifyMode
    {
        InsertTemporary
    }

    /// <summary>
    /// Marks a public static method as a custom action.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CustomActionAttribute : Attribute
    {
    }

    /// <summary>
    /// One installer session: its properties, its log and its database.
    /// </summary>
    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public Session()
        {
            Database = new Database();
        }

        public Database Database { get; private set; }

        /// <summary>
        /// Every property that holds a value, by name.
        /// </summary>
        public SortedDictionary<string, string> Properties
        {
            get
            {
                lock (properties)
                {
                    return new SortedDictionary<string, string>(properties, StringComparer.Ordinal);
                }
            }
        }

        /// <summary>
        /// An unset property reads as ""; setting it to null or "" removes it.
        /// </summary>
        public string this[string property]
        {
            get
            {
                lock (properties)
                {
                    string value;
                    return properties.TryGetValue(property, out value) ? value : "";
                }
            }
            set
            {
                lock (properties)
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        properties.Remove(property);
                    }
                    else
                    {
                        properties[property] = value;
                    }
                }
            }
        }

        public void Log(string msg)
        {
            Console.WriteLine("log: " + msg);
        }
    }

    /// <summary>
    /// The installer database; it keeps the temporary rows inserted through its views.
    /// </summary>
    public class Database
    {
        private readonly List<KeyValuePair<string, Record>> rows = new List<KeyValuePair<string, Record>>();

        /// <summary>
        /// Each temporary row with its table, in the order they were inserted.
        /// </summary>
        public List<KeyValuePair<string, Record>> TemporaryRows
        {
            get
            {
                lock (rows)
                {
                    return new List<KeyValuePair<string, Record>>(rows);
                }
            }
        }

        /// <summary>
        /// Opens a view on a table; only "SELECT * FROM Table" is understood.
        /// </summary>
        public View OpenView(string sql)
        {
            Match match = Regex.Match(sql, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ArgumentException("Unsupported query: " + sql);
            }
            return new View(this, match.Groups[1].Value);
        }

        public Record CreateRecord(int fieldCount)
        {
            return new Record(fieldCount);
        }

        internal void InsertTemporary(string table, Record record)
        {
            lock (rows)
            {
                rows.Add(new KeyValuePair<string, Record>(table, record));
            }
        }
    }

    /// <summary>
    /// A view on one table of the database.
    /// </summary>
    public class View
    {
        private readonly Database database;
        private readonly string table;

        internal View(Database database, string table)
        {
            this.database = database;
            this.table = table;
        }

        public void Execute()
        {
        }

        public void Modify(ViewModifyMode mode, Record record)
        {
            database.InsertTemporary(table, record);
        }

        public void Close()
        {
        }
    }

    /// <summary>
    /// A record of fields 0 to fieldCount.
    /// </summary>
    public class Record
    {
        private readonly object[] fields;

        public Record(int fieldCount)
        {
            fields = new object[fieldCount + 1];
        }

        public object this[int field]
        {
            get { return fields[field]; }
            set { fields[field] = value; }
        }

        public void SetString(int field, string value)
        {
            fields[field] = value;
        }

        public void SetInteger(int field, int value)
        {
            fields[field] = value;
        }
    }
}
