// A stand-in for SqlDataReader, written for this project: only the members EF calls.
using System;
using System.Collections;
using System.Data.Common;
using System.Globalization;
using Npgsql;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// Reads through the Npgsql reader, converting numbers where EF asks for another type: a bit
    /// column is a smallint here and is read as bool, and COUNT(*) is a bigint read as int.
    /// </summary>
    public sealed class PgDataReader : DbDataReader
    {
        private readonly NpgsqlDataReader inner;

        internal PgDataReader(NpgsqlDataReader inner)
        {
            this.inner = inner;
        }

        public override int Depth { get { return inner.Depth; } }
        public override int FieldCount { get { return inner.FieldCount; } }
        public override bool HasRows { get { return inner.HasRows; } }
        public override bool IsClosed { get { return inner.IsClosed; } }
        public override int RecordsAffected { get { return inner.RecordsAffected; } }
        public override object this[int ordinal] { get { return inner[ordinal]; } }
        public override object this[string name] { get { return inner[name]; } }

        public override bool Read() { return inner.Read(); }
        public override bool NextResult() { return inner.NextResult(); }
        public override void Close() { inner.Close(); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        public override string GetName(int ordinal) { return inner.GetName(ordinal); }
        public override int GetOrdinal(string name) { return inner.GetOrdinal(name); }
        public override string GetDataTypeName(int ordinal) { return inner.GetDataTypeName(ordinal); }
        public override Type GetFieldType(int ordinal) { return inner.GetFieldType(ordinal); }
        public override object GetValue(int ordinal) { return inner.GetValue(ordinal); }
        public override int GetValues(object[] values) { return inner.GetValues(values); }
        public override bool IsDBNull(int ordinal) { return inner.IsDBNull(ordinal); }
        public override string GetString(int ordinal) { return inner.GetString(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return inner.GetDateTime(ordinal); }
        public override Guid GetGuid(int ordinal) { return inner.GetGuid(ordinal); }
        public override char GetChar(int ordinal) { return inner.GetChar(ordinal); }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        /// <summary>
        /// SqlDataReader.GetBoolean throws InvalidCastException for a column that is not bit. Here
        /// any number is converted, so a smallint 2 reads as true and 0 as false.
        /// </summary>
        public override bool GetBoolean(int ordinal)
        {
            object v = inner.GetValue(ordinal);
            return v is bool ? (bool)v : Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0;
        }

        /// <summary>
        /// Each of these getters converts the value rather than demanding the exact column type, as
        /// SqlDataReader does with an InvalidCastException. A bigint 5 read by GetInt32 gives 5,
        /// and a value too large for the target type throws OverflowException.
        /// </summary>
        public override byte GetByte(int ordinal) { return Convert.ToByte(inner.GetValue(ordinal), CultureInfo.InvariantCulture); }
        public override short GetInt16(int ordinal) { return Convert.ToInt16(inner.GetValue(ordinal), CultureInfo.InvariantCulture); }
        public override int GetInt32(int ordinal) { return Convert.ToInt32(inner.GetValue(ordinal), CultureInfo.InvariantCulture); }
        public override long GetInt64(int ordinal) { return Convert.ToInt64(inner.GetValue(ordinal), CultureInfo.InvariantCulture); }
        public override float GetFloat(int ordinal) { return Convert.ToSingle(inner.GetValue(ordinal), CultureInfo.InvariantCulture); }
        public override double GetDouble(int ordinal) { return Convert.ToDouble(inner.GetValue(ordinal), CultureInfo.InvariantCulture); }
        public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(inner.GetValue(ordinal), CultureInfo.InvariantCulture); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
