/*
 * Stand-in for the VistaDB engine, which no package registry serves. It keeps each database in a
 * SQLite file through Microsoft.Data.Sqlite and has only the members DataMigrationWizard calls.
 * SQLite declares identities, defaults, check constraints and foreign keys only in CREATE TABLE,
 * so adding one re-creates the table with the clause, its rows and indexes kept; foreign keys are
 * declared but not enforced. What SQLite has
 * no place for (passwords, cluster size, LCID, case sensitivity, code pages, descriptions,
 * captions, read-only, encryption, compression) is taken and not kept.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using VistaDB.DDA;
using VistaDB.Diagnostic;

namespace VistaDB
{
    #region Enumerations
    /// <summary>
    /// Each N type directly follows its plain type: the engine adds 1 to make a column Unicode.
    /// </summary>
    public enum VistaDBType
    {
        Char, NChar, VarChar, NVarChar, Text, NText,
        Int, BigInt, SmallInt, TinyInt, Bit, DateTime, Float, Real, Decimal, Money,
        Image, VarBinary, Binary, UniqueIdentifier, Timestamp
    }

    public enum VistaDBDatabaseOpenMode
    {
        ExclusiveReadWrite
    }

    public enum VistaDBReferentialIntegrity
    {
        None = 0,
        Cascade = 1,
        SetNull = 2,
        SetDefault = 3
    }
    #endregion
}

namespace VistaDB.Diagnostic
{
    #region class VistaDBException
    /// <summary>
    /// Carries an SQLite error.
    /// </summary>
    public class VistaDBException : Exception
    {
        public VistaDBException(Exception innerException) : base(innerException.Message, innerException)
        {
        }
    }
    #endregion
}

namespace VistaDB.DDA
{
    #region Interfaces
    public interface IVistaDBOperationCallbackStatus
    {
        int Operation { get; }
        string Message { get; }
    }

    public interface IVistaDBDDA
    {
        IVistaDBDatabase OpenDatabase(string fileName, VistaDBDatabaseOpenMode mode, string password);
        IVistaDBDatabase CreateDatabase(string fileName, bool exclusive, string password, int clusterSize,
                                        int lcid, bool caseSensitive);
    }

    public interface IVistaDBDatabase : IDisposable
    {
        string Description { get; set; }
        IVistaDBTableSchema NewTable(string tableName);
        IVistaDBTable CreateTable(IVistaDBTableSchema schema, bool exclusive, bool readOnly);
        IVistaDBTable OpenTable(string tableName, bool exclusive, bool readOnly);
        void Close();
    }

    public interface IVistaDBTableSchema
    {
        string Description { get; set; }
        void AddColumn(string columnName, VistaDBType type, int maxLength, int codePage);
        void AddColumn(string columnName, VistaDBType type);
        void DefineColumnAttributes(string columnName, bool allowNull, bool readOnly, bool encrypted,
                                    bool compressed, string caption, string description);
    }

    public interface IVistaDBTable
    {
        void Insert();
        void Put(int columnIndex, object value);
        void Post();
        void Close();
        void CreateIdentity(string columnName, string seedExpression, string stepExpression);
        void CreateDefaultValue(string columnName, string expression, bool useInUpdate, string description);
        void CreateIndex(string indexName, string keyExpression, bool primaryKey, bool unique);
        void CreateConstraint(string constraintName, string expression, string description,
                              bool onInsert, bool onUpdate, bool onDelete);
        void CreateForeignKey(string constraintName, string foreignKeyColumns, string primaryTable,
                              VistaDBReferentialIntegrity updateIntegrity,
                              VistaDBReferentialIntegrity deleteIntegrity, string description);
    }
    #endregion

    #region class VistaDBEngine
    public class VistaDBEngine
    {
        public static VistaDBEngine Connections { get; } = new VistaDBEngine();

        public IVistaDBDDA OpenDDA()
        {
            return new DDA();
        }
    }
    #endregion

    #region class DDA
    internal class DDA : IVistaDBDDA
    {
        public IVistaDBDatabase OpenDatabase(string fileName, VistaDBDatabaseOpenMode mode, string password)
        {
            return new Database(fileName, SqliteOpenMode.ReadWrite);
        }

        public IVistaDBDatabase CreateDatabase(string fileName, bool exclusive, string password, int clusterSize,
                                               int lcid, bool caseSensitive)
        {
            return new Database(fileName, SqliteOpenMode.ReadWriteCreate);
        }
    }
    #endregion

    #region class Database
    /// <summary>
    /// One open SQLite file; SQLite errors leave it as VistaDBException.
    /// </summary>
    internal class Database : IVistaDBDatabase
    {
        private SqliteConnection connection;

        /// <summary>
        /// Without pooling, so that closing the database frees the file, and without enforcing
        /// foreign keys, which re-creating a table would otherwise set off.
        /// </summary>
        public Database(string fileName, SqliteOpenMode mode)
        {
            this.connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = fileName,
                Mode = mode,
                Pooling = false,
                ForeignKeys = false
            }.ToString());
            try
            {
                this.connection.Open();
            }
            catch (SqliteException exc)
            {
                throw new VistaDBException(exc);
            }
        }

        public string Description { get; set; }

        internal static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Runs every statement of sql with values bound to $p0, $p1, ...
        /// </summary>
        internal int Execute(string sql, params object[] values)
        {
            try
            {
                using (SqliteCommand command = this.Command(sql, values))
                    return command.ExecuteNonQuery();
            }
            catch (SqliteException exc)
            {
                throw new VistaDBException(exc);
            }
        }

        /// <summary>
        /// The first column of every row that sql returns.
        /// </summary>
        internal List<string> Select(string sql, params object[] values)
        {
            List<string> result = new List<string>();
            try
            {
                using (SqliteCommand command = this.Command(sql, values))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        result.Add(reader.GetString(0));
                }
            }
            catch (SqliteException exc)
            {
                throw new VistaDBException(exc);
            }
            return result;
        }

        private SqliteCommand Command(string sql, object[] values)
        {
            SqliteCommand command = new SqliteCommand(sql, this.connection);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        public IVistaDBTableSchema NewTable(string tableName)
        {
            return new TableSchema(tableName);
        }

        /// <summary>
        /// CREATE TABLE with one column a line: "  "Name" NVarChar(50) NOT NULL".
        /// </summary>
        public IVistaDBTable CreateTable(IVistaDBTableSchema schema, bool exclusive, bool readOnly)
        {
            TableSchema tableSchema = (TableSchema)schema;
            this.Execute("CREATE TABLE " + Quote(tableSchema.TableName) + " (\n  " +
                         String.Join(",\n  ", tableSchema.Columns) + "\n)");
            return new Table(this, tableSchema.TableName);
        }

        public IVistaDBTable OpenTable(string tableName, bool exclusive, bool readOnly)
        {
            return new Table(this, tableName);
        }

        public void Close()
        {
            this.connection.Close();
        }

        public void Dispose()
        {
            this.connection.Dispose();
        }
    }
    #endregion

    #region class TableSchema
    internal class TableSchema : IVistaDBTableSchema
    {
        public TableSchema(string tableName)
        {
            this.TableName = tableName;
        }

        internal string TableName { get; }

        /// <summary>
        /// Column definitions in the order they were added.
        /// </summary>
        internal List<string> Columns { get; } = new List<string>();

        public string Description { get; set; }

        /// <summary>
        /// The width is written where it is given: NVarChar(50).
        /// </summary>
        public void AddColumn(string columnName, VistaDBType type, int maxLength, int codePage)
        {
            this.Columns.Add(Database.Quote(columnName) + " " + type + (maxLength > 0 ? "(" + maxLength + ")" : ""));
        }

        public void AddColumn(string columnName, VistaDBType type)
        {
            this.AddColumn(columnName, type, 0, 0);
        }

        public void DefineColumnAttributes(string columnName, bool allowNull, bool readOnly, bool encrypted,
                                           bool compressed, string caption, string description)
        {
            int index = this.Columns.FindIndex(column => column.StartsWith(Database.Quote(columnName) + " "));
            if (!allowNull)
                this.Columns[index] += " NOT NULL";
        }
    }
    #endregion

    #region class Table
    internal class Table : IVistaDBTable
    {
        private static readonly string[] Rules = { "NO ACTION", "CASCADE", "SET NULL", "SET DEFAULT" };

        private Database database;
        private string tableName;
        private List<object> row = new List<object>();

        public Table(Database database, string tableName)
        {
            this.database = database;
            this.tableName = tableName;
        }

        #region Rows
        public void Insert()
        {
            this.row.Clear();
        }

        public void Put(int columnIndex, object value)
        {
            while (this.row.Count <= columnIndex)
                this.row.Add(null);
            this.row[columnIndex] = value;
        }

        /// <summary>
        /// Inserts the row that Put filled, one value a column in table order.
        /// </summary>
        public void Post()
        {
            string[] names = new string[this.row.Count];
            for (int i = 0; i < names.Length; i++)
                names[i] = "$p" + i;
            this.database.Execute("INSERT INTO " + Database.Quote(this.tableName) + " VALUES (" +
                                  String.Join(", ", names) + ")", this.row.ToArray());
        }

        /// <summary>
        /// This stub's Close does nothing because the table holds no handle of its own and every
        /// row goes straight through the shared connection; in VistaDB, Close releases the open
        /// table.
        /// </summary>
        public void Close()
        {
        }
        #endregion

        #region Objects
        /// <summary>
        /// "A;DESC(B)" becomes ("A", "B" DESC); a primary key is a unique index.
        /// </summary>
        public void CreateIndex(string indexName, string keyExpression, bool primaryKey, bool unique)
        {
            string[] keys = keyExpression.Split(';');
            for (int i = 0; i < keys.Length; i++)
            {
                Match descending = Regex.Match(keys[i], @"^DESC\((.*)\)$", RegexOptions.IgnoreCase);
                keys[i] = descending.Success ? Database.Quote(descending.Groups[1].Value) + " DESC" : Database.Quote(keys[i]);
            }
            this.database.Execute("CREATE " + (primaryKey || unique ? "UNIQUE " : "") + "INDEX " + Database.Quote(indexName) +
                                  " ON " + Database.Quote(this.tableName) + " (" + String.Join(", ", keys) + ")");
        }

        public void CreateIdentity(string columnName, string seedExpression, string stepExpression)
        {
            this.Rebuild(this.EditColumn(columnName, " IDENTITY(" + seedExpression + ", " + stepExpression + ")", true));
        }

        public void CreateDefaultValue(string columnName, string expression, bool useInUpdate, string description)
        {
            this.Rebuild(this.EditColumn(columnName, " DEFAULT (" + expression + ")", false));
        }

        public void CreateConstraint(string constraintName, string expression, string description,
                                     bool onInsert, bool onUpdate, bool onDelete)
        {
            this.Rebuild(this.AddClause("CONSTRAINT " + Database.Quote(constraintName) + " CHECK (" + expression + ")"));
        }

        /// <summary>
        /// The columns come as "[A][B]" or "A;B" and refer to the primary key of primaryTable.
        /// </summary>
        public void CreateForeignKey(string constraintName, string foreignKeyColumns, string primaryTable,
                                     VistaDBReferentialIntegrity updateIntegrity,
                                     VistaDBReferentialIntegrity deleteIntegrity, string description)
        {
            string[] columns = foreignKeyColumns.Replace("][", ";").Trim('[', ']').Split(';');
            for (int i = 0; i < columns.Length; i++)
                columns[i] = Database.Quote(columns[i]);
            this.Rebuild(this.AddClause("CONSTRAINT " + Database.Quote(constraintName) + " FOREIGN KEY (" +
                                        String.Join(", ", columns) + ") REFERENCES " + Database.Quote(primaryTable) +
                                        " ON UPDATE " + Rules[(int)updateIntegrity] + " ON DELETE " + Rules[(int)deleteIntegrity]));
        }
        #endregion

        #region Re-creation
        private string TableSql()
        {
            return this.database.Select("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = $p0", this.tableName)[0];
        }

        /// <summary>
        /// Puts clause after the column's type, or at the end of its line.
        /// </summary>
        private string EditColumn(string columnName, string clause, bool afterType)
        {
            string[] lines = this.TableSql().Split('\n');
            string start = "  " + Database.Quote(columnName) + " ";
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].StartsWith(start))
                    continue;
                string definition = lines[i].TrimEnd(',');
                int position = afterType ? definition.IndexOf(' ', start.Length) : -1;
                lines[i] = definition.Insert(position < 0 ? definition.Length : position, clause) + lines[i].Substring(definition.Length);
            }
            return String.Join("\n", lines);
        }

        /// <summary>
        /// Adds a table constraint before the closing bracket.
        /// </summary>
        private string AddClause(string clause)
        {
            string sql = this.TableSql();
            return sql.Substring(0, sql.LastIndexOf('\n')) + ",\n  " + clause + "\n)";
        }

        /// <summary>
        /// Replaces the table with one made by tableSql, in one transaction: the rows are copied
        /// and the indexes made again.
        /// </summary>
        private void Rebuild(string tableSql)
        {
            string temporary = Database.Quote(this.tableName + "_rebuild");
            string table = Database.Quote(this.tableName);
            string script = "BEGIN;\nCREATE TABLE " + temporary + " (" + tableSql.Substring(tableSql.IndexOf('\n')) + ";\n" +
                            "INSERT INTO " + temporary + " SELECT * FROM " + table + ";\n" +
                            "DROP TABLE " + table + ";\n" +
                            "ALTER TABLE " + temporary + " RENAME TO " + table + ";\n";
            foreach (string index in this.database.Select("SELECT sql FROM sqlite_master WHERE type = 'index' AND tbl_name = $p0 AND sql IS NOT NULL", this.tableName))
                script += index + ";\n";
            try
            {
                this.database.Execute(script + "COMMIT;");
            }
            catch
            {
                this.database.Execute("ROLLBACK;");
                throw;
            }
        }
        #endregion
    }
    #endregion
}

namespace VistaDB.Provider
{
    #region class VistaDBConnectionStringBuilder
    public class VistaDBConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get { return (string)this["Data Source"]; }
            set { this["Data Source"] = value; }
        }

        public VistaDBDatabaseOpenMode OpenMode
        {
            set { this["Open Mode"] = value; }
        }

        public string Password
        {
            set { this["Password"] = value; }
        }
    }
    #endregion

    #region class VistaDBConnection
    public class VistaDBConnection : IDisposable
    {
        private string connectionString;

        public VistaDBConnection(string connectionString)
        {
            this.connectionString = connectionString;
        }

        internal Database Database { get; private set; }

        /// <summary>
        /// Opens the existing file that the connection string names.
        /// </summary>
        public void Open()
        {
            this.Database = new Database(new VistaDBConnectionStringBuilder { ConnectionString = this.connectionString }.DataSource,
                                         SqliteOpenMode.ReadWrite);
        }

        public void Dispose()
        {
            if (this.Database != null)
                this.Database.Dispose();
        }
    }
    #endregion

    #region class VistaDBCommand
    public class VistaDBCommand : IDisposable
    {
        private VistaDBConnection connection;

        public VistaDBCommand(string commandText, VistaDBConnection connection)
        {
            this.CommandText = commandText;
            this.connection = connection;
        }

        public string CommandText { get; set; }

        /// <summary>
        /// Runs the statements on the open file; VistaDB's own SET statements, such as
        /// set check view off, have no SQLite counterpart and are skipped.
        /// </summary>
        public int ExecuteNonQuery()
        {
            return this.connection.Database.Execute(Regex.Replace(this.CommandText, @"(^|;)\s*set\s[^;]*;?", "$1", RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// This stub's Dispose does nothing because each statement's command is made and disposed
        /// inside Database.Execute; VistaDB's command releases its own resources when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
    #endregion
}
