// Stand-in for the native volume reader (mhdll) that lists files on unmounted volumes and streams
// them. No such reader exists here, so no volume yields nodes and a stream over a node is empty.
using System.IO;

namespace Mhd
{
    /// <summary>
    /// A file found on an unmounted volume.
    /// </summary>
    public class MhdNode
    {
        public string name;
    }
}

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// The contents of a file on an unmounted volume, handed to the engine as its input stream.
    /// </summary>
    public class MhdStream : MemoryStream
    {
        public MhdStream(Mhd.MhdNode node)
        {
        }
    }
}
