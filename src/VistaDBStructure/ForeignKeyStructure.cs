/*
 * One foreign key of a table structure: its columns, the primary table it refers to and its
 * update and delete rules (0 none, 1 cascade, 2 set null, 3 set default).
 */
namespace VistaDBStructure
{
    #region class ForeignKeyStructure
    public class ForeignKeyStructure
    {
        #region Constructor
        public ForeignKeyStructure(string name, string primaryTable, string foreignKeyColumns, string description,
                                   int updateRule, int deleteRule)
        {
            this.ForeignKeyName = name;
            this.PrimaryTable = primaryTable;
            this.ForeignKeyColumns = foreignKeyColumns;
            this.Description = description;
            this.UpdateRule = updateRule;
            this.DeleteRule = deleteRule;
        }
        #endregion

        #region Properties
        public string ForeignKeyName { get; }
        public string PrimaryTable { get; }
        /// <summary>
        /// "[A][B]" from SQL Server CE, "A;B" from SQL Server.
        /// </summary>
        public string ForeignKeyColumns { get; }
        public string Description { get; }
        public int UpdateRule { get; }
        public int DeleteRule { get; }
        /// <summary>
        /// An unchecked foreign key is not created.
        /// </summary>
        public bool Checked { get; set; } = true;
        #endregion
    }
    #endregion
}
