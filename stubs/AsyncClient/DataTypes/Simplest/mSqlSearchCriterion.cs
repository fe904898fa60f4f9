// Stand-in for the recovery engine's client library (AsyncClient): one comparison of a SQL search.
// The type name has a Cyrillic letter, as the program writes it.
namespace AsyncClient.DataTypes.Simplest
{
    /// <summary>One comparison: field (id from the keys XML) condition value.</summary>
    public class mSqlSearchСriterion
    {
        public string fieldId;
        /// <summary>"=", "&lt;&gt;", "&lt;", "&gt;", "&lt;=", "&gt;=" or "LIKE".</summary>
        public string condition;
        /// <summary>The value; null is SQL NULL.</summary>
        public string value;
    }
}
