using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace ZENVIVIK
{
    /// <summary>
    /// Creates the SQL table [dbo].[key_table] for an XSD table on an already open connection.
    /// Every column of the DataTable becomes a nullable column of the same name, typed from its
    /// .NET type; the caller adds the Internal_ID identity column afterwards.
    /// </summary>
    public class SRS_SQL_TableCreator
    {
        /// <summary>
        /// Columns whose values are kept as text: they are created as NVARCHAR(MAX) whatever type
        /// the schema gives them.
        /// </summary>
        public static List<string> ColumnExceptionList { get; set; }

        public string DestinationTableName { get; set; }

        private SqlConnection _Connection;

        public SRS_SQL_TableCreator(SqlConnection Connection)
        {
            _Connection = Connection;
        }

        public void CreateFromDataTable(DataTable Table, string TableGUID)
        {
            StringBuilder Columns = new StringBuilder();
            foreach (DataColumn Column in Table.Columns)
            {
                if (Columns.Length > 0)
                {
                    Columns.Append(", ");
                }

                Columns.Append("[" + Column.ColumnName.Replace("]", "]]") + "] " + GetSqlType(Column) + " NULL");
            }

            string CreateSQLData = "CREATE TABLE [dbo].[" + (TableGUID + "_" + DestinationTableName).Replace("]", "]]") + "] (" + Columns + ")";
            using (SqlCommand cmd = new SqlCommand(CreateSQLData, _Connection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private static string GetSqlType(DataColumn Column)
        {
            if (ColumnExceptionList != null && ColumnExceptionList.Contains(Column.ColumnName))
            {
                return "NVARCHAR(MAX)";
            }

            switch (Type.GetTypeCode(Column.DataType))
            {
                case TypeCode.Boolean: return "BIT";
                case TypeCode.Byte: return "TINYINT";
                case TypeCode.Int16: return "SMALLINT";
                case TypeCode.Int32: return "INT";
                case TypeCode.Int64: return "BIGINT";
                case TypeCode.Decimal: return "DECIMAL(38,10)";
                case TypeCode.Double: return "FLOAT";
                case TypeCode.Single: return "REAL";
                case TypeCode.DateTime: return "DATETIME";
                default: return "NVARCHAR(MAX)";
            }
        }
    }
}
