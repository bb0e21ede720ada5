/*
 * One column of a table structure. A reader gives the source type name; Convert makes a copy whose
 * Type holds the VistaDB type of that name, which the engine creates the column with.
 */
using System;
using System.Collections.Generic;
using VistaDB;

namespace VistaDBStructure
{
    #region class ColumnStructure
    public class ColumnStructure
    {
        #region Type names
        /// <summary>
        /// VistaDB type of each source type name; SQL Server and SQL Server CE share these names.
        /// </summary>
        private static readonly Dictionary<string, VistaDBType> vistaDBTypes =
            new Dictionary<string, VistaDBType>(StringComparer.OrdinalIgnoreCase)
            {
                { "char", VistaDBType.Char }, { "nchar", VistaDBType.NChar },
                { "varchar", VistaDBType.VarChar }, { "nvarchar", VistaDBType.NVarChar },
                { "text", VistaDBType.Text }, { "ntext", VistaDBType.NText },
                { "int", VistaDBType.Int }, { "bigint", VistaDBType.BigInt },
                { "smallint", VistaDBType.SmallInt }, { "tinyint", VistaDBType.TinyInt },
                { "bit", VistaDBType.Bit }, { "datetime", VistaDBType.DateTime },
                { "float", VistaDBType.Float }, { "real", VistaDBType.Real },
                { "numeric", VistaDBType.Decimal }, { "money", VistaDBType.Money },
                { "image", VistaDBType.Image }, { "varbinary", VistaDBType.VarBinary },
                { "binary", VistaDBType.Binary }, { "uniqueidentifier", VistaDBType.UniqueIdentifier },
                { "rowversion", VistaDBType.Timestamp }
            };
        #endregion

        #region Constructor
        /// <summary>
        /// reservedNumber and reservedFlag are passed as constants by the readers and are not kept.
        /// seedExpr is the next identity value and incrementStep its step.
        /// </summary>
        public ColumnStructure(string columnName, string caption, string dataType, int width, int reservedNumber,
                               bool identity, string seedExpr, string incrementStep, string defaultValue,
                               bool useDefaultInUpdate, bool allowNull, string description, bool readOnly,
                               bool encrypted, bool compressed, bool reservedFlag)
        {
            this.ColumnName = columnName;
            this.Caption = caption;
            this.dataType = dataType;
            this.Width = width;
            this.Identity = identity;
            this.SeedExpr = seedExpr;
            this.IncrementStep = incrementStep;
            this.DefaultValue = defaultValue;
            this.UseDefaultInUpdate = useDefaultInUpdate;
            this.AllowNull = allowNull;
            this.Description = description;
            this.ReadOnly = readOnly;
            this.Encrypted = encrypted;
            this.Compressed = compressed;
        }
        #endregion

        #region Private members
        /// <summary>
        /// Source type name, such as nvarchar.
        /// </summary>
        private string dataType;
        #endregion

        #region Properties
        public string ColumnName { get; }
        public string Caption { get; }
        /// <summary>
        /// A VistaDBType value; set by Convert.
        /// </summary>
        public int Type { get; private set; }
        public int Width { get; }
        public bool Identity { get; }
        public string SeedExpr { get; }
        public string IncrementStep { get; }
        public string DefaultValue { get; }
        public bool UseDefaultInUpdate { get; }
        public bool AllowNull { get; }
        public string Description { get; }
        public bool ReadOnly { get; }
        public bool Encrypted { get; }
        public bool Compressed { get; }
        /// <summary>
        /// An unchecked column is neither created nor copied.
        /// </summary>
        public bool Checked { get; set; } = true;
        #endregion

        #region Convert
        /// <summary>
        /// Returns a copy whose Type is the VistaDB type of the source type name; an unknown name
        /// throws.
        /// </summary>
        internal ColumnStructure Convert()
        {
            ColumnStructure column = (ColumnStructure)this.MemberwiseClone();
            column.Type = (int)vistaDBTypes[this.dataType];
            return column;
        }
        #endregion
    }
    #endregion
}
