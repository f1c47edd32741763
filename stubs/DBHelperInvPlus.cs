// Stand-in for the host's DB-provider base class: hands out SQLite connections to the company
// database through Microsoft.Data.Sqlite. Connection strings are "Data Source=<file>".
using System.Data;
using Microsoft.Data.Sqlite;

namespace InvPlusDBProvider {
    public class DBHelperInvPlus {
        public virtual string ConnectionString { get; }

        public string DBCompanyNamePath { get; set; }

        /// <summary>A new connection on ConnectionString, not yet opened.</summary>
        public IDbConnection GetNewConnection() {
            return new SqliteConnection(ConnectionString);
        }
    }
}
