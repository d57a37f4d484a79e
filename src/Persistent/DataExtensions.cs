/*
 * Extension methods that read a column that may hold NULL as a default value instead of throwing,
 * and add a named parameter to a command.
 */
using System;
using System.Data;
using System.Data.Common;

namespace Galvera.Persistent
{
    /// <summary>
    /// Reading columns that may be NULL, and adding command parameters
    /// </summary>
    public static class DataExtensions
    {
        public static string SafeGetString(this IDataRecord reader, int index) =>
            reader.IsDBNull(index) ? null : reader.GetString(index);

        /// <summary>
        /// NULL reads back as Guid.Empty, as it reads as 0 or DateTime.MinValue below, so callers
        /// cannot tell a NULL column from one that stores that default.
        /// </summary>
        public static Guid SafeGetGuid(this IDataRecord reader, int index) =>
            reader.IsDBNull(index) ? Guid.Empty : reader.GetGuid(index);

        public static int SafeGetInt(this IDataRecord reader, int index) =>
            reader.IsDBNull(index) ? 0 : reader.GetInt32(index);

        public static long SafeGetInt64(this IDataRecord reader, int index) =>
            reader.IsDBNull(index) ? 0 : reader.GetInt64(index);

        public static DateTime SafeGetDateTime(this IDataRecord reader, int index) =>
            reader.IsDBNull(index) ? DateTime.MinValue : reader.GetDateTime(index);

        /// <summary>
        /// Unlike the other readers, this one finds the column by name, and GetOrdinal throws when
        /// no column has that name.
        /// </summary>
        public static byte[] SafeGetBinary(this IDataRecord reader, string name)
        {
            var index = reader.GetOrdinal(name);
            return reader.IsDBNull(index) ? null : (byte[])reader.GetValue(index);
        }

        public static void AddParameter(this DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A C# null is turned into DBNull.Value so that the parameter is sent as SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
