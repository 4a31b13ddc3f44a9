// Stand-in for the SCCM admin SDK (Microsoft.ConfigurationManagement.ManagementProvider and its WqlQueryEngine)
// and for the System.Management WMI query types, whose Mono build throws NotImplementedException.
// Only what SMSNewComp calls: each WQL query goes unchanged to the site database on the server it is given
// (the SQL Server of the site server; here stubs/SiteServer) and its rows come back.
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.ConfigurationManagement.ManagementProvider
{
    public class SmsNamedValuesDictionary : Hashtable { }

    public class SmsException : Exception
    {
        public SmsException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class IResultObject : IEnumerable
    {
        private readonly object value;
        internal IResultObject(object value) { this.value = value; }
        public IResultObject this[string name] { get { return new IResultObject(((DataRow)value)[name]); } }
        public string StringValue { get { return value.ToString(); } }
        public int IntegerValue { get { return Convert.ToInt32(value); } }
        public IEnumerator GetEnumerator()
        {
            foreach (DataRow row in ((DataTable)value).Rows)
                yield return new IResultObject(row);
        }
    }

    static class SiteDatabase
    {
        // Without credentials the caller's own user name stands in for its Windows identity (Mono has no Kerberos here).
        internal static string ConnectionString(string server, string userName, string password)
        {
            return "Server=" + server + ";User ID=" + (userName ?? Environment.UserName) + ";Password=" + password;
        }

        internal static DataTable Query(string connectionString, string query)
        {
            DataTable table = new DataTable();
            using (SqlDataAdapter adapter = new SqlDataAdapter(query, connectionString))
                adapter.Fill(table);
            return table;
        }
    }
}

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    public class WqlConnectionManager
    {
        private string connectionString;

        /// <summary>
        /// The named values are ignored in this stub, whereas the SDK's manager keeps them as the
        /// context of its connection.
        /// </summary>
        public WqlConnectionManager(SmsNamedValuesDictionary namedValues) { }

        /// <summary>
        /// Here the query processor is the manager itself, unlike the SDK, where it is a separate
        /// object that runs the queries.
        /// </summary>
        public WqlConnectionManager QueryProcessor { get { return this; } }

        public void Connect(string serverName) { Connect(serverName, null, null); }

        public void Connect(string serverName, string userName, string userPassword)
        {
            connectionString = SiteDatabase.ConnectionString(serverName, userName, userPassword);
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                    connection.Open();
            }
            catch (Exception e)
            {
                throw new SmsException("Cannot connect to the SMS provider on " + serverName + ": " + e.Message, e);
            }
        }

        public IResultObject ExecuteQuery(string query)
        {
            try
            {
                return new IResultObject(SiteDatabase.Query(connectionString, query));
            }
            catch (Exception e)
            {
                throw new SmsException(e.Message, e);
            }
        }
    }
}

namespace System.Management
{
    using Microsoft.ConfigurationManagement.ManagementProvider;

    public class ManagementScope
    {
        internal readonly string Server;
        /// <summary>
        /// Only the server part of the path is kept, e.g. \\SITE\root\sms gives SITE;
        /// System.Management keeps the whole path, namespace included, and connects to that WMI
        /// namespace.
        /// </summary>
        public ManagementScope(string path) { Server = path.TrimStart('\\').Split('\\')[0]; }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;
        public ObjectQuery(string queryString) { QueryString = queryString; }
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.scope = scope; this.query = query; }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(SiteDatabase.Query(SiteDatabase.ConnectionString(scope.Server, null, null), query.QueryString));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly DataTable table;
        internal ManagementObjectCollection(DataTable table) { this.table = table; }
        public IEnumerator GetEnumerator()
        {
            foreach (DataRow row in table.Rows)
                yield return new ManagementObject(row);
        }
    }

    public class ManagementObject
    {
        private readonly DataRow row;
        internal ManagementObject(DataRow row) { this.row = row; }
        public object this[string propertyName] { get { return row[propertyName]; } }
    }
}
