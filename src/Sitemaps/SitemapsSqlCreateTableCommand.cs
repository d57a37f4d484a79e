/*
 * Creates the sitemap table on first run. Execute asks INFORMATION_SCHEMA whether
 * dbo.GalveraSitemaps exists and runs the CREATE TABLE statement only if it does not. Both steps
 * go through IDatabaseExecutor with exceptions caught and logged. The created layout is the one
 * FindSitemap reads by position, with Data fetched by name.
 */
using System;
using System.Data;
using EPiServer.Data;
using EPiServer.Logging;

namespace Galvera.Sitemaps
{
    public class SitemapsSqlCreateTableCommand
    {
        private static readonly ILogger Logger = LogManager.GetLogger();
        private readonly IDatabaseExecutor _executor;

        public SitemapsSqlCreateTableCommand(IDatabaseExecutor executor) =>
            _executor = executor;

        public void Execute()
        {
            if (TableExists())
            {
                Logger.Information("Galvera table (GalveraSitemaps) already exists");
                return;
            }

            // Id has no generated value, so inserts must supply it. Data, declared as
            // varbinary(max), holds the sitemap bytes, and Type is limited to 100 characters.
            var sqlCommand = @"CREATE TABLE [dbo].[GalveraSitemaps](
	                            [Id] [int] NOT NULL,
	                            [Type] [nvarchar](100) NULL,
	                            [Data] [varbinary](max) NULL,
	                            [Modified] [datetime] NULL,
                             CONSTRAINT [PK_GalveraSitemaps] PRIMARY KEY CLUSTERED 
                            (
	                            [Id] ASC
                            )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
                            ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]";

            _executor.Execute(() =>
            {
                var result = true;
                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception exception)
                {
                    result = false;
                    Logger.Error($"An error occurred in Galvera SitemapsSqlCreateTableCommand with the following SQL: {sqlCommand}", exception);
                }

                return result;
            });
        }

        private bool TableExists()
        {
            var sqlCommand = @"SELECT *
                 FROM INFORMATION_SCHEMA.TABLES
                 WHERE TABLE_SCHEMA = 'dbo'
                 AND  TABLE_NAME = 'GalveraSitemaps'";

            bool result = false;

            _executor.Execute(() =>
            {
                var res = true;
                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        // ExecuteScalar gives the first column of the first row, or null when the
                        // query returns no rows, so any matching table row means true. If the
                        // query fails, result stays false and Execute goes on to attempt the
                        // CREATE, whose own failure is logged too.
                        result = command.ExecuteScalar() != null;
                    }
                }
                catch (Exception exception)
                {
                    res = false;
                    Logger.Error($"An error occurred in Galvera SitemapsSqlCreateTableCommand with the following SQL: {sqlCommand}", exception);
                }

                return res;
            });

            return result;
        }
    }
}
