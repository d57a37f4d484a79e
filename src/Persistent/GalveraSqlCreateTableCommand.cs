/*
 * Makes sure a table the add-on stores data in exists with the expected columns, and creates it
 * when it is absent. Execute first asks INFORMATION_SCHEMA.TABLES whether the table exists, then
 * calls the layout check passed in from the database context. A table with another layout is
 * dropped, losing its rows, and created again from the stored CREATE TABLE text. All SQL goes
 * through one private Execute that runs inside the executor, disposes each command and logs any
 * exception instead of throwing it, so a failed step reads as false. IsValid runs the same two
 * checks without changing the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using EPiServer.Data;
using EPiServer.Logging;

namespace Galvera.Persistent
{
    /// <summary>
    /// Creates a table of the add-on when it is missing, and again when its layout is not the one the add-on reads
    /// </summary>
    public class GalveraSqlCreateTableCommand
    {
        private static readonly ILogger Logger = LogManager.GetLogger();
        private readonly IDatabaseExecutor _executor;
        private readonly string _createTableSql;
        /// <summary>
        /// Called only after the table is known to exist, in both Execute and IsValid.
        /// </summary>
        private readonly Func<bool> _hasValidLayout;

        public GalveraSqlCreateTableCommand(IDatabaseExecutor executor, string tableName, string createTableSql, Func<bool> hasValidLayout) =>
            (_executor, TableName, _createTableSql, _hasValidLayout) = (executor, tableName, createTableSql, hasValidLayout);

        public string TableName { get; }

        /// <summary>
        /// The commands for GalveraStorageDatas and GalveraConfiguration, with the columns, in order, that the IsValid…Table methods check
        /// </summary>
        public static IEnumerable<GalveraSqlCreateTableCommand> All(IDatabaseExecutor executor, GalveraApplicationDbContext context) =>
        [
            new GalveraSqlCreateTableCommand(executor, "GalveraStorageDatas", @"CREATE TABLE [dbo].[GalveraStorageDatas](
	                            [AssetId] [nvarchar](100) NOT NULL,
	                            [Derivative] [nvarchar](400) NOT NULL,
	                            [ContentGuid] [uniqueidentifier] NOT NULL,
	                            [AssetType] [nvarchar](100) NULL,
	                            [Name] [nvarchar](max) NULL,
	                            [ImageUrl] [nvarchar](max) NULL,
	                            [Original] [nvarchar](max) NULL,
	                            [FileSize] [bigint] NOT NULL,
	                            [VideoPreviewURLs] [nvarchar](max) NULL,
	                            [PropertyOptionsDictionary] [nvarchar](max) NULL,
	                            [TransformBaseUrl] [nvarchar](max) NULL,
	                            [Description] [nvarchar](max) NULL,
	                            [Tags] [nvarchar](max) NULL,
                             CONSTRAINT [PK_GalveraStorageDatas] PRIMARY KEY CLUSTERED ([AssetId] ASC, [Derivative] ASC))",
                context.IsValidStorageDatasTable),
            new GalveraSqlCreateTableCommand(executor, "GalveraConfiguration", @"CREATE TABLE [dbo].[GalveraConfiguration](
	                            [Id] [int] NOT NULL,
	                            [AccessToken] [nvarchar](max) NULL,
	                            [RefreshToken] [nvarchar](max) NULL,
	                            [LastUpdated] [datetime] NULL,
                             CONSTRAINT [PK_GalveraConfiguration] PRIMARY KEY CLUSTERED ([Id] ASC))",
                context.IsValidConfigurationTable)
        ];

        public void Execute()
        {
            if (TableExists())
            {
                if (_hasValidLayout())
                {
                    Logger.Information($"Galvera table ({TableName}) already exists");
                    return;
                }

                Logger.Warning($"Galvera table ({TableName}) has another layout and is created again");
                // The drop has to come before the create, because CREATE TABLE fails on a name
                // that is already taken.
                ExecuteNonQuery($"DROP TABLE [dbo].[{TableName}]");
            }

            // If the create fails, the error is only logged and Execute returns normally, leaving
            // the table missing.
            ExecuteNonQuery(_createTableSql);
        }

        public bool IsValid() => TableExists() && _hasValidLayout();

        private bool TableExists()
        {
            var sqlCommand = $@"SELECT * FROM INFORMATION_SCHEMA.TABLES
                 WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = '{TableName}'";

            // ExecuteScalar gives null when the query returns no row, so any row found means the
            // table is there.
            return Execute(sqlCommand, command => command.ExecuteScalar() != null);
        }

        /// <summary>
        /// The boolean is thrown away, so whether the statement succeeded shows only in the log.
        /// </summary>
        private void ExecuteNonQuery(string sqlCommand) => Execute(sqlCommand, command => command.ExecuteNonQuery() >= 0);

        private bool Execute(string sqlCommand, Func<System.Data.Common.DbCommand, bool> run)
        {
            // This is set inside the callback and read after it; if the command throws, it stays
            // false, which TableExists takes to mean the table is missing.
            var result = false;

            _executor.Execute(() =>
            {
                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        result = run(command);
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error($"An error occurred in {nameof(GalveraSqlCreateTableCommand)} with the following SQL: {sqlCommand}", exception);
                }

                return result;
            });

            return result;
        }
    }
}
