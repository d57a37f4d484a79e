// Stand-in for SQL Server behind Optimizely CMS's IDatabaseExecutor: it hands on to SQLite (the file named by the
// connection string EPiServerDB) and turns the few T-SQL forms that the add-on writes into SQLite.
// Its commands keep their parameters in a SqlParameterCollection, because the add-on casts them to SqlParameter.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace EPiServer.Data
{
    public interface IDatabaseExecutor
    {
        T Execute<T>(Func<T> action);
        DbCommand CreateCommand(string commandText, CommandType commandType);
    }

    public class SqliteDatabaseExecutor : IDatabaseExecutor
    {
        private readonly string _connectionString;

        public SqliteDatabaseExecutor(IConfiguration configuration, IHostEnvironment environment)
        {
            var builder = new SqliteConnectionStringBuilder(configuration.GetConnectionString("EPiServerDB"));
            builder.DataSource = Path.Combine(environment.ContentRootPath, builder.DataSource);
            Directory.CreateDirectory(Path.GetDirectoryName(builder.DataSource));
            _connectionString = builder.ToString();
        }

        /// <summary>
        /// Runs the action directly, with no connection scope or transaction. Each command opens
        /// its own SQLite connection and closes it when disposed, unlike the CMS executor, whose
        /// commands share the connection it opens for the action.
        /// </summary>
        public T Execute<T>(Func<T> action) => action();

        public DbCommand CreateCommand(string commandText, CommandType commandType) =>
            new SqliteTranslatingCommand(new SqliteConnection(_connectionString)) { CommandText = commandText, CommandType = commandType };

        /// <summary>Turns the T-SQL forms the add-on writes into SQLite.</summary>
        public static string ToSqlite(string sql)
        {
            sql = sql.Replace("INFORMATION_SCHEMA.TABLES",
                    "(SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME FROM sqlite_master WHERE type = 'table')")
                .Replace("INFORMATION_SCHEMA.COLUMNS",
                    "(SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME, c.cid + 1 AS ORDINAL_POSITION FROM sqlite_master m, pragma_table_info(m.name) c WHERE m.type = 'table')");
            sql = Regex.Replace(sql, @"\[?dbo\]?\.|\bWITH\s*\([^)]*\)|\b(ON|TEXTIMAGE_ON)\s+\[PRIMARY\]|\bCLUSTERED\b|\(max\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\[(\w+)\]", "$1");
            var top = Regex.Match(sql, @"\bTOP\s*\((\d+)\)", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                // SQL Server takes TOP (n) after SELECT, while SQLite takes LIMIT n at the end;
                // for example, SELECT TOP (1) * FROM T; becomes SELECT  * FROM T LIMIT 1.
                sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            }
            // SQL Server matches parameter names without regard to case; SQLite does not.
            return Regex.Replace(sql, @"@\w+", m => m.Value.ToLowerInvariant());
        }

        private sealed class SqliteTranslatingCommand(SqliteConnection connection) : DbCommand
        {
            private readonly SqlCommand _parameterHolder = new();

            public override string CommandText { get; set; }
            public override int CommandTimeout { get; set; }
            public override CommandType CommandType { get; set; }
            public override bool DesignTimeVisible { get; set; }
            public override UpdateRowSource UpdatedRowSource { get; set; }
            protected override DbConnection DbConnection { get => connection; set { } }
            protected override DbParameterCollection DbParameterCollection => _parameterHolder.Parameters;
            protected override DbTransaction DbTransaction { get; set; }

            public override void Cancel() { }
            public override void Prepare() { }
            protected override DbParameter CreateDbParameter() => new SqlParameter();
            public override int ExecuteNonQuery() => Translate().ExecuteNonQuery();
            public override object ExecuteScalar() => Translate().ExecuteScalar();
            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Translate().ExecuteReader(behavior);

            private SqliteCommand Translate()
            {
                if (connection.State != ConnectionState.Open) connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = ToSqlite(CommandText);
                foreach (SqlParameter parameter in _parameterHolder.Parameters)
                {
                    command.Parameters.AddWithValue("@" + parameter.ParameterName.TrimStart('@').ToLowerInvariant(), parameter.Value ?? DBNull.Value);
                }
                return command;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    connection.Dispose();
                    _parameterHolder.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
