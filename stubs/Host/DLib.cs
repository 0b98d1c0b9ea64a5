// Stand-in for the host product's event database library (DLibCommon, DLibConnector): only what the
// collector uses. The events table lives in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DLibCommon.Interfaces;
using DLibCommon.Row;

namespace DLibCommon
{
    public enum ImportanceLevel
    {
        Undefined
    }

    public static class ByteConverter
    {
        public static byte[] ToByteArray(string value)
        {
            return Encoding.UTF8.GetBytes(value);
        }

        public static byte[] ToByteArray(DateTime value)
        {
            return BitConverter.GetBytes(value.ToBinary());
        }

        public static byte[] ToByteArray(Int32 value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] ToByteArray(Int64 value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] ToByteArray(double value)
        {
            return BitConverter.GetBytes(value);
        }
    }

    public static class FieldMappings
    {
        /// <summary>The field name as a column name of the events table.</summary>
        public static string SanitizeFieldName(string name)
        {
            return name.Trim().ToLowerInvariant();
        }
    }
}

namespace DLibCommon.Interfaces
{
    public interface IDTable
    {
        bool HasCol(string name);
        int GetColNoByName(string name);
        TypeCode GetColumnType(int colNo);
        void AddDynamicColumn(string name, TypeCode type, bool indexed);
    }
}

namespace DLibCommon.Row
{
    public class DTable : IDTable
    {
        private readonly List<KeyValuePair<string, TypeCode>> columns = new List<KeyValuePair<string, TypeCode>>();

        public DTable(params KeyValuePair<string, TypeCode>[] fixedColumns)
        {
            columns.AddRange(fixedColumns);
        }

        public bool HasCol(string name)
        {
            return GetColNoByName(name) >= 0;
        }

        public int GetColNoByName(string name)
        {
            lock (columns)
            {
                return columns.FindIndex(c => String.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        public TypeCode GetColumnType(int colNo)
        {
            lock (columns)
            {
                return columns[colNo].Value;
            }
        }

        public void AddDynamicColumn(string name, TypeCode type, bool indexed)
        {
            lock (columns)
            {
                if (!HasCol(name))
                {
                    columns.Add(new KeyValuePair<string, TypeCode>(name, type));
                }
            }
        }
    }

    public class DRow
    {
        private readonly Dictionary<string, byte[]> values = new Dictionary<string, byte[]>();

        public DRow(IDTable table)
        {
            TableInfo = table;
        }

        public IDTable TableInfo { get; private set; }

        public bool HasValues
        {
            get { return values.Count > 0; }
        }

        public void SetValue(string column, byte[] value)
        {
            values[column] = value;
        }

        /// <summary>The row as column=value pairs, each value decoded by its column's type.</summary>
        public override string ToString()
        {
            return String.Join("\t", values.Select(v => v.Key + "=" + Decode(v.Key, v.Value)));
        }

        private string Decode(string column, byte[] value)
        {
            int colNo = TableInfo.GetColNoByName(column);
            switch (colNo < 0 ? TypeCode.String : TableInfo.GetColumnType(colNo))
            {
                case TypeCode.DateTime: return DateTime.FromBinary(BitConverter.ToInt64(value, 0)).ToString("yyyy-MM-dd HH:mm:ss");
                case TypeCode.Int32: return BitConverter.ToInt32(value, 0).ToString();
                case TypeCode.Int64: return BitConverter.ToInt64(value, 0).ToString();
                case TypeCode.Double: return BitConverter.ToDouble(value, 0).ToString();
                default: return Encoding.UTF8.GetString(value);
            }
        }
    }
}

namespace DLibConnector
{
    public static class DLibAPI
    {
        private static readonly Dictionary<string, DTable> tables = new Dictionary<string, DTable>
        {
            { "events", new DTable(
                Column("log format", TypeCode.String), Column("date", TypeCode.DateTime), Column("time", TypeCode.DateTime),
                Column("monitored machine", TypeCode.String), Column("importance", TypeCode.Int32),
                Column("in work hours", TypeCode.Int32), Column("event id", TypeCode.Int32), Column("log name", TypeCode.String)) }
        };

        private static KeyValuePair<string, TypeCode> Column(string name, TypeCode type)
        {
            return new KeyValuePair<string, TypeCode>(name, type);
        }

        public static IDTable MainDBaseGetTable(string name)
        {
            return tables[name];
        }

        /// <summary>n empty rows of the table.</summary>
        public static List<DRow> MainDBaseGetNRows(string name, int n)
        {
            return Enumerable.Range(0, n).Select(i => new DRow(tables[name])).ToList();
        }
    }
}
