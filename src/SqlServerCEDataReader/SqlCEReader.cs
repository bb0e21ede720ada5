/*
 * Reads a SQL Server Compact database's schema through its INFORMATION_SCHEMA views and exposes
 * table rows through the migration reader interface. GetDatabaseStructure lists the tables and,
 * for each one, builds its columns (including the identity step and next value), its indexes
 * grouped from per-column rows, and its foreign keys with their rule codes. It reports percentage
 * progress through the optional callback as it goes. All methods share one connection; the index
 * reader closes it when done, so the other schema readers reopen it on demand. Row counts and
 * table readers splice bracket-quoted names into the SQL text and return 0 or null on failure
 * instead of throwing.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlServerCe;
using System.Collections;
using VistaDBStructure;
using SQLDataReader;
using DataMigrationWizard;
using System.Globalization;
using VistaDB;

namespace SqlServerCEDataReader
{
    public class SqlCEReader : IMigrationDatabaseReader
    {
        /// <summary>
        /// One connection used by every method; whether it is open or closed carries over from one
        /// call to the next.
        /// </summary>
        SqlCeConnection connection;
        /// <summary>
        /// Callback taking a percentage and a status text; it may be null, so every call to it is
        /// guarded.
        /// </summary>
        ThreadCallBack callBack;

        /// <summary>
        /// Builds a connection string such as "Data Source = app.sdf;Password = pw", adding the
        /// password part only when one is given; the connection is created here but not opened.
        /// </summary>
        public SqlCEReader(string sourceDatabase, string sourcePassword, ThreadCallBack callBack)
        {
            this.callBack = callBack;
            StringBuilder connStr = new StringBuilder("Data Source = ");
            connStr.Append(sourceDatabase);
            if (!String.IsNullOrEmpty(sourcePassword))
            {
                connStr.Append(';');
                connStr.Append("Password = ");
                connStr.Append(sourcePassword);
            }
            connection = new SqlCeConnection(connStr.ToString());
        }

        /// <summary>
        /// Wraps an identifier in brackets and doubles any closing bracket, so "a]b" becomes
        /// "[a]]b]" and null becomes "[]"; every table or column name spliced into SQL text goes
        /// through here, since names cannot be bound as parameters.
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? String.Empty).Replace("]", "]]") + "]";
        }

        public void CloseDatabase()
        {
            connection.Close();
        }

        /// <summary>
        /// Opens the connection, reads all table names and closes that reader, then loads each
        /// table's schema in turn; a table whose structure comes back null is left out of the
        /// result.
        /// </summary>
        public DatabaseStructure GetDatabaseStructure()
        {
            SqlCeDataReader reader = null;
            ArrayList tableList = new ArrayList();
            ArrayList tablesArray = new ArrayList();

            try
            {
                connection.Open();

                if (callBack != null)
                    callBack(0, "Loading tables list...");

                SqlCeCommand command = new SqlCeCommand("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES", connection);
                command.CommandType = CommandType.Text;

                try
                {
                    reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        tableList.Add(reader.GetString(0));
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }

                for (int i = 0, j = tableList.Count; i < j; i++)
                {
                    string currentTable = tableList[i].ToString();

                    // The multiply happens before the integer division: with 3 tables this gives 33,
                    // 66 and 100. With zero tables the loop never runs, so j is never zero here.
                    if (callBack != null)
                        callBack(100 * (i + 1) / j, String.Format("Loading schema of table {0}", currentTable));

                    TableStructure tableStructure = GetTableStructure(currentTable);
                    if (tableStructure != null)
                        tablesArray.Add(tableStructure);
                }

                // The result is stamped with the current culture's LCID.
                return new DatabaseStructure((TableStructure[])tablesArray.ToArray(typeof(TableStructure)), CultureInfo.CurrentCulture.LCID, false, String.Empty, 0);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// GetIndexesStructure closes the shared connection when it finishes, so
        /// GetForeignKeyStructure and the next table's GetColumnsStructure open it again.
        /// </summary>
        private TableStructure GetTableStructure(string tableName)
        {
            ColumnStructure[] columns = GetColumnsStructure(tableName);
            IndexStructure[] indexes = GetIndexesStructure(tableName);
            ForeignKeyStructure[] foreignKeys = GetForeignKeyStructure(tableName);
            ConstraintStructure[] constraints = GetConstraintsStructure(tableName);

            TableStructure tableStructure = new TableStructure(columns, indexes, foreignKeys, constraints, tableName, String.Empty);

            return tableStructure;
        }

        /// <summary>
        /// Maps each INFORMATION_SCHEMA.COLUMNS row for the table to a ColumnStructure; for
        /// identity columns it also queries the table's current extreme value to work out the next
        /// one.
        /// </summary>
        private ColumnStructure[] GetColumnsStructure(string tableName)
        {
            if (connection.State == ConnectionState.Closed)
                connection.Open();

            // The ? placeholder is positional; the parameter is declared as NChar and prepared,
            // and only then given the table name.
            SqlCeCommand command = new SqlCeCommand("SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE	TABLE_NAME = ?", connection);
            command.Parameters.Add(new SqlCeParameter("p1", SqlDbType.NChar));
            command.Prepare();
            command.Parameters["p1"].Value = tableName;

            SqlCeDataAdapter adapter = new SqlCeDataAdapter(command);

            DataTable table1 = new DataTable();
            adapter.Fill(table1);

            ArrayList columns = new ArrayList();

            foreach (DataRow row in table1.Rows)
            {
                string columnName = Convert.ToString(row["COLUMN_NAME"]);
                string dataType = Convert.ToString(row["DATA_TYPE"]);
                // Only the exact text YES marks a column nullable; anything else, including DBNull
                // converted to an empty string, means not null.
                bool allowNull = Convert.ToString(row["IS_NULLABLE"]).CompareTo("YES") == 0;
                object charMaximumLength = row["CHARACTER_MAXIMUM_LENGTH"];
                object defaultValue = row["COLUMN_DEFAULT"];

                string autoincStep = string.Empty;
                string nextValue = string.Empty;
                string desc = string.Empty;

                // A non-null AUTOINC_SEED is the only test for an identity column.
                bool isIdentity = !(row["AUTOINC_SEED"].GetType() == typeof(DBNull));
                if (isIdentity)
                {
                    int step = Convert.ToInt32(row["AUTOINC_INCREMENT"]);
                    autoincStep = step.ToString();
                    // A positive step looks up the column's MAX and any other step its MIN; the
                    // same command object is reused with new text.
                    string selectMethod = (step > 0) ? "MAX" : "MIN";
                    command.CommandText = "SELECT " + selectMethod + "(" + QuoteName(columnName) + ") FROM " + QuoteName(tableName);

                    object scanValue = command.ExecuteScalar();
                    // An empty table returns DBNull and starts at the seed. Example with step 1: a
                    // MAX of 41 gives next value 42; with step -5 a MIN of 95 gives 90.
                    nextValue = (scanValue.GetType() == typeof(DBNull)) ? Convert.ToString(row["AUTOINC_SEED"]) : (Convert.ToInt32(scanValue) + step).ToString();
                }

                object dbDesc = row["DESCRIPTION"];
                if (dbDesc != DBNull.Value)
                    desc = dbDesc.ToString();

                // A missing maximum length becomes 0 and a missing default becomes null; the
                // remaining flags are passed as constants.
                ColumnStructure column = new ColumnStructure(columnName, String.Empty, dataType,
                    (charMaximumLength.GetType() != typeof(DBNull)) ? Convert.ToInt32(charMaximumLength) : 0,
                    0,
                    isIdentity, nextValue, autoincStep,
                    (defaultValue.GetType() == typeof(DBNull)) ? null : defaultValue.ToString(),
                    false, allowNull, desc,
                    false, false, false, false);
                columns.Add(column);
            }

            return (ColumnStructure[])columns.ToArray(typeof(ColumnStructure));
        }

        /// <summary>
        /// INDEXES returns one row per indexed column, so the rows are grouped by INDEX_NAME into
        /// one IndexStructure each; any exception returns null instead of an array.
        /// </summary>
        private IndexStructure[] GetIndexesStructure(string tableName)
        {
            ArrayList arrayList = new ArrayList();
            DataTable indexTable = new DataTable();

            try
            {
                if (connection.State == ConnectionState.Closed)
                    connection.Open();

                SqlCeCommand command = new SqlCeCommand("SELECT * FROM INFORMATION_SCHEMA.INDEXES WHERE TABLE_NAME = ?", connection);
                command.Parameters.Add(new SqlCeParameter("p1", SqlDbType.NChar));
                command.Prepare();
                command.Parameters["p1"].Value = tableName;

                SqlCeDataAdapter adapter = new SqlCeDataAdapter(command);
                adapter.Fill(indexTable);

                // Each pass takes the first remaining row as a new index and removes every later
                // row with the same name, so the loop ends once all rows are used up.
                while (indexTable.Rows.Count > 0)
                {
                    string indexName = Convert.ToString(indexTable.Rows[0]["INDEX_NAME"]);
                    bool isPrimaryKey = Convert.ToBoolean(indexTable.Rows[0]["PRIMARY_KEY"]);
                    bool isUnique = Convert.ToBoolean(indexTable.Rows[0]["UNIQUE"]);

                    short collationRule = Convert.ToInt16(indexTable.Rows[0]["COLLATION"]);
                    string columnName = Convert.ToString(indexTable.Rows[0]["COLUMN_NAME"]);

                    // A COLLATION of 1 is written as the bare column name and any other value as
                    // DESC(name); A with 1 and B with another value give the key "A;DESC(B)".
                    string key = (collationRule == 1) ? columnName : "DESC(" + columnName + ')';
                    indexTable.Rows.RemoveAt(0);

                    int i = 0;
                    // i advances only past rows of other indexes; after RemoveAt the next row
                    // moves into position i, so it is checked without incrementing.
                    while (i < indexTable.Rows.Count)
                    {
                        string curIndexName = Convert.ToString(indexTable.Rows[i]["INDEX_NAME"]);

                        if (curIndexName.CompareTo(indexName) != 0)
                        {
                            i++;
                            continue;
                        }

                        string curColumnName = Convert.ToString(indexTable.Rows[i]["COLUMN_NAME"]);
                        short curCollationRule = Convert.ToInt16(indexTable.Rows[i]["COLLATION"]);
                        key += (curCollationRule == 1) ? (';' + curColumnName) : (";DESC(" + curColumnName + ')');

                        indexTable.Rows.RemoveAt(i);
                    }

                    IndexStructure index = new IndexStructure(indexName, true, key, String.Empty, isUnique, isPrimaryKey, false, false);
                    arrayList.Add(index);
                }

                return (IndexStructure[])arrayList.ToArray(typeof(IndexStructure));
            }
            catch
            {
                return null;
            }
            finally
            {
                // The shared connection is closed on every exit, which is why the later readers
                // reopen it.
                if (connection != null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Builds one ForeignKeyStructure for each referential constraint on the table, taking the
        /// parent table from UNIQUE_CONSTRAINT_TABLE_NAME; any exception returns null.
        /// </summary>
        private ForeignKeyStructure[] GetForeignKeyStructure(string tableName)
        {
            ArrayList arrayList;
            SqlCeCommand command;
            SqlCeParameter param;
            DataTable constraintTable;
            SqlCeDataAdapter adapter;

            try
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                arrayList = new ArrayList();
                command = new SqlCeCommand("SELECT * FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS WHERE CONSTRAINT_TABLE_NAME = ?", connection);
                param = new SqlCeParameter("p1", tableName);
                command.Parameters.Add(param);

                constraintTable = new DataTable();
                adapter = new SqlCeDataAdapter(command);
                adapter.Fill(constraintTable);

                foreach (DataRow row in constraintTable.Rows)
                {
                    string constrName = Convert.ToString(row["CONSTRAINT_NAME"]);
                    string constrDesc = Convert.ToString(row["DESCRIPTION"]);
                    string parentTableName = Convert.ToString(row["UNIQUE_CONSTRAINT_TABLE_NAME"]);

                    StringBuilder columnsBuilder = new StringBuilder();
                    // The command is reused: its text becomes the key-column query, ordered by
                    // ORDINAL_POSITION, and its single positional parameter now holds the
                    // constraint name.
                    command.CommandText = "SELECT * FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE CONSTRAINT_NAME = ? ORDER BY ORDINAL_POSITION";
                    command.Parameters[0].Value = constrName;

                    SqlCeDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Each key column, read at ordinal 6, is wrapped in brackets with no
                        // separator, so two columns give "[A][B]".
                        columnsBuilder.Append('[');
                        columnsBuilder.Append(reader.GetString(6));
                        columnsBuilder.Append(']');
                    }
                    reader.Close();

                    string updRule = Convert.ToString(row["UPDATE_RULE"]);
                    string delRule = Convert.ToString(row["DELETE_RULE"]);

                    // Rule text maps to the VistaDBReferentialIntegrity code of that name; any other
                    // text, such as NO ACTION, stays None. The delete rule below uses the same codes.
                    int updateRule = (int)VistaDBReferentialIntegrity.None;
                    switch (updRule)
                    {
                        case "CASCADE":
                            updateRule = (int)VistaDBReferentialIntegrity.Cascade;
                            break;

                        case "SET NULL":
                            updateRule = (int)VistaDBReferentialIntegrity.SetNull;
                            break;

                        case "SET DEFAULT":
                            updateRule = (int)VistaDBReferentialIntegrity.SetDefault;
                            break;
                    }

                    int deleteRule = (int)VistaDBReferentialIntegrity.None;
                    switch (delRule)
                    {
                        case "CASCADE":
                            deleteRule = (int)VistaDBReferentialIntegrity.Cascade;
                            break;

                        case "SET NULL":
                            deleteRule = (int)VistaDBReferentialIntegrity.SetNull;
                            break;

                        case "SET DEFAULT":
                            deleteRule = (int)VistaDBReferentialIntegrity.SetDefault;
                            break;
                    }

                    arrayList.Add(new ForeignKeyStructure(constrName, parentTableName, columnsBuilder.ToString(), constrDesc, updateRule, deleteRule));
                }

                return (ForeignKeyStructure[])arrayList.ToArray(typeof(ForeignKeyStructure));
            }
            catch
            {
                return null;
            }
        }

        private ConstraintStructure[] GetConstraintsStructure(string tableName)
        {
            //SQL Server Compact Edition doesn't supports Constraints
            return new ConstraintStructure[0];
        }

        /// <summary>
        /// Does not open the connection itself, so OpenDatabase must have run first; any failure
        /// returns 0, the same as an empty table.
        /// </summary>
        public long GetTableRowCount(string tableName)
        {
            try
            {
                SqlCeCommand command = new SqlCeCommand("SELECT COUNT(*) FROM " + QuoteName(tableName), connection);
                command.Parameters.Add(new SqlCeParameter("@tableName", tableName));

                object count = command.ExecuteScalar();
                return System.Convert.ToInt64(count);
            }
            catch
            {
                return 0;
            }
        }

        public void OpenDatabase()
        {
            connection.Open();
        }

        /// <summary>
        /// Streams every row of the table through a SQLTableReader over a data reader on the
        /// already open connection; any failure returns null.
        /// </summary>
        public IMigrationTableReader OpenTable(string tableName)
        {
            try
            {
                SqlCeCommand command = new SqlCeCommand("SELECT * FROM " + QuoteName(tableName), connection);
                SqlCeDataReader reader = command.ExecuteReader();

                return new SQLTableReader(reader, true);
            }
            catch
            {
                return null;
            }
        }
    }
}
