// Stand-in for the recovery engine's client library (AsyncClient): the request records the
// program sends (open, save, page, search, SQL search, injection) and the page descriptor.
using System;
using System.Collections.Generic;
using System.Linq;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>The descriptor sent after each page of items.</summary>
    public class ItemPage
    {
        public ObjId Id;
        public bool HaveNext;
        public bool HavePrev;
        /// <summary>1-based number of the page delivered.</summary>
        public uint PageNum;
        public uint ItemsQnt;
        public ObjectSourcesTypes ObjectSource;
    }

    /// <summary>The open request.</summary>
    public class Init
    {
        /// <summary>The input file, or ":stream:" to read <c>UGClient.InputStream</c>.</summary>
        public string Fname;
        public bool InContainer;
        public bool OpenExisting;
        public bool SilentMode;
        public bool FullScan;
        public byte LicenseVersion;
        public string WorkDir;
        public byte IndexLength;
        public List<InitParam> InitParams = new List<InitParam>();
    }

    /// <summary>A named parameter.</summary>
    public class InitParam
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>Parameters asked for with GetParams; the reply fills the values.</summary>
    public class ParamList
    {
        public List<InitParam> Params { get; set; } = new List<InitParam>();
    }

    /// <summary>The save request.</summary>
    public class Recover
    {
        /// <summary>The output folder.</summary>
        public string Fname;
        /// <summary>Nodes (whole subtrees) and items to save.</summary>
        public List<ObjId> Items = new List<ObjId>();
        /// <summary>Items left out of the saved nodes.</summary>
        public List<ObjId> ExcludeItems = new List<ObjId>();
        /// <summary>Extra values (the PST encoding); accepted and ignored.</summary>
        public byte[] Additional;
    }

    /// <summary>A mail search query.</summary>
    public class FindQuery : ICloneable
    {
        public List<FindField> FindFields = new List<FindField>();
        /// <summary>Nodes to search in; empty or the root means the whole file.</summary>
        public List<ObjId> FindIn = new List<ObjId>();
        public bool DateOrder;
        public bool FindWholeWords;

        /// <summary>True when no field holds a value.</summary>
        public bool IsEmptyQuery => FindFields.All(f => string.IsNullOrEmpty(f.FindString));

        public object Clone()
        {
            return new FindQuery
            {
                FindFields = FindFields.Select(f => new FindField { FieldName = f.FieldName, FindString = f.FindString }).ToList(),
                FindIn = FindIn.Select(i => i.CreateCopy()).ToList(),
                DateOrder = DateOrder,
                FindWholeWords = FindWholeWords
            };
        }

        public string Dump()
        {
            return string.Join("; ", FindFields.Select(f => f.FieldName + "=" + f.FindString)) +
                   "; in=" + string.Join(",", FindIn) + "; whole=" + FindWholeWords + "; dateOrder=" + DateOrder;
        }

        public override bool Equals(object obj) => obj is FindQuery q && q.Dump() == Dump();

        public override int GetHashCode() => Dump().GetHashCode();
    }

    /// <summary>One field of a search query.</summary>
    public class FindField
    {
        public string FieldName;
        public string FindString;
    }

    /// <summary>A request to index (IndexLevel 1) or to stop indexing (0) a search scope.</summary>
    public class IndexTask
    {
        public List<ObjId> Id = new List<ObjId>();
        public int IndexLevel;
        public int SearchId;
    }

    /// <summary>A SQL search in one table.</summary>
    public class SqlSearchRequest
    {
        public ObjId Id;
        public string SqlRequest;
        public int SqlRequestId;
        /// <summary>OR branches, each an AND list of comparisons.</summary>
        public List<SqlSearchCriterion> SqlSearchСriterions = new List<SqlSearchCriterion>();
    }

    /// <summary>One OR branch of a SQL search: its comparisons all must hold.</summary>
    public class SqlSearchCriterion
    {
        public List<mSqlSearchСriterion> Сriterions = new List<mSqlSearchСriterion>();

        public SqlSearchCriterion()
        {
        }

        public SqlSearchCriterion(List<mSqlSearchСriterion> criteria)
        {
            Сriterions = criteria;
        }
    }

    /// <summary>A request for one batch of rows of a table or search node for export into a SQL server.</summary>
    public class InjectionData
    {
        /// <summary>The table or search node.</summary>
        public ObjId Id;
        /// <summary>The export session; a new ObjId asks the engine for a new one.</summary>
        public ObjId InjectionId;
        public bool HaveNext;
        public bool NotEnoughMemory;
        /// <summary>Rows in the batch.</summary>
        public uint ItemsCount;
        /// <summary>The buffer size; the size needed when <see cref="NotEnoughMemory"/>.</summary>
        public uint Size;
        internal readonly IntPtr Buffer;

        public InjectionData(ObjId id, ObjId injectionId, uint size, IntPtr buffer)
        {
            Id = id;
            InjectionId = injectionId;
            Size = size;
            Buffer = buffer;
        }
    }
}
