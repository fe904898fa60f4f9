namespace TinyPG.Sql.Parser
{
    /// <summary>
    /// What the SQL condition text expects at the caret, as found by Parser.GetNextTokens.
    /// </summary>
    public enum NextTokenTypes
    {
        /// <summary>Nothing can be offered.</summary>
        None,
        /// <summary>A field name.</summary>
        Database,
        /// <summary>A comparison.</summary>
        Condition,
        /// <summary>A value, typed by the user.</summary>
        Value,
        /// <summary>AND, OR or a closing bracket.</summary>
        Logic
    }
}
