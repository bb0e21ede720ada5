/*
 * Pairs a type name with a default-value expression, both stored by the constructor and never read
 * by this class.
 */
namespace VistaDBStructure
{
  using VistaDB.DDA;

  #region class DefaultValues
  internal class DefaultValues
  {
    private string typeName;
    private string defExpression;

    #region ctor
    public DefaultValues(string typeName, string defExpression)
    {
      this.typeName = typeName;
      this.defExpression = defExpression;
    }
    #endregion
  }
  #endregion
}
