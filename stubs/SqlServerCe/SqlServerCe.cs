/*
 * A stand-in for SQL Server Compact, built on Microsoft.Data.Sqlite, because no package serves
 * SQL Server Compact for this platform. An .sdf file is here a SQLite database whose tables were
 * created with SQL CE's own DDL (such as "Id int IDENTITY(1,1) NOT NULL", "Name nvarchar(50)").
 * Opening a connection attaches an in-memory database named INFORMATION_SCHEMA and fills the
 * tables SQL CE would offer there from SQLite's catalog. The password in the connection string is
 * taken and not checked: SQLite as bundled has no encryption. Only the members the SQL CE reader
 * of the migration program uses are here.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// A connection to an .sdf file (a SQLite database) with an INFORMATION_SCHEMA filled on Open.
    /// </summary>
    public class SqlCeConnection
    {
        #region Connection

        private SqliteConnection inner;

        /// <summary>
        /// Takes a string such as "Data Source = /path/a.sdf;Password = p". A missing file is
        /// only noticed on Open, which then throws, as SQL CE does.
        /// </summary>
        public SqlCeConnection(string connectionString)
        {
            DbConnectionStringBuilder given = new DbConnectionStringBuilder();
            given.ConnectionString = connectionString;
            object dataSource;
            given.TryGetValue("Data Source", out dataSource);

            // ReadWrite does not create a missing file; no pooling, as files get deleted and made again.
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = Convert.ToString(dataSource);
            builder.Mode = SqliteOpenMode.ReadWrite;
            builder.Pooling = false;
            inner = new SqliteConnection(builder.ToString());
        }

        public ConnectionState State { get { return inner.State; } }

        /// <summary>The SQLite connection the commands run on.</summary>
        internal SqliteConnection Inner { get { return inner; } }

        /// <summary>
        /// Opens the file and fills INFORMATION_SCHEMA again; it lives in memory, so Close drops it.
        /// </summary>
        public void Open()
        {
            inner.Open();
            FillInformationSchema();
        }

        public void Close()
        {
            inner.Close();
        }

        #endregion

        #region INFORMATION_SCHEMA

        /// <summary>WHERE condition for the user tables of the file in sqlite_master m.</summary>
        private const string IsUserTable = "m.type = 'table' AND m.name NOT LIKE 'sqlite\\_%' ESCAPE '\\'";

        /// <summary>
        /// Creates the INFORMATION_SCHEMA tables and fills them from the catalog. SQLite keeps no
        /// names for its automatic indexes (sqlite_autoindex_T_n) and foreign keys, so they are
        /// named PK_T_n or UQ_T_n and FK_T_id here.
        /// </summary>
        private void FillInformationSchema()
        {
            Execute("ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA");
            // TEXT and INTEGER columns, so readers see strings and longs.
            Execute("CREATE TABLE INFORMATION_SCHEMA.TABLES (TABLE_NAME TEXT); " +
                "CREATE TABLE INFORMATION_SCHEMA.COLUMNS (TABLE_NAME TEXT, COLUMN_NAME TEXT, DATA_TYPE TEXT, " +
                "IS_NULLABLE TEXT, CHARACTER_MAXIMUM_LENGTH INTEGER, COLUMN_DEFAULT TEXT, AUTOINC_SEED INTEGER, " +
                "AUTOINC_INCREMENT INTEGER, DESCRIPTION TEXT); " +
                "CREATE TABLE INFORMATION_SCHEMA.INDEXES (TABLE_NAME TEXT, INDEX_NAME TEXT, PRIMARY_KEY INTEGER, " +
                "[UNIQUE] INTEGER, COLLATION INTEGER, COLUMN_NAME TEXT); " +
                "CREATE TABLE INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS (CONSTRAINT_NAME TEXT, " +
                "CONSTRAINT_TABLE_NAME TEXT, UNIQUE_CONSTRAINT_TABLE_NAME TEXT, UPDATE_RULE TEXT, DELETE_RULE TEXT, " +
                "DESCRIPTION TEXT); " +
                "CREATE TABLE INFORMATION_SCHEMA.KEY_COLUMN_USAGE (CONSTRAINT_CATALOG TEXT, CONSTRAINT_SCHEMA TEXT, " +
                "CONSTRAINT_NAME TEXT, TABLE_CATALOG TEXT, TABLE_SCHEMA TEXT, TABLE_NAME TEXT, COLUMN_NAME TEXT, " +
                "ORDINAL_POSITION INTEGER)");

            Execute("INSERT INTO INFORMATION_SCHEMA.TABLES SELECT m.name FROM main.sqlite_master m " +
                "WHERE " + IsUserTable + " ORDER BY m.rowid");

            // One row per key column. pragma_index_list numbers the newest index 0, hence seq DESC
            // for creation order; 18 skips the 17 characters of "sqlite_autoindex_".
            Execute("INSERT INTO INFORMATION_SCHEMA.INDEXES SELECT m.name, " +
                "CASE WHEN l.name LIKE 'sqlite\\_autoindex\\_%' ESCAPE '\\' " +
                "THEN (CASE l.origin WHEN 'pk' THEN 'PK_' ELSE 'UQ_' END) || substr(l.name, 18) ELSE l.name END, " +
                "l.origin = 'pk', l.[unique], CASE x.[desc] WHEN 1 THEN 2 ELSE 1 END, x.name " +
                "FROM main.sqlite_master m, pragma_index_list(m.name, 'main') l, " +
                "pragma_index_xinfo(l.name, 'main') x " +
                "WHERE " + IsUserTable + " AND x.key = 1 ORDER BY m.rowid, l.seq DESC, x.seqno");

            // pragma_foreign_key_list gives one row per key column; seq 0 is the first of each key.
            Execute("INSERT INTO INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS SELECT 'FK_' || m.name || '_' || f.id, " +
                "m.name, f.[table], f.on_update, f.on_delete, NULL " +
                "FROM main.sqlite_master m, pragma_foreign_key_list(m.name, 'main') f " +
                "WHERE " + IsUserTable + " AND f.seq = 0 ORDER BY m.rowid, f.id");
            Execute("INSERT INTO INFORMATION_SCHEMA.KEY_COLUMN_USAGE " +
                "SELECT NULL, NULL, 'FK_' || m.name || '_' || f.id, NULL, NULL, m.name, f.[from], f.seq + 1 " +
                "FROM main.sqlite_master m, pragma_foreign_key_list(m.name, 'main') f " +
                "WHERE " + IsUserTable + " ORDER BY m.rowid, f.id, f.seq");

            FillColumns();
        }

        /// <summary>
        /// Fills COLUMNS from each column's declared type, e.g. "int IDENTITY(1,1)", "nvarchar(50)":
        /// the first word lower-cased is the type, a number in parentheses right after it the
        /// length, and IDENTITY(seed, step) the seed and increment.
        /// </summary>
        private void FillColumns()
        {
            Regex typeAndLength = new Regex(@"^\s*(\w*)\s*(?:\(\s*(\d+))?");
            Regex identity = new Regex(@"IDENTITY\s*\(\s*(-?\d+)\s*,\s*(-?\d+)\s*\)", RegexOptions.IgnoreCase);

            using (SqliteCommand read = inner.CreateCommand())
            using (SqliteCommand insert = inner.CreateCommand())
            {
                read.CommandText = "SELECT m.name, p.name, p.type, p.[notnull], p.dflt_value " +
                    "FROM main.sqlite_master m, pragma_table_info(m.name, 'main') p " +
                    "WHERE " + IsUserTable + " ORDER BY m.rowid, p.cid";
                insert.CommandText = "INSERT INTO INFORMATION_SCHEMA.COLUMNS VALUES ($table, $column, $type, " +
                    "$nullable, $length, $default, $seed, $increment, NULL)";

                using (SqliteDataReader reader = read.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string declared = reader.IsDBNull(2) ? String.Empty : reader.GetString(2);
                        Match type = typeAndLength.Match(declared);
                        Match ident = identity.Match(declared);

                        insert.Parameters.Clear();
                        insert.Parameters.AddWithValue("$table", reader.GetString(0));
                        insert.Parameters.AddWithValue("$column", reader.GetString(1));
                        insert.Parameters.AddWithValue("$type", type.Groups[1].Value.ToLowerInvariant());
                        insert.Parameters.AddWithValue("$nullable", reader.GetInt64(3) == 1 ? "NO" : "YES");
                        insert.Parameters.AddWithValue("$length", NumberOrNull(type.Groups[2]));
                        insert.Parameters.AddWithValue("$default", reader.GetValue(4));
                        insert.Parameters.AddWithValue("$seed", NumberOrNull(ident.Groups[1]));
                        insert.Parameters.AddWithValue("$increment", NumberOrNull(ident.Groups[2]));
                        insert.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>The group's number, or DBNull when the group did not match.</summary>
        private static object NumberOrNull(Group group)
        {
            return group.Success ? (object)Int64.Parse(group.Value) : DBNull.Value;
        }

        private void Execute(string sql)
        {
            using (SqliteCommand command = inner.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        #endregion
    }

    #region Command and parameters

    /// <summary>
    /// A SQL command; SQL CE's positional ? placeholders take the parameters in order.
    /// </summary>
    public class SqlCeCommand
    {
        private SqlCeConnection connection;
        private SqlCeParameterCollection parameters = new SqlCeParameterCollection();

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            this.connection = connection;
        }

        public string CommandText { get; set; }

        /// <summary>Kept only; the text is always run as SQL.</summary>
        public CommandType CommandType { get; set; }

        public SqlCeParameterCollection Parameters { get { return parameters; } }

        /// <summary>Nothing to do: the SQLite command is prepared when it runs.</summary>
        public void Prepare()
        {
        }

        public SqlCeDataReader ExecuteReader()
        {
            SqliteCommand command = CreateSqliteCommand();
            return new SqlCeDataReader(command.ExecuteReader(), command);
        }

        /// <summary>The first column of the first row (DBNull for NULL), or null when there is no row.</summary>
        public object ExecuteScalar()
        {
            using (SqliteCommand command = CreateSqliteCommand())
            {
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Rewrites each ? outside quotes and brackets to $p0, $p1, ... and binds the parameter at
        /// the same position; parameters beyond the number of ? are not bound.
        /// </summary>
        internal SqliteCommand CreateSqliteCommand()
        {
            StringBuilder sql = new StringBuilder();
            char quote = '\0';
            int count = 0;
            foreach (char c in CommandText)
            {
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '\'' || c == '"')
                    quote = c;
                else if (c == '[')
                    quote = ']';
                else if (c == '?')
                {
                    sql.Append("$p" + count++);
                    continue;
                }
                sql.Append(c);
            }

            SqliteCommand command = connection.Inner.CreateCommand();
            command.CommandText = sql.ToString();
            for (int i = 0; i < count && i < parameters.Count; i++)
                command.Parameters.AddWithValue("$p" + i, parameters[i].Value ?? DBNull.Value);
            return command;
        }
    }

    /// <summary>The parameters of a command, by position or by ParameterName.</summary>
    public class SqlCeParameterCollection : KeyedCollection<string, SqlCeParameter>
    {
        protected override string GetKeyForItem(SqlCeParameter item)
        {
            return item.ParameterName;
        }
    }

    /// <summary>A command parameter; the SqlDbType is taken and not used.</summary>
    public class SqlCeParameter
    {
        public SqlCeParameter(string name, SqlDbType type)
        {
            ParameterName = name;
        }

        public SqlCeParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        /// <summary>The key in the command's parameter collection, so it is set only here.</summary>
        public string ParameterName { get; private set; }

        public object Value { get; set; }
    }

    #endregion

    #region Data adapter and reader

    /// <summary>Loads the rows of a command into a DataTable.</summary>
    public class SqlCeDataAdapter
    {
        private SqlCeCommand command;

        public SqlCeDataAdapter(SqlCeCommand command)
        {
            this.command = command;
        }

        /// <summary>Adds the command's rows (and any missing columns) to the table; returns how many.</summary>
        public int Fill(DataTable table)
        {
            using (SqliteCommand sqliteCommand = command.CreateSqliteCommand())
            using (SqliteDataReader reader = sqliteCommand.ExecuteReader())
            {
                int before = table.Rows.Count;
                table.Load(reader);
                return table.Rows.Count - before;
            }
        }
    }

    /// <summary>
    /// Forward-only rows of a command; every member delegates to the SQLite reader, and Close also
    /// disposes the SQLite command.
    /// </summary>
    public class SqlCeDataReader : DbDataReader
    {
        private SqliteDataReader reader;
        private SqliteCommand command;

        internal SqlCeDataReader(SqliteDataReader reader, SqliteCommand command)
        {
            this.reader = reader;
            this.command = command;
        }

        public override void Close()
        {
            reader.Close();
            command.Dispose();
        }

        public override bool Read() => reader.Read();
        public override bool NextResult() => reader.NextResult();
        public override int Depth => reader.Depth;
        public override int FieldCount => reader.FieldCount;
        public override bool HasRows => reader.HasRows;
        public override bool IsClosed => reader.IsClosed;
        public override int RecordsAffected => reader.RecordsAffected;
        public override object this[int ordinal] => reader[ordinal];
        public override object this[string name] => reader[name];
        public override string GetName(int ordinal) => reader.GetName(ordinal);
        public override int GetOrdinal(string name) => reader.GetOrdinal(name);
        public override string GetDataTypeName(int ordinal) => reader.GetDataTypeName(ordinal);
        /// <summary>The type of the current row's value (byte[] for a blob), as SQLite reports it.</summary>
        public override Type GetFieldType(int ordinal) => reader.GetFieldType(ordinal);
        public override object GetValue(int ordinal) => reader.GetValue(ordinal);
        public override int GetValues(object[] values) => reader.GetValues(values);
        public override bool IsDBNull(int ordinal) => reader.IsDBNull(ordinal);
        public override bool GetBoolean(int ordinal) => reader.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
            => reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
            => reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override DateTime GetDateTime(int ordinal) => reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => reader.GetDouble(ordinal);
        public override float GetFloat(int ordinal) => reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => reader.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => reader.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => reader.GetInt64(ordinal);
        public override string GetString(int ordinal) => reader.GetString(ordinal);
        public override IEnumerator GetEnumerator() => reader.GetEnumerator();
    }

    #endregion
}
