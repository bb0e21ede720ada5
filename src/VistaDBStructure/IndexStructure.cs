/*
 * One index of a table structure. Its expression lists the key columns joined by ';', with a
 * descending column written as DESC(name): "A;DESC(B)".
 */
namespace VistaDBStructure
{
    #region class IndexStructure
    public class IndexStructure
    {
        #region Constructor
        /// <summary>
        /// The description and the two trailing flags are passed as constants by the readers and
        /// are not kept.
        /// </summary>
        public IndexStructure(string indexName, bool standardIndex, string expression, string description,
                              bool unique, bool primaryKey, bool reservedFlag, bool otherReservedFlag)
        {
            this.IndexName = indexName;
            this.StandardIndex = standardIndex;
            this.Expression = expression;
            this.Unique = unique;
            this.PrimaryKey = primaryKey;
        }
        #endregion

        #region Properties
        public string IndexName { get; }
        /// <summary>
        /// Only standard indexes are built in the destination.
        /// </summary>
        public bool StandardIndex { get; }
        public string Expression { get; }
        public bool Unique { get; }
        public bool PrimaryKey { get; }
        /// <summary>
        /// An unchecked index is not built.
        /// </summary>
        public bool Checked { get; set; } = true;
        #endregion
    }
    #endregion
}
