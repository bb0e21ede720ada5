/*
 * One table of a database structure with its columns, indexes, foreign keys and check
 * constraints. SQL Server table names arrive as schema.table; SQL Server CE has no schemas.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace VistaDBStructure
{
    #region class ColumnCollection
    /// <summary>
    /// The columns of a table in their source order.
    /// </summary>
    public class ColumnCollection : Collection<ColumnStructure>
    {
        public ColumnCollection(IList<ColumnStructure> columns) : base(columns)
        {
        }

        /// <summary>
        /// How many columns are checked, which is how many values a record holds.
        /// </summary>
        public int CheckedCount
        {
            get
            {
                int count = 0;
                foreach (ColumnStructure column in this)
                    if (column.Checked) count++;
                return count;
            }
        }
    }
    #endregion

    #region class TableStructure
    public class TableStructure
    {
        #region Constructors
        /// <summary>
        /// A null array, as the readers pass for a failed query, gives an empty collection.
        /// </summary>
        public TableStructure(ColumnStructure[] columns, IndexStructure[] indexes, ForeignKeyStructure[] foreignKeys,
                              ConstraintStructure[] constraints, string tableName, string schemaName, string description)
        {
            this.Columns = new ColumnCollection(columns ?? new ColumnStructure[0]);
            this.Indexes = new Collection<IndexStructure>(indexes ?? new IndexStructure[0]);
            this.ForeignKeys = new Collection<ForeignKeyStructure>(foreignKeys ?? new ForeignKeyStructure[0]);
            this.Constraints = new Collection<ConstraintStructure>(constraints ?? new ConstraintStructure[0]);
            this.TableName = tableName;
            this.schemaName = schemaName;
            this.Description = description;
        }

        public TableStructure(ColumnStructure[] columns, IndexStructure[] indexes, ForeignKeyStructure[] foreignKeys,
                              ConstraintStructure[] constraints, string tableName, string schemaName)
            : this(columns, indexes, foreignKeys, constraints, tableName, schemaName, String.Empty)
        {
        }
        #endregion

        #region Private members
        private string schemaName;
        #endregion

        #region Properties
        /// <summary>
        /// schema.table for SQL Server, the bare name for SQL Server CE.
        /// </summary>
        public string TableName { get; }
        /// <summary>
        /// The T-SQL name, [dbo].[Orders]; without a schema, the bare table name.
        /// </summary>
        public string FullSQLName
        {
            get
            {
                return GetFullTableName(this.schemaName, this.TableName);
            }
        }
        public string Description { get; }
        public ColumnCollection Columns { get; private set; }
        public Collection<IndexStructure> Indexes { get; }
        public Collection<ForeignKeyStructure> ForeignKeys { get; }
        public Collection<ConstraintStructure> Constraints { get; }
        /// <summary>
        /// An unchecked table is neither created nor copied.
        /// </summary>
        public bool Checked { get; set; } = true;
        #endregion

        #region Static procedures
        /// <summary>
        /// Drops the schema: dbo.Orders gives Orders, and a name without a schema stays as it is.
        /// </summary>
        public static string GetShortTableName(string tableName)
        {
            return tableName.Substring(tableName.IndexOf('.') + 1);
        }

        /// <summary>
        /// Gives [dbo].[Orders] for schema dbo and table dbo.Orders; without a schema, the table
        /// name as it is.
        /// </summary>
        public static string GetFullTableName(string schemaName, string tableName)
        {
            if (String.IsNullOrEmpty(schemaName))
                return tableName;
            return "[" + schemaName.Replace("]", "]]") + "].[" + GetShortTableName(tableName).Replace("]", "]]") + "]";
        }
        #endregion

        #region Convert
        /// <summary>
        /// Returns a copy whose columns carry their VistaDB types; indexes, foreign keys and
        /// constraints are shared with this table.
        /// </summary>
        internal TableStructure Convert()
        {
            TableStructure table = (TableStructure)this.MemberwiseClone();
            ColumnStructure[] columns = new ColumnStructure[this.Columns.Count];
            for (int i = 0; i < columns.Length; i++)
                columns[i] = this.Columns[i].Convert();
            table.Columns = new ColumnCollection(columns);
            return table;
        }
        #endregion
    }
    #endregion
}
