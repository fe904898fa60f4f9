// Stand-in for the recovery engine's client library (AsyncClient): an object and a count.
using AsyncClient.DataTypes.Full;

namespace AsyncClient.DataTypes
{
    /// <summary>An object and a count (-1 unknown).</summary>
    public class ObjCount
    {
        public ObjId ObjId;
        public long Count;
    }
}
