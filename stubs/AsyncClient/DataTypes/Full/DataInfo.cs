// Stand-in for the recovery engine's client library (AsyncClient): a preview or data reply, its
// views and its files.
using System.Collections.Generic;
using AsyncClient.DataTypes.Enums;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>A preview or data reply.</summary>
    public class DataInfo
    {
        public List<Data> Views = new List<Data>();
        public ObjectInfo Description = new ObjectInfo();
    }

    /// <summary>One view of a preview.</summary>
    public class Data
    {
        public ViewMode Type;
        public string StringValue;
        public string Caption;
        public List<FileInfo> Files = new List<FileInfo>();
    }

    /// <summary>An attachment or an XML payload.</summary>
    public class FileInfo
    {
        public string Name;
        public byte[] Body;
        /// <summary>Bytes of Body to write.</summary>
        public int Size;
        /// <summary>0 file, 1 embedded message, 2 OLE object.</summary>
        public int AType;
        public Icon Icon;
    }
}
