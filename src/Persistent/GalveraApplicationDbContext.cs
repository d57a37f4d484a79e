/*
 * Reads and writes three SQL Server tables (asset records, stored sitemaps and configuration) with
 * hand-written SQL run through EPiServer's IDatabaseExecutor. Every method builds its command
 * inside a callback passed to _executor.Execute and maps result columns onto the data classes by
 * position. Each method catches and logs its own exceptions, so callers get null, an empty list or
 * nothing instead of an error. Inserts and updates for each table share one private helper that
 * binds fixed parameter names, so both SQL texts of a pair must use exactly those names. The two
 * IsValid checks compare the live column order with the positions the readers assume.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using EPiServer.Data;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Microsoft.Data.SqlClient;

using Galvera.Sitemaps;

namespace Galvera.Persistent
{
    public class GalveraApplicationDbContext
    {
        /// <summary>
        /// Each method runs its work through this executor's Execute callback and creates its
        /// commands from the same executor inside that callback.
        /// </summary>
        private readonly IDatabaseExecutor _executor;
        private static readonly ILogger Logger = LogManager.GetLogger();

        public GalveraApplicationDbContext(IDatabaseExecutor executor)
        {
            _executor = executor;
        }

        /// <summary>
        /// Resolves the registered instance from the EPiServer service locator, for callers that
        /// cannot receive it through a constructor.
        /// </summary>
        public static GalveraApplicationDbContext GetWorker()
        {
            return ServiceLocator.Current.GetInstance<GalveraApplicationDbContext>();
        }

        /// <summary>
        /// Returns the row matching both assetId and derivative, or null when none matches or the
        /// query fails. The lambda fills the captured asset variable because the value returned
        /// through Execute is only a success flag.
        /// </summary>
        public GalveraStorageData FindAsset(string assetId, string derivative)
        {
            var sqlCommand = @"SELECT TOP (1) * FROM dbo.GalveraStorageDatas
                               WHERE AssetId = @assetId AND Derivative = @derivative;";

            GalveraStorageData asset = null;

            // The bool returned here reports success to the executor but is not read afterwards,
            // so a failure shows up only as the logged error and the null result.
            _executor.Execute(() =>
            {
                var result = true;
                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        command.AddParameter("assetId", assetId);
                        command.AddParameter("derivative", derivative);

                        using (var reader = command.ExecuteReader())
                        {
                            // HasRows guards the single Read call. With TOP (1) at most one row
                            // comes back, and an empty result leaves asset null.
                            if (reader.HasRows)
                            {
                                int index = 0;
                                reader.Read();
                                // Columns are taken by ordinal, so SELECT * must return them in
                                // the table's order. Index runs from 0 for AssetId to 12 for Tags,
                                // which are the positions 1 to 13 that IsValidStorageDatasTable
                                // checks. The VideoPreviewURLs and PropertyOptionsDictionary
                                // columns land in the *Serialized properties.
                                asset = new GalveraStorageData
                                {
                                    AssetId = reader.SafeGetString(index++),
                                    Derivative = reader.SafeGetString(index++),
                                    ContentGuid = reader.SafeGetGuid(index++),
                                    AssetType = reader.SafeGetString(index++),
                                    Name = reader.SafeGetString(index++),
                                    ImageUrl = reader.SafeGetString(index++),
                                    Original = reader.SafeGetString(index++),
                                    FileSize = reader.SafeGetInt64(index++),
                                    VideoPreviewURLsSerialized = reader.SafeGetString(index++),
                                    PropertyOptionsDictionarySerialized = reader.SafeGetString(index++),
                                    TransformBaseUrl = reader.SafeGetString(index++),
                                    Description = reader.SafeGetString(index++),
                                    Tags = reader.SafeGetString(index)
                                };
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    result = false;
                    // The logged text carries the SQL statement but not the parameter values.
                    Logger.Error($"An error occurred in {nameof(GalveraApplicationDbContext)} with the following SQL: {sqlCommand}",
                        exception);
                }

                return result;
            });

            return asset;
        }

        /// <summary>
        /// Returns the first sitemap row whose Type equals the argument, or null when none matches
        /// or the query fails.
        /// </summary>
        public GalveraSitemapData FindSitemap(string type)
        {
            var sqlCommand = @"SELECT TOP (1) * FROM dbo.GalveraSitemaps
                               WHERE Type = @type;";

            GalveraSitemapData sitemap = null;

            _executor.Execute(() =>
            {
                var result = true;
                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        command.AddParameter("type", type);

                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                int index = 0;
                                reader.Read();
                                // After Id and Type the index is 2, so index+1 reads ordinal 3,
                                // which is the Modified column in the layout
                                // SitemapsSqlCreateTableCommand creates (Id 0, Type 1, Data 2,
                                // Modified 3). Data itself is read by name and leaves index
                                // untouched.
                                sitemap = new GalveraSitemapData
                                {
                                    Id = reader.SafeGetInt(index++),
                                    Type = reader.SafeGetString(index++),
                                    Data = reader.SafeGetBinary("Data"),
                                    ModifiedUtc = reader.SafeGetDateTime(index+1)
                                };
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    result = false;
                    Logger.Error($"An error occurred in {nameof(GalveraApplicationDbContext)} with the following SQL: {sqlCommand}",
                        exception);
                }

                return result;
            });

            return sitemap;
        }

        /// <summary>
        /// Reads one row of the configuration table, taking Id, AccessToken, RefreshToken and
        /// LastUpdated by positions 0 to 3, the order IsValidConfigurationTable checks. There is no
        /// WHERE or ORDER BY, so when the table holds several rows SQL Server does not fix which
        /// one is returned.
        /// </summary>
        public GalveraConfigurationData FindConfiguration()
        {
            var sqlCommand = @"SELECT TOP (1) * FROM dbo.GalveraConfiguration;";

            GalveraConfigurationData configurationData = null;

            _executor.Execute(() =>
            {
                var result = true;
                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                int index = 0;
                                reader.Read();
                                configurationData = new GalveraConfigurationData
                                {
                                    Id = reader.SafeGetInt(index++),
                                    AccessToken = reader.SafeGetString(index++),
                                    RefreshToken = reader.SafeGetString(index++),
                                    LastUpdatedUtc = reader.SafeGetDateTime(index)
                                };
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    result = false;
                    Logger.Error($"An error occurred in {nameof(GalveraApplicationDbContext)} with the following SQL: {sqlCommand}",
                        exception);
                }

                return result;
            });


            return configurationData;
        }

        /// <summary>
        /// Loads every asset row into a list that is fully built before returning. No rows or a
        /// failure yields an empty list, and a failure part way through keeps the rows already
        /// added.
        /// </summary>
        public IEnumerable<GalveraStorageData> FindAssets()
        {
            var sqlCommand = @"SELECT * FROM dbo.GalveraStorageDatas;";

            var assets = new List<GalveraStorageData>();

            _executor.Execute(() =>
            {
                var result = true;
                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                // index is reset for each row because the same ordinals 0 to 12
                                // are read again after every Read.
                                while (reader.Read())
                                {
                                    int index = 0;
                                    var asset = new GalveraStorageData
                                    {
                                        AssetId = reader.SafeGetString(index++),
                                        Derivative = reader.SafeGetString(index++),
                                        ContentGuid = reader.SafeGetGuid(index++),
                                        AssetType = reader.SafeGetString(index++),
                                        Name = reader.SafeGetString(index++),
                                        ImageUrl = reader.SafeGetString(index++),
                                        Original = reader.SafeGetString(index++),
                                        FileSize = reader.SafeGetInt64(index++),
                                        VideoPreviewURLsSerialized = reader.SafeGetString(index++),
                                        PropertyOptionsDictionarySerialized = reader.SafeGetString(index++),
                                        TransformBaseUrl = reader.SafeGetString(index++),
                                        Description = reader.SafeGetString(index++),
                                        Tags = reader.SafeGetString(index)
                                    };

                                    assets.Add(asset);
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    result = false;
                    Logger.Error($"An error occurred in {nameof(GalveraApplicationDbContext)} with the following SQL: {sqlCommand}",
                        exception);
                }

                return result;
            });

            return assets;
        }

        public IEnumerable<GalveraStorageData> FindAssets(string assetId)
        {
            var sqlCommand = @"SELECT * FROM dbo.GalveraStorageDatas
                               WHERE AssetId = @AssetId;";

            var assets = new List<GalveraStorageData>();

            _executor.Execute(() =>
            {
                var result = true;
                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = "@AssetId";
                        parameter.Value = assetId;
                        command.Parameters.Add(parameter);

                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    int index = 0;
                                    var asset = new GalveraStorageData
                                    {
                                        AssetId = reader.SafeGetString(index++),
                                        Derivative = reader.SafeGetString(index++),
                                        ContentGuid = reader.SafeGetGuid(index++),
                                        AssetType = reader.SafeGetString(index++),
                                        Name = reader.SafeGetString(index++),
                                        ImageUrl = reader.SafeGetString(index++),
                                        Original = reader.SafeGetString(index++),
                                        FileSize = reader.SafeGetInt64(index++),
                                        VideoPreviewURLsSerialized = reader.SafeGetString(index++),
                                        PropertyOptionsDictionarySerialized = reader.SafeGetString(index++),
                                        TransformBaseUrl = reader.SafeGetString(index++),
                                        Description = reader.SafeGetString(index++),
                                        Tags = reader.SafeGetString(index)
                                    };

                                    assets.Add(asset);
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    result = false;
                    Logger.Error($"An error occurred in {nameof(GalveraApplicationDbContext)} with the following SQL: {sqlCommand}",
                        exception);
                }

                return result;
            });


            return assets;
        }

        /// <summary>
        /// Deletes the row for the asset/derivative pair. A missing row is not an error, and
        /// failures are only logged, so callers cannot tell whether anything was removed.
        /// </summary>
        public void DeleteAsset(string assetId, string derivative)
        {
            var sqlCommand = @"DELETE FROM dbo.GalveraStorageDatas WHERE AssetId = @assetId AND Derivative = @derivative;";
            _executor.Execute(() =>
            {
                var result = true;

                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        command.AddParameter("assetId", assetId);
                        command.AddParameter("derivative", derivative);

                        // ADO.NET treats a parameter whose Value is null as not supplied, which
                        // makes the command fail. Nulls are therefore sent as DBNull.Value, which
                        // SQL Server stores as NULL. The cast assumes the executor creates
                        // SqlClient commands.
                        foreach (SqlParameter param in command.Parameters)
                        {
                            if (param.Value == null) param.Value = DBNull.Value;
                        }

                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception exception)
                {
                    result = false;
                    Logger.Error($"An error occurred in {nameof(GalveraApplicationDbContext)} with the following SQL: {sqlCommand}",
                           exception);
                }

                return result;
            });
        }

        /// <summary>
        /// Adds one asset row. The VALUES placeholders must keep the names bound in
        /// ExecuteAssetNonQuery, and the column list maps the *Serialized properties onto
        /// VideoPreviewURLs and PropertyOptionsDictionary.
        /// </summary>
        public void InsertAsset(GalveraStorageData asset)
        {
            var sqlCommand = @"INSERT INTO dbo.GalveraStorageDatas (AssetId, Derivative, ContentGuid, AssetType, Name, ImageUrl, Original, FileSize, VideoPreviewURLs, PropertyOptionsDictionary, TransformBaseUrl, Description, Tags)
                               VALUES (@assetId, @derivative, @contentGuid, @assetType, @name, @imageUrl, @original, @fileSize, @videoPreviewURLsSerialized, @propertyOptionsDictionarySerialized, @transformBaseUrl, @description, @tags);";

            ExecuteAssetNonQuery(sqlCommand, asset);
        }

        /// <summary>
        /// Adds a sitemap row with an Id chosen by the caller, since the created table's Id is a
        /// plain primary key with no generated value. A repeated Id violates that key, and the
        /// error is logged rather than thrown.
        /// </summary>
        public void InsertSitemap(GalveraSitemapData sitemapData)
        {
            var sqlCommand = @"INSERT INTO dbo.GalveraSitemaps (Id, Type, Data, Modified)
                               VALUES (@id, @type, @data, @modified);";

            ExecuteSitemapNonQuery(sqlCommand, sitemapData);
        }

        /// <summary>
        /// Adds a configuration row with an Id supplied by the caller. The placeholders match the
        /// names bound in ExecuteConfigurationNonQuery.
        /// </summary>
        public void InsertConfiguration(GalveraConfigurationData configurationData)
        {
            var sqlCommand = @"INSERT INTO dbo.GalveraConfiguration (Id, AccessToken, RefreshToken, LastUpdated)
                               VALUES (@id, @accessToken, @refreshToken, @lastUpdated);";

            ExecuteConfigurationNonQuery(sqlCommand, configurationData);
        }

        /// <summary>
        /// Rewrites every column of the asset row matched by its AssetId and Derivative, using the
        /// same thirteen bound parameters as InsertAsset.
        /// </summary>
        public void UpdateAsset(GalveraStorageData asset)
        {
            var sqlCommand = @"UPDATE dbo.GalveraStorageDatas 
                               SET AssetId = @assetId, Derivative = @derivative, ContentGuid = @contentGuid, AssetType = @assetType, Name = @name, ImageUrl = @imageUrl, Original = @original, FileSize = @fileSize, VideoPreviewURLs = @videoPreviewURLsSerialized, PropertyOptionsDictionary = @propertyOptionsDictionarySerialized, TransformBaseUrl = @transformBaseUrl, Description = @description, Tags = @tags
                               WHERE AssetId = @AssetId AND Derivative = @Derivative;";

            ExecuteAssetNonQuery(sqlCommand, asset);
        }

        /// <summary>
        /// Id is both matched and assigned from the same value, so a row keeps its key. A sitemap
        /// whose Id is not yet stored updates nothing and raises no error.
        /// </summary>
        public void UpdateSitemap(GalveraSitemapData sitemapData)
        {
            var sqlCommand = @"UPDATE dbo.GalveraSitemaps 
                               SET Id = @id, Type = @type, Data = @data, Modified = @modified
                               WHERE Id = @id;";

            ExecuteSitemapNonQuery(sqlCommand, sitemapData);
        }

        /// <summary>
        /// Works like UpdateSitemap: the row with the given Id has its tokens and time replaced,
        /// and an unknown Id changes nothing.
        /// </summary>
        public void UpdateConfiguration(GalveraConfigurationData configurationData)
        {
            var sqlCommand = @"UPDATE dbo.GalveraConfiguration 
                               SET Id = @id, AccessToken = @accessToken, RefreshToken = @refreshToken, LastUpdated = @lastUpdated
                               WHERE Id = @id;";

            ExecuteConfigurationNonQuery(sqlCommand, configurationData);
        }

        /// <summary>
        /// Confirms that the asset table's columns sit at the positions the readers index by
        /// ordinal. A missing table, a failed query or any name out of place returns false. Columns
        /// after position 13 are not checked.
        /// </summary>
        public bool IsValidStorageDatasTable()
        {
            const string sqlCommand = @"SELECT
	                                COLUMN_NAME, ORDINAL_POSITION
                                FROM
  	                                INFORMATION_SCHEMA.COLUMNS
                                WHERE
	                                TABLE_NAME = 'GalveraStorageDatas'";

            var columns = new Dictionary<string, string>();

            _executor.Execute(() =>
            {
                var result = true;
                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // Keys are the 1-based ordinal positions as strings, so the
                                    // lookups below use "1" to "13". The query filters only on
                                    // table name, so a same-named table in another schema repeats
                                    // an ordinal and Add throws. The check then runs on the
                                    // columns read before the logged error.
                                    columns.Add(reader["ORDINAL_POSITION"].ToString(), reader["COLUMN_NAME"].ToString());
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    result = false;
                    Logger.Error($"An error occurred in {nameof(GalveraApplicationDbContext)} with the following SQL: {sqlCommand}",
                                        exception);
                }

                return result;
            });

            // GetValueOrDefault gives null for an absent position, so a table with 12 columns
            // fails at "13" and a missing table fails at "1".
            return columns.GetValueOrDefault("1") == "AssetId" &&
                   columns.GetValueOrDefault("2") == "Derivative" &&
                   columns.GetValueOrDefault("3") == "ContentGuid" &&
                   columns.GetValueOrDefault("4") == "AssetType" &&
                   columns.GetValueOrDefault("5") == "Name" &&
                   columns.GetValueOrDefault("6") == "ImageUrl" &&
                   columns.GetValueOrDefault("7") == "Original" &&
                   columns.GetValueOrDefault("8") == "FileSize" &&
                   columns.GetValueOrDefault("9") == "VideoPreviewURLs" &&
                   columns.GetValueOrDefault("10") == "PropertyOptionsDictionary" &&
                   columns.GetValueOrDefault("11") == "TransformBaseUrl" &&
                   columns.GetValueOrDefault("12") == "Description" &&
                   columns.GetValueOrDefault("13") == "Tags";
        }

        /// <summary>
        /// Applies the same check to the configuration table: positions 1 to 4 must be Id,
        /// AccessToken, RefreshToken and LastUpdated, which FindConfiguration reads as 0 to 3.
        /// </summary>
        public bool IsValidConfigurationTable()
        {
            const string sqlCommand = @"SELECT
	                                COLUMN_NAME, ORDINAL_POSITION
                                FROM
  	                                INFORMATION_SCHEMA.COLUMNS
                                WHERE
	                                TABLE_NAME = 'GalveraConfiguration'";

            var columns = new Dictionary<string, string>();

            _executor.Execute(() =>
            {
                var result = true;
                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    columns.Add(reader["ORDINAL_POSITION"].ToString(), reader["COLUMN_NAME"].ToString());
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    result = false;
                    Logger.Error($"An error occurred in {nameof(GalveraApplicationDbContext)} with the following SQL: {sqlCommand}",
                                        exception);
                }

                return result;
            });

            return columns.GetValueOrDefault("1") == "Id" &&
                   columns.GetValueOrDefault("2") == "AccessToken" &&
                   columns.GetValueOrDefault("3") == "RefreshToken" &&
                   columns.GetValueOrDefault("4") == "LastUpdated";
        }

        /// <summary>
        /// Binds the thirteen asset fields under fixed names shared by the INSERT and UPDATE texts,
        /// then executes without reading any results. Failures are logged and not rethrown.
        /// </summary>
        private void ExecuteAssetNonQuery(string sqlCommand, GalveraStorageData asset)
        {
            _executor.Execute(() =>
            {
                var result = true;
                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        command.AddParameter("assetId", asset.AssetId);
                        command.AddParameter("derivative", asset.Derivative);
                        command.AddParameter("contentGuid", asset.ContentGuid);
                        command.AddParameter("assetType", asset.AssetType);
                        command.AddParameter("name", asset.Name);
                        command.AddParameter("imageUrl", asset.ImageUrl);
                        command.AddParameter("original", asset.Original);
                        command.AddParameter("fileSize", asset.FileSize);
                        command.AddParameter("videoPreviewURLsSerialized", asset.VideoPreviewURLsSerialized);
                        command.AddParameter("propertyOptionsDictionarySerialized", asset.PropertyOptionsDictionarySerialized);
                        command.AddParameter("transformBaseUrl", asset.TransformBaseUrl);
                        command.AddParameter("description", asset.Description);
                        command.AddParameter("tags", asset.Tags);

                        // Fields left null on the asset, such as an unset Description or Tags, are
                        // sent as DBNull.Value for the reason given in DeleteAsset.
                        foreach (SqlParameter param in command.Parameters)
                        {
                            if (param.Value == null) param.Value = DBNull.Value;
                        }

                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception exception)
                {
                    result = false;
                    Logger.Error($"An error occurred in {nameof(GalveraApplicationDbContext)} with the following SQL: {sqlCommand}",
                        exception);
                }

                return result;
            });
        }

        /// <summary>
        /// Binds id, type, data and modified from the sitemap. ModifiedUtc feeds the Modified
        /// column, and a null Data array becomes NULL through the loop below.
        /// </summary>
        private void ExecuteSitemapNonQuery(string sqlCommand, GalveraSitemapData sitemapData)
        {
            _executor.Execute(() =>
            {
                var result = true;

                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        command.AddParameter("id", sitemapData.Id);
                        command.AddParameter("type", sitemapData.Type);
                        command.AddParameter("data", sitemapData.Data);
                        command.AddParameter("modified", sitemapData.ModifiedUtc);

                        foreach (SqlParameter param in command.Parameters)
                        {
                            if (param.Value == null) param.Value = DBNull.Value;
                        }

                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception exception)
                {
                    result = false;
                    Logger.Error($"An error occurred in {nameof(GalveraApplicationDbContext)} with the following SQL: {sqlCommand}",
                        exception);
                }

                return result;
            });
        }

        /// <summary>
        /// Binds the configuration fields. A null AccessToken or RefreshToken is stored as NULL
        /// through the loop below, and LastUpdatedUtc feeds the LastUpdated column.
        /// </summary>
        private void ExecuteConfigurationNonQuery(string sqlCommand, GalveraConfigurationData configurationData)
        {
            _executor.Execute(() =>
            {
                var result = true;

                try
                {
                    using (var command = _executor.CreateCommand(sqlCommand, CommandType.Text))
                    {
                        command.AddParameter("id", configurationData.Id);
                        command.AddParameter("accessToken", configurationData.AccessToken);
                        command.AddParameter("refreshToken", configurationData.RefreshToken);
                        command.AddParameter("lastUpdated", configurationData.LastUpdatedUtc);

                        foreach (SqlParameter param in command.Parameters)
                        {
                            if (param.Value == null) param.Value = DBNull.Value;
                        }

                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception exception)
                {
                    result = false;
                    Logger.Error($"An error occurred in {nameof(GalveraApplicationDbContext)} with the following SQL: {sqlCommand}",
                        exception);
                }

                return result;
            });
        }
    }
}
