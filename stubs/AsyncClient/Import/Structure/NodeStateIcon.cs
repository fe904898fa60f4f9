// Stand-in for the recovery engine's client library (AsyncClient): the state images of tree check boxes.
namespace AsyncClient.Import.Structure
{
    /// <summary>State image index of a tree check box.</summary>
    public enum NodeStateIcon
    {
        Unchecked = 0,
        Checked = 1,
        Partial = 2,
        NoChild = 3
    }
}
