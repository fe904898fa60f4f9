// Stand-in for the recovery engine's client library (AsyncClient): the ids of engine objects.
// Ids are equal when Id, RootId and SubId are equal.
using AsyncClient.DataTypes.Enums;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>The identity of an engine object.</summary>
    public class BaseId
    {
        public ulong Id;
        public ulong RootId;
        public ulong SubId;
        /// <summary>An <see cref="ObjectType"/> value; items have 0.</summary>
        public uint Type;

        /// <summary>The node key with the same three values.</summary>
        public DataId Key => new DataId { Id = Id, RootId = RootId, SubId = SubId };

        /// <summary>A key of the object that fits an int.</summary>
        public int IntKey => unchecked((int)Id);

        /// <summary>True for a mailbox or the root.</summary>
        public bool IsBoxOrBoxRoot => Type == (uint)ObjectType.MailBox || Type == (uint)ObjectType.Root;

        public bool Equals(BaseId other)
        {
            return !ReferenceEquals(other, null) && Id == other.Id && RootId == other.RootId && SubId == other.SubId;
        }

        public override bool Equals(object obj) => Equals(obj as BaseId);

        public override int GetHashCode() => unchecked((int)Id * 397 ^ (int)RootId * 31 ^ (int)SubId);

        public static bool operator ==(BaseId a, BaseId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);

        public static bool operator !=(BaseId a, BaseId b) => !(a == b);

        public override string ToString() => $"{Id:X}-{RootId:X}-{SubId:X}-{Type:X}";
    }

    /// <summary>The reference to an object used in every request and reply; items carry their folder, table or search node in Parent.</summary>
    public class ObjId : BaseId
    {
        /// <summary>The parent node; all zeros for the root.</summary>
        public BaseId Parent = new BaseId();

        /// <summary>The UI's node id for a search hit; the engine ignores it.</summary>
        public ulong Color;

        /// <summary>The full key of a list item.</summary>
        public ItemId FullKey => new ItemId { Id = Id, SubId = SubId, RootId = RootId, ParentId = Parent?.Id ?? 0, ParentRootId = Parent?.RootId ?? 0 };

        /// <summary>This id as a plain <see cref="BaseId"/>.</summary>
        public BaseId BaseId => this;

        /// <summary>The object this id applies to (itself).</summary>
        public ObjId ThisAppliedTo() => this;

        /// <summary>A deep copy, Parent included.</summary>
        public ObjId CreateCopy()
        {
            var copy = new ObjId();
            copy.CopyFrom(this);
            return copy;
        }

        internal void CopyFrom(ObjId other)
        {
            Id = other.Id;
            RootId = other.RootId;
            SubId = other.SubId;
            Type = other.Type;
            Color = other.Color;
            Parent = other.Parent == null ? null : new BaseId { Id = other.Parent.Id, RootId = other.Parent.RootId, SubId = other.Parent.SubId, Type = other.Parent.Type };
        }
    }

    /// <summary>The description of an engine object.</summary>
    public class ObjectInfo : ObjId
    {
        /// <summary>This object as its id; setting it copies the id values.</summary>
        public ObjId obj_id
        {
            get { return this; }
            set { CopyFrom(value); }
        }

        /// <summary>This object as a plain id.</summary>
        public BaseId base_id => this;

        public DataState DataState;

        /// <summary>"files" marks file items.</summary>
        public string Alias;
    }

    /// <summary>The description of a tree node.</summary>
    public class TreeDescription : ObjectInfo
    {
        public System.DateTime TimeCreated;
    }

    /// <summary>One search hit: the message id, its folder in Parent, and its message index.</summary>
    public class SearchResultInfo : ObjectInfo
    {
        /// <summary>1-based ordinal of the message in the file.</summary>
        public ulong MessageIndex;

        public void CopyTo(SearchResultInfo target)
        {
            target.CopyFrom(this);
            target.DataState = DataState;
            target.Alias = Alias;
            target.MessageIndex = MessageIndex;
        }
    }

    /// <summary>The key of a node (an id compared by value).</summary>
    public class DataId : BaseId
    {
    }

    /// <summary>The full key of a list item.</summary>
    public struct ItemId
    {
        public ulong Id;
        public ulong SubId;
        public ulong RootId;
        public ulong ParentId;
        public ulong ParentRootId;

        public static bool operator ==(ItemId a, ItemId b) => a.Equals(b);

        public static bool operator !=(ItemId a, ItemId b) => !a.Equals(b);

        public override bool Equals(object obj) => obj is ItemId i && i.Id == Id && i.SubId == SubId && i.RootId == RootId && i.ParentId == ParentId && i.ParentRootId == ParentRootId;

        public override int GetHashCode() => unchecked((int)Id * 397 ^ (int)ParentId * 31 ^ (int)SubId);
    }

    /// <summary>The key of a search list entry.</summary>
    public struct IdSubId
    {
        public ulong Id;
        public ulong SubId;

        public IdSubId(ulong id, ulong subId)
        {
            Id = id;
            SubId = subId;
        }

        public override bool Equals(object obj) => obj is IdSubId i && i.Id == Id && i.SubId == SubId;

        public override int GetHashCode() => unchecked((int)Id * 397 ^ (int)SubId);
    }
}
