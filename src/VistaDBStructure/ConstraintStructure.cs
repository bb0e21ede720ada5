/*
 * One check constraint of a table structure: its name and its expression.
 */
namespace VistaDBStructure
{
    #region class ConstraintStructure
    public class ConstraintStructure
    {
        #region Constructor
        public ConstraintStructure(string name, string body, string description)
        {
            this.ConstraintName = name;
            this.Body = body;
            this.Description = description;
        }
        #endregion

        #region Properties
        public string ConstraintName { get; }
        public string Body { get; }
        public string Description { get; }
        /// <summary>
        /// An unchecked constraint is not created.
        /// </summary>
        public bool Checked { get; set; } = true;
        #endregion
    }
    #endregion
}
