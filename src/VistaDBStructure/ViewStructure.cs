/*
 * One view of a database structure: its name and the statement that creates it.
 */
namespace VistaDBStructure
{
    #region class ViewStructure
    public class ViewStructure
    {
        #region Constructor
        /// <summary>
        /// The description is not kept: the destination creates views from their statement alone.
        /// </summary>
        public ViewStructure(string name, string sqlState, string description)
        {
            this.Name = name;
            this.SqlState = sqlState;
        }
        #endregion

        #region Properties
        public string Name { get; }
        /// <summary>
        /// The whole CREATE VIEW statement.
        /// </summary>
        public string SqlState { get; }
        /// <summary>
        /// An unchecked view is not created.
        /// </summary>
        public bool Checked { get; set; } = true;
        #endregion
    }
    #endregion
}
