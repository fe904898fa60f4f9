/*
 * Shows the items of one selected tree node in an owner-drawn, virtual-mode list and keeps their
 * check state, filtering, sort order and column layout in step with a controller. Items added one
 * at a time go into a cache. The cache is flushed in batches into an unfiltered list and, when
 * they match the filter text, into the visible list that the virtual-item handler serves by index;
 * a dictionary keyed by full object key rejects duplicates. Filtering, fill-time sorting and
 * selection restore run on their own threads and reach the control through Invoke, while a lock
 * object and the _action and _selectionThread flags defer or drop clicks and check toggles that
 * arrive during a sort. Check changes adjust a running checked count that drives the header's
 * check-all state, and they are reported to the controller per parent node as signed counts.
 * SetController has to run before items are added, because item creation reads the controller's
 * time zone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Xml;
using AsyncClient.DataTypes;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.UserControls;
using Microsoft.API;
using orui_classic.src.WELVATOR.UGControls;
using TAFactory.IconPack;
using Point = System.Drawing.Point;
using Timer = System.Windows.Forms.Timer;
using Control = System.Windows.Forms.Control;
using LordaRio.Resources;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// Rows exist only as UGListItem objects in ListItems. Their ItemInfo.Data fields line up index
    /// for index with ListColumns and the header Columns, so when a check column was inserted it
    /// sits at index 0 in all three.
    /// </summary>
    public class UGList : CommonListView
    {
        /// <summary>
        /// Signature of FilterItemCheckEnableChange, which carries whether the check-all option
        /// should be enabled.
        /// </summary>
        public delegate void BoolEventHandler(bool e);

        /// <summary>
        /// Signature of ItemCheckChanged; this class raises it with 1 or 0 to say whether the
        /// header should show everything as checked.
        /// </summary>
        public delegate void IntEventHandler(int e);

        /// <summary>
        /// Boxed into the single object argument of SetSelectedItemsThread, so the selected ids and
        /// the focused id reach the restore thread together.
        /// </summary>
        private struct SelectedAndFocusItemsIds
        {
            public List<ulong> SelectedItemsId;

            /// <summary>
            /// Zero means no focused item; the restore thread then skips the focus search and
            /// leaves focus where it is.
            /// </summary>
            public ulong FocusedItemId;
        }

        /// <summary>
        /// Per-node sort choice kept in the _nodesSorting Hashtable, where it is boxed, so reading
        /// it back needs the cast seen in SortingThread and FillListWithGetted.
        /// </summary>
        private struct SortingStruct
        {
            public int ActiveSortColumn;

            public SortOrder Sorting;
        }

        /// <summary>
        /// Comparer handed to List.Sort by SortListItems. It reads the owning list's
        /// ActiveSortColumn, Sorting and ListColumns again on every comparison rather than copying
        /// them when it is created.
        /// </summary>
        private class ListSorter : IComparer<UGListItem>
        {
            /// <summary>
            /// Alias of file items; when check states tie in the check column, a pair is ordered by
            /// ImageIndex only if both items carry this alias.
            /// </summary>
            private const string FileAlias = "files";

            private readonly UGList _mList;

            public ListSorter(UGList list)
            {
                _mList = list;
            }

            /// <summary>
            /// Example: with five columns and ActiveSortColumn 2, columns are compared in the order
            /// 2, 0, 1, 3, 4, and the first nonzero result decides.
            /// </summary>
            public int Compare(UGListItem x, UGListItem y)
            {
                int result;

                try
                {
                    // With no header columns there is nothing to compare, so every pair counts as
                    // equal.
                    if (_mList.Columns.Count == 0)
                    {
                        return 0;
                    }

                    // Ties on the active column are broken by the other columns from left to
                    // right, so the order is stable across sorts.
                    result = Compare(x, y, _mList.ActiveSortColumn);

                    if (result != 0)
                    {
                        return result;
                    }

                    for (int colIndex = 0; colIndex < _mList.Columns.Count; colIndex++)
                    {
                        if (colIndex != _mList.ActiveSortColumn)
                        {
                            result = Compare(x, y, colIndex);
                            if (result != 0)
                            {
                                return result;
                            }
                        }
                    }
                }
                catch
                {
                    // Any exception during comparison is treated as equality so List.Sort never
                    // fails part way through.
                    return 0;
                }

                // Reached only when every column tied, so the value returned here is 0.
                return result;
            }

            /// <summary>
            /// Compares one column. It returns 0 when the column index is -1, when none of the
            /// column's masks applies to either item, or when an exception is thrown.
            /// </summary>
            private int Compare(UGListItem x, UGListItem y, int activeSortColumn)
            {
                try
                {
                    int nRes = 0;

                    // ClearSort sets the active column to -1, which makes every pair equal until a
                    // column is chosen again.
                    if (activeSortColumn == -1)
                    {
                        return 0;
                    }

                    // Sorting by checkboxes
                    if (activeSortColumn == 0 && _mList.ListColumns[_mList.ListColumns.Count - 1].IsCheckable)
                    {
                        // In the raw result a checked item ranks above an unchecked one (1 when
                        // only x is checked), so after the ascending negation checked items come
                        // first.
                        bool xi = x.ItemInfo.Checked;
                        bool yi = y.ItemInfo.Checked;

                        if (xi && (!yi))
                        {
                            nRes = 1;
                        }
                        else if ((!xi) && yi)
                        {
                            nRes = -1;
                        }
                        else
                        {
                            // With equal check states, file items are grouped by their icon. Any
                            // other pair returns 0 here, which lets the caller move on to the
                            // remaining columns.
                            if (string.Equals(x.ItemInfo.Description.Alias, FileAlias, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(y.ItemInfo.Description.Alias, FileAlias, StringComparison.OrdinalIgnoreCase))
                            {
                                if (x.ImageIndex > y.ImageIndex)
                                {
                                    nRes = 1;
                                }
                                else if (x.ImageIndex < y.ImageIndex)
                                {
                                    nRes = -1;
                                }
                                else
                                {
                                    nRes = 0;
                                }

                                // Because of the negation, ascending order puts the larger
                                // ImageIndex first: x at 7 and y at 3 give nRes 1, which is
                                // returned as -1.
                                if (_mList.Sorting == SortOrder.Ascending)
                                {
                                    return -nRes;
                                }

                                return nRes;
                            }

                            return 0;
                        }

                        if (_mList.Sorting == SortOrder.Ascending)
                        {
                            return -nRes;
                        }

                        return nRes;
                    }

                    // Each column lists one or more field-type bits. Masks that neither item
                    // carries are skipped, and the first mask that at least one item carries
                    // decides the comparison.
                    var columnMasks = _mList.ListColumns[activeSortColumn].ColumnMask;

                    for (var i = 0; i < columnMasks.Count; i++)
                    {
                        // CompareByParam returns true once either item has the field type, having
                        // written the raw result into nRes.
                        if (_mList.CompareByParam(columnMasks[i], activeSortColumn, ref nRes, x, y))
                        {
                            // Equal values fall back to the first Time column; that fallback's
                            // result is returned without the ascending flip.
                            if (nRes == 0)
                            {
                                int timeFieldIndex = GetFieldIndex(FieldType.Time);
                                if (timeFieldIndex != -1)
                                {
                                    var columnMask = _mList.ListColumns[timeFieldIndex].ColumnMask;
                                    foreach (var m in columnMask)
                                    {
                                        if (_mList.CompareByParam(m, timeFieldIndex, ref nRes, x, y))
                                        {
                                            return nRes;
                                        }
                                    }
                                }
                            }

                            // The helper comparers return 1 when x is smaller, so negating gives
                            // the usual ascending order: Digit 3 against 5 yields 1, returned as
                            // -1, and 3 sorts first.
                            if (_mList.Sorting == SortOrder.Ascending)
                            {
                                return -nRes;
                            }

                            return nRes;
                        }
                    }
                    return 0;
                }
                catch
                {
                    return 0;
                }
            }

            /// <summary>
            /// Returns -1 when no column carries the bit, which switches the time fallback off.
            /// </summary>
            private int GetFieldIndex(FieldType type)
            {
                for (int i = 0; i < _mList.ListColumns.Count; i++)
                {
                    // Type is a bit mask; the first column that has the requested bit set is used.
                    if ((_mList.ListColumns[i].Type & (int)type) != 0)
                    {
                        return i;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Static, so every UGList in the process shares one settings list. LoadSettings replaces
        /// its contents, while GetNodeSettings and GetColumnSettings append new entries on first
        /// use.
        /// </summary>
        private static readonly List<NodeSettings> ColumnOrderSettings = new List<NodeSettings>();

        /// <summary>
        /// Reassigned by each constructor. A null value, meaning the field was not found on the
        /// running ListView, makes SetVirtualListSize fall back to the public VirtualListSize
        /// property.
        /// </summary>
        private static FieldInfo _internalVirtualListSizeField;

        /// <summary>
        /// Held by SortingThread for a whole sort. ToggleItemCheck and OnColumnClick only try to
        /// enter it and treat a failed attempt as a sort in progress.
        /// </summary>
        private readonly object _lockThreadObject = new object();

        /// <summary>
        /// Kept in the same order as the header Columns, since SetColumns adds a Field and a header
        /// together; column indexes are used for both lists without conversion.
        /// </summary>
        private readonly List<Field> _columns = new List<Field>();

        /// <summary>
        /// Items added by AddElement that are not yet visible. FlushItemCache moves them on once
        /// ListCacheSize items are waiting or filling ends, and then empties it.
        /// </summary>
        private readonly List<UGListItem> _listItemsCache = new List<UGListItem>();

        /// <summary>
        /// The visible rows in display order. Its count is the virtual list size, sorting and
        /// filtering rearrange it in place, and code that changes it locks on the list itself.
        /// </summary>
        private readonly List<UGListItem> _listItems = new List<UGListItem>();

        /// <summary>
        /// Every flushed item whatever the filter, holding the same objects as ListItems; SetFilter
        /// rebuilds the visible list from it.
        /// </summary>
        public readonly List<UGListItem> ListItemsNonFilter = new List<UGListItem>();

        /// <summary>
        /// Makes check toggles from the mouse, the keyboard and the restore thread's replay run one
        /// at a time.
        /// </summary>
        private readonly object _syncObjCheck = new object();

        /// <summary>
        /// Maps a node Id to its SortingStruct, so the sort column and direction survive switching
        /// to another node and back.
        /// </summary>
        private readonly Hashtable _nodesSorting = new Hashtable();

        /// <summary>
        /// Set by the SelectedIndexChanged handler. Sort code clears it before capturing the
        /// selection, and the restore thread gives up if it has been set again by the time it runs.
        /// </summary>
        private bool _itemSelectionChanged;

        /// <summary>
        /// Marks a check toggle that came in while a sort or selection restore was running;
        /// SetSelectedItemsThread replays it and clears the flag.
        /// </summary>
        private bool _setSelectionCheck;

        /// <summary>
        /// Target of the deferred toggle; null means whichever item is focused when the toggle is
        /// replayed.
        /// </summary>
        private UGListItem _listItem;

        /// <summary>
        /// Number of SortingThread runs that have entered the sorting section and not yet left it.
        /// </summary>
        private int _sortingThreadCount;

        /// <summary>
        /// Once set, a queued SortingThread run that is not the only one counted returns without
        /// sorting.
        /// </summary>
        private bool _breakThread;

        /// <summary>
        /// -1 means no sort column; ListSorter then treats every pair as equal.
        /// </summary>
        private int _activeSortColumn = -1;

        /// <summary>
        /// Focus and selection captured by item id in SortingThread before sorting and handed to
        /// SetSelectedItems afterwards.
        /// </summary>
        private ulong _focusedItemId;

        private List<ulong> _selectedItemsId;

        /// <summary>
        /// The column click held back while a sort owned the lock; _needColumnSort says one is
        /// waiting, and SortingThread replays it with a null sender.
        /// </summary>
        private ColumnClickEventArgs _column;

        private bool _needColumnSort;

        /// <summary>
        /// On by default. While it is on, check toggles change CheckedFilterItemsCount without
        /// testing the item against the filter, and filter text is highlighted in cells.
        /// </summary>
        public bool FilterActive = true;

        /// <summary>
        /// -1 searches and highlights every field; a non-negative value limits both the match and
        /// the highlight to that field index.
        /// </summary>
        public int ColumnIndexFiltered = -1;

        /// <summary>
        /// Last column that got a sort arrow. It tells SetSortIcons which arrow to clear, and tells
        /// OnColumnClick whether a click repeats the same column, which toggles the order, or picks
        /// a new one, which restarts at ascending.
        /// </summary>
        public int PreviousSortColumn = -1;

        /// <summary>
        /// int.MaxValue keeps this limit from ending a search page; a smaller value ends the page
        /// once that many items have arrived.
        /// </summary>
        public int ItemsOnCurrentPage = int.MaxValue;

        /// <summary>
        /// Text typed for filtering; it is compared as it stands against lowered field text and is
        /// also what the cell highlighting searches for.
        /// </summary>
        public string FilterText = "";

        /// <summary>
        /// Filter text last applied; when the new text starts with it, SetFilter narrows the
        /// visible list instead of rebuilding it.
        /// </summary>
        public string CurrentFilter = "";

        /// <summary>
        /// The empty handler keeps the event non-null, so CheckAllFilteredItems can raise it
        /// without a null test.
        /// </summary>
        public event IntEventHandler ItemCheckChanged = delegate {};

        /// <summary>
        /// Restore thread started by SetSelectedItems; its ThreadState is polled to tell whether a
        /// restore is still running.
        /// </summary>
        private Thread _setSelectedItemsThread;

        /// <summary>
        /// True while a selection restore is pending or running; check toggles and column clicks
        /// are deferred while it is set.
        /// </summary>
        private bool _selectionThread;

        /// <summary>
        /// True only during SortingFunc's work on the UI thread, so UpdateListview puts back the
        /// horizontal scroll position only after a sort.
        /// </summary>
        private bool _isSorting;

        /// <summary>
        /// Horizontal scroll position, saved before a header-click sort and on horizontal scroll
        /// messages, and put back after sorting.
        /// </summary>
        private int _horzScrollPos;

        private const int MaxColumnWidth = 200;

        private const int ImageIndexOffset = 0;

        /// <summary>
        /// Theme state used by DrawThemedBackground for the header of the active sort column.
        /// </summary>
        private const int HeaderItemSortedNormalState = 4;

        /// <summary>
        /// Bit in an item's DataState; when it is set, cell 1 gets the extra marker icon drawn over
        /// its own.
        /// </summary>
        private const int DataSuspectedFlag = 8;

        /// <summary>
        /// Re-entry guard shared by selection, sorting and check code. While it is true,
        /// OnItemSelectionChanged, the sorting part of OnColumnClick and SortingThread return
        /// early.
        /// </summary>
        private bool _action;

        /// <summary>
        /// Object id of the item whose preview was last requested; when a filter hides that item,
        /// SelectedItemRemoved is raised.
        /// </summary>
        private ObjId _currentPreviewedItem;

        /// <summary>
        /// Cached checkbox glyph size; an empty Size means it has not been measured yet.
        /// </summary>
        private Size _checkBoxSize;

        /// <summary>
        /// Set after the first RecreateHandle in GetItemImageIndex, so clearing the image list
        /// recreates the handle at most once per control.
        /// </summary>
        private bool _isHandleRecreated;

        /// <summary>
        /// Number of checked items counted for the current filter. FilteredItemsCheckedCountChanged
        /// compares it with the filtered and the full item counts to drive the check-all state.
        /// </summary>
        public int CheckedFilterItemsCount;

        /// <summary>
        /// Controller that receives notifications and answers requests; set through SetController
        /// and used by check, preview, status and item-creation code.
        /// </summary>
        private UGController mPublisher;

        /// <summary>
        /// Number of items per cache flush. It is also the ColumnImageIndex marker that identifies
        /// the inserted check column when the header is drawn.
        /// </summary>
        public const int ListCacheSize = 100;

        public const int LoadAfterItemsCount = 20;

        /// <summary>
        /// Raised with null arguments when a filter drops the item whose preview is shown.
        /// </summary>
        public event EventHandler SelectedItemRemoved = delegate { };

        /// <summary>
        /// Set when a preview is requested and cleared by vertical scroll or wheel messages; the
        /// restore thread scrolls the focused row into view only while it is set.
        /// </summary>
        public bool NeedEnsureVisible;

        /// <summary>
        /// When set, filter text is highlighted in cells even if FilterActive is off.
        /// </summary>
        public bool HighlightsActivate;

        /// <summary>
        /// Which side this list belongs to. Its enum order is compared with &gt; and &gt;=, so
        /// Source, Destination and the values beyond Source take different paths for sorting,
        /// notifications and parent search.
        /// </summary>
        public ControlOwned ControlOwned;

        public int ActiveSortColumn
        {
            get { return _activeSortColumn; }
            set { _activeSortColumn = value; }
        }

        public List<Field> ListColumns
        {
            get { return _columns; }
        }

        public UGTreeNode CurrentNode { get; set; }

        /// <summary>
        /// Null when the node or its info or description is missing; FillListWithGetted stops when
        /// it is null.
        /// </summary>
        public ObjId CurrentNodeId {
            get
            {
                if (CurrentNode != null && CurrentNode.NodeInfo != null && CurrentNode.NodeInfo.Description != null)
                {
                    return CurrentNode.NodeInfo.Description.obj_id;
                }

                return null;
            }
        }

        /// <summary>
        /// Measured on first use and cached in _checkBoxSize; used both to place checkboxes and to
        /// hit-test mouse clicks on them.
        /// </summary>
        private Size StandardCheckBoxSize
        {
            get
            {
                if (_checkBoxSize.IsEmpty)
                {
                    using (var graphics = CreateGraphics())
                    {
                        _checkBoxSize =
                            System.Windows.Forms.CheckBoxRenderer.GetGlyphSize(graphics,
                                System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                    }
                }

                return _checkBoxSize;
            }
        }

        private int AutoSizeColumnIndex
        {
            get
            {
                // Lists owned beyond Source auto-size column 2; the others auto-size column 3,
                // which allows for the extra check column.
                if (ControlOwned > ControlOwned.Source)
                {
                    return 2;
                }
                return 3;
            }
        }

        // icon index for log items in search workspace
        private int LogItemIconIndex
        {
            get { return 39; }
        }

        private bool UseSorting
        {
            get
            {
                // Sorting is available in source-side lists without the SQL component, and in
                // destination lists that are not Exchange mailboxes.
                if ((ControlOwned >= ControlOwned.Source && !UGController.IsSqlDllInited) ||
                    (ControlOwned == ControlOwned.Destination &&
                     CurrentNode.NodeInfo.ObjectSource != ObjectSourcesTypes.ObtMailboxExchange))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Keyed by each item's full object key. AddElement uses it to reject duplicates,
        /// SetHashTableCheck to find items, and AddItemsFromNodeToList fills it in bulk.
        /// </summary>
        private Dictionary<ItemId, UGListItem> ListItemsHashTable { get; set; }

        /// <summary>
        /// Cleared by OnItemSelectionChanged before its preview test.
        /// </summary>
        public bool NeedRefreshPreview { get; set; }

        public List<UGListItem> ListItems
        {
            get { return _listItems; }
        }

        private ScrollBars _visibleScrollbars;

        private Thread _filterThread;

        /// <summary>
        /// The private setter raises VisibleScrollbarsChanged only when the value differs; OnResize
        /// is what updates it.
        /// </summary>
        public ScrollBars VisibleScrollbars
        {
            get { return _visibleScrollbars; }
            private set
            {
                if (_visibleScrollbars != value)
                {
                    _visibleScrollbars = value;
                    OnVisibleScrollbarsChanged(EventArgs.Empty);
                }
            }
        }

        // need for compare deferred full items with current filter
        private int _lastFilteredItemsCount;

        /// <summary>
        /// Shown during long filter passes. SetFilter hides it at the end of every run, so it has
        /// to be assigned before OnFilterChanged is called.
        /// </summary>
        public PictureBox LoadingCircle;

        /// <summary>
        /// Filter passes over more than 2000 items show the loading circle; smaller ones do not.
        /// </summary>
        private const int LoadingCircleItemsVisible = 2000;

        /// <summary>
        /// Thread started by OnListFillCompleted; SetFilter aborts it because filtering sorts the
        /// list again.
        /// </summary>
        private Thread _sortThread;

        /// <summary>
        /// Raised by SetFilter with whether the first visible row has a checkbox.
        /// </summary>
        public event BoolEventHandler FilterItemCheckEnableChange;

        /// <summary>
        /// System small icon size, raised to 16x16 when the system reports less.
        /// </summary>
        public Size IconSize
        {
            get
            {
                if (SystemInformation.SmallIconSize.Width < 16)
                {
                    return new Size(16, 16);
                }

                return SystemInformation.SmallIconSize;
            }
        }

        /// <summary>
        /// Image shown centred in the loading panel; its size also sets the picture box size and
        /// the centring offsets.
        /// </summary>
        private readonly Bitmap _loadingImage = Resources.Images.LoadingCircle;

        /// <summary>
        /// Docked to the bottom of the list and created on the first ShowLoadingPanel.
        /// </summary>
        private Panel _loadingPanel;

        private bool _loadingPanelInited;

        /// <summary>
        /// True between ShowLoadingPanel and HideLoadingPanel; RefreshLoadingPanel does nothing
        /// while it is false.
        /// </summary>
        private bool _loadPanelVisible;

        public event EventHandler VisibleScrollbarsChanged;

        /// <summary>
        /// The constructor subscribes OnListFillCompleted, so raising it restores column settings
        /// and starts the fill-time sort.
        /// </summary>
        public event MethodInvoker ListFillCompleted;

        /// <summary>
        /// Raised from OnScroll after scroll and navigation messages have been processed.
        /// </summary>
        public event ScrollEventHandler Scroll;

        /// <summary>
        /// Prefixes each entry with the list's owner so messages from different lists can be told
        /// apart.
        /// </summary>
        private void Log(LogType type, string text)
        {
            Logger.Log(type,
                $"[UGList][{ControlOwned}]{text}", false);
        }

        /// <summary>
        /// Rows are supplied only by UGList_RetrieveVirtualItem and drawn by the owner-draw
        /// handlers wired here; items are not added to the Items collection.
        /// </summary>
        public UGList()
        {
            // The private field lets SetVirtualListSize change the count without going through the
            // public property.
            _internalVirtualListSizeField =
                typeof (ListView).GetField("virtualListSize", BindingFlags.NonPublic | BindingFlags.Instance);
            // While PreviousSortColumn is still -1, the first header click toggles this to
            // Descending.
            base.Sorting = SortOrder.Ascending;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Needed for OnNotifyMessage to be called, where background erase notifications are
            // dropped.
            SetStyle(ControlStyles.EnableNotifyMessage, true);
            base.OwnerDraw = true;
            base.AllowColumnReorder = true;
            base.ShowItemToolTips = true;
            base.AllowColumnReorder = true;
            base.VirtualMode = true;
            ListItemsHashTable = new Dictionary<ItemId, UGListItem>();
            DrawSubItem += UGList_DrawSubItem;
            DrawColumnHeader += UGList_DrawColumnHeader;
            ColumnReordered += OnColumnReordered;
            ColumnWidthChanging += OnColumnWidthChanging;
            ColumnWidthChanged += OnColumnWidthChanged;
            ListFillCompleted += OnListFillCompleted;
            RetrieveVirtualItem += UGList_RetrieveVirtualItem;
            MouseClick += OnMouseClick;
            // Double clicks share the single-click handler so a fast double click on a checkbox
            // toggles it twice.
            MouseDoubleClick += OnMouseClick;
            ItemSelectionChanged += OnItemSelectionChanged;
            ItemCheck += OnItemCheck;
            ColumnClick += OnColumnClick;
            KeyDown += OnKeyDown;
            SelectedIndexChanged += ItemList_SelectedIndexChanged;
        }

        /// <summary>
        /// Updates the scrollbar state and the loading panel after each size change; errors are
        /// logged rather than thrown.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            try
            {
                base.OnResize(e);
                VisibleScrollbars = GetVisibleScrollbars(this);
                RefreshLoadingPanel();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OnResize Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads the WS_HSCROLL and WS_VSCROLL style bits of the native window, so the result
        /// reflects the scrollbars the control shows at that moment.
        /// </summary>
        private static ScrollBars GetVisibleScrollbars(Control ctl)
        {
            int wndStyle = Win32.GetWindowLong(ctl.Handle, Win32.GWL_STYLE);
            bool horiz = (wndStyle & Win32.WS_HSCROLL) != 0;
            bool vert = (wndStyle & Win32.WS_VSCROLL) != 0;

            if (horiz)
            {
                if (!vert)
                {
                    return ScrollBars.Horizontal;
                }
                return ScrollBars.Both;
            }
            if (!vert)
            {
                return ScrollBars.None;
            }
            return ScrollBars.Vertical;
        }

        private void OnVisibleScrollbarsChanged(EventArgs e)
        {
            if (VisibleScrollbarsChanged != null)
            {
                VisibleScrollbarsChanged(this, e);
            }
        }

        /// <summary>
        /// Only records that the selection changed; the flag is read by the sort and restore code.
        /// </summary>
        private void ItemList_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (!_itemSelectionChanged)
                {
                    _itemSelectionChanged = true;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "SelectedIndexChanged Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Space toggles the focused row's check in lists owned from Source onward, through the
        /// keyboard path of ToggleItemCheck.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Space && ControlOwned >= ControlOwned.Source)
                {
                    UGListItem it = (UGListItem) FocusedItem;
                    if (it.HasCheckBox)
                    {
                        ToggleItemCheck(it, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "ItemListOnKeyDown Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Mono moves the row for a navigation key here, selecting the new row before it focuses
        /// it, so the selection handler passed it over: it is handed the row once focused.
        /// </summary>
        public override bool PreProcessMessage(ref Message msg)
        {
            var focused = FocusedItem;
            var processed = base.PreProcessMessage(ref msg);
            if (FocusedItem != focused && FocusedItem != null && FocusedItem.Selected)
            {
                OnItemSelectionChanged(this, new ListViewItemSelectionChangedEventArgs(FocusedItem, FocusedItem.Index, true));
            }
            return processed;
        }

        /// <summary>
        /// Each call starts a new filter thread so the UI stays responsive; a previous one that is
        /// still running is aborted first.
        /// </summary>
        public void OnFilterChanged()
        {
            try
            {
                //kill previous filter thread
                if (_filterThread != null && _filterThread.ThreadState == ThreadState.Running)
                {
                    _filterThread.Abort();
                }

                // A background thread, so it does not keep the process alive.
                _filterThread = new Thread(SetFilter)
                {
                    Name = "FilterThread",
                    IsBackground = true
                };
                // Marked STA because the filter thread may show or change UI state through Invoke.
                _filterThread.SetApartmentState(ApartmentState.STA);
                _filterThread.Start();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OnFilterChanged Error: " + ex.Message + " " + ex.StackTrace);
                
            }
        }

        /// <summary>
        /// Runs on the filter thread. It narrows or rebuilds ListItems under its lock, adjusts the
        /// checked count, sorts, stores the applied filter, and then sets the virtual size and
        /// repaints on the UI thread.
        /// </summary>
        private void SetFilter()
        {
            try
            {
                try
                {
                    // A pending sort is aborted because the list is sorted again after filtering.
                    if (_sortThread != null)
                    {
                        _sortThread.Abort();
                    }
                }
                catch (Exception ex)
                {
                    Log(LogType.Error, "SetFilter, thread abort error: " + ex.Message + " " + ex.StackTrace);
                }

                // A new filter that extends the previous one narrows the current visible list in
                // place; any other filter change rebuilds from the full unfiltered list.
                if (FilterText.Length > 0 && FilterActive)
                {
                    // need optimization to avoid double filtering
                    if (!FilterText.ToLower().StartsWith(CurrentFilter.ToLower()) || string.IsNullOrEmpty(CurrentFilter))
                    {
                        // begin filter with nonfilter list - filter all
                        if (ListItemsNonFilter.Count > LoadingCircleItemsVisible)
                        {
                            SetLoadingCircleVisibility(true);
                        }
                        // The checked count is reset and rebuilt to match the new visible set.
                        lock (ListItems)
                        {
                            // Reached when the text does not extend the previous filter or there
                            // was none: with CurrentFilter "re", the text "ab" lands here, while
                            // "rep" narrows in the branch below.
                            ClearItemList();
                            foreach (UGListItem item in ListItemsNonFilter)
                            {
                                if (!CheckItemFilter(item))
                                {
                                    // Removal is only reported; the hidden item stays in
                                    // ListItemsNonFilter and returns when the filter changes.
                                    if (_currentPreviewedItem != null && item.ItemInfo.Description.obj_id.FullKey == _currentPreviewedItem.FullKey)
                                    {
                                        SelectedItemRemoved(this, null);
                                    }
                                }
                                else
                                {
                                    ListItems.Add(item);
                                    if (item.ItemInfo.Checked)
                                    {
                                        CheckedFilterItemsCount++;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Narrowing only removes rows, so the current visible count alone decides
                        // whether the loading circle is shown.
                        if (ListItems.Count > LoadingCircleItemsVisible)
                        {
                            SetLoadingCircleVisibility(true);
                        }
                        lock (ListItems)
                        {
                            for (int i = 0; i < ListItems.Count; i++)
                            {
                                if (!CheckItemFilter(ListItems[i]))
                                {
                                    if (_currentPreviewedItem != null && ListItems[i].ItemInfo.Description.obj_id.FullKey == _currentPreviewedItem.FullKey)
                                    {
                                        SelectedItemRemoved(this, null);
                                    }
                                    if (ListItems[i].ItemInfo.Checked)
                                    {
                                        // Unlike a rebuild, narrowing adjusts the count for each
                                        // removed item instead of recounting from zero.
                                        CheckedFilterItemsCount--;
                                    }
                                    ListItems.RemoveAt(i);
                                    // Removal shifts later items down, so the index is stepped
                                    // back to recheck this slot.
                                    i--; //it's array shifted on index i
                                }
                            }
                        }
                    }

                    _lastFilteredItemsCount = ListItems.Count;
                }
                else
                {
                    if (ListItemsNonFilter.Count > LoadingCircleItemsVisible && FilterActive)
                    {
                        SetLoadingCircleVisibility(true);
                    }
                    lock (ListItems)
                    {
                        // With no filter all items are shown again; the checked count is kept as
                        // it was.
                        ClearItemList(false);
                        foreach (UGListItem item in ListItemsNonFilter)
                        {
                            ListItems.Add(item);
                        }
                    }

                    _lastFilteredItemsCount = ListItems.Count;
                }
                // Raised once the count is final for the new visible set.
                FilteredItemsCheckedCountChanged();

                // Runs here on the filter thread, after the lists are rebuilt and before the
                // virtual size changes, so the control reads rows that are already in sorted
                // order.
                SortListItems();
                // An inactive filter is stored as empty, so the next filter always rebuilds from
                // the full list.
                CurrentFilter = FilterActive ? FilterText : "";

                // Everything that touches the control is gathered into one delegate and run on the
                // UI thread.
                var inv = new MethodInvoker(delegate
                {
                    LoadingCircle.Visible = false;
                    // The virtual size is set after sorting, so the row count and order the
                    // control reads match ListItems.
                    SetVirtualListSize(ListItems.Count);
                    if (FilterItemCheckEnableChange != null)
                    {
                        // The "check all" option is enabled only when the first visible item has a
                        // checkbox.
                        FilterItemCheckEnableChange(ListItems.Count > 0 && ListItems[0].HasCheckBox);
                    }
                    Invalidate();
                });
                
                if (InvokeRequired)
                {
                    Invoke(inv);
                }
                else
                {
                    inv();
                }
            }
            catch (Exception exc)
            {
                Log(LogType.Error, "SetFilter Error: " + exc.Message + " " + exc.StackTrace);
            }
        }

        /// <summary>
        /// Marshals the change to the UI thread when called from the filter thread.
        /// </summary>
        private void SetLoadingCircleVisibility(bool visible)
        {
            var inv = new MethodInvoker(delegate
            {
                LoadingCircle.Visible = visible;
            });
            if (InvokeRequired)
            {
                Invoke(inv);
            }
            else
            {
                inv();
            }
        }

        /// <summary>
        /// Callers hold the ListItems lock; passing false keeps the checked count, as SetFilter
        /// does when the filter is cleared.
        /// </summary>
        private void ClearItemList(bool clearCheckedCount=true)
        {
            ListItems.Clear();
            if (clearCheckedCount)
            {
                CheckedFilterItemsCount = 0;
            }
        }

        /// <summary>
        /// Raised when filling ends: saved widths and order are applied first, then the remembered
        /// sort runs off the UI thread.
        /// </summary>
        private void OnListFillCompleted()
        {
            try
            {
                RestoreColumnsSettings();
                // Sorting runs on a background thread so a large list does not block the UI while
                // saved sorting is applied.
                _sortThread = new Thread(SortingThread) {Name = "SortingThread", IsBackground = true};
                _sortThread.Start();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OnListFillCompleted Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void  OnColumnWidthChanging(object sender, ColumnWidthChangingEventArgs e)
        {
            // The checkbox column has a fixed width that the user cannot change.
            if (e.ColumnIndex == 0 && ListColumns[0] != null && ListColumns[0].HasCheck)
            {
                e.Cancel = true;
                e.NewWidth = Columns[e.ColumnIndex].Width;
            }
        }

        /// <summary>
        /// Stores the new width in the settings for the current node's icon id under the header
        /// text; resizes made by code are skipped through SkipColumnWidthChanged.
        /// </summary>
        private void OnColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
        {
            try
            {
                if (CurrentNode == null || SkipColumnWidthChanged)
                {
                    return;
                }
                var colSettings = GetColumnSettings(CurrentNode.NodeInfo.IconId, Columns[e.ColumnIndex].Text);
                colSettings.Width = Columns[e.ColumnIndex].Width;
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "ItemListOnColumnWidthChanged Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Keeps the saved display index of every header in step with a drag, or undoes the drag
        /// when it moves a column into or out of position 0 while checkboxes are shown.
        /// </summary>
        private void OnColumnReordered(object sender, ColumnReorderedEventArgs e)
        {
            try
            {
                if (CurrentNode == null)
                {
                    return;
                }

                // With checkboxes on, column 0 stays in first position; moves into or out of it
                // are reverted.
                if (e.OldDisplayIndex == 0 || e.NewDisplayIndex == 0)
                {
                    if (CheckBoxes)
                    {
                        e.Cancel = true;
                        Columns[e.Header.Text].DisplayIndex = e.OldDisplayIndex;
                        return;
                    }
                }

                foreach (ColumnHeader colHeader in Columns)
                {
                    var colSettings = GetColumnSettings(CurrentNode.NodeInfo.IconId, colHeader.Text);

                    if (colHeader == e.Header)
                    {
                        colSettings.DisplayIndex = e.NewDisplayIndex;
                    }
                    else
                    {
                        // Example: dragging a column from position 1 to 3 moves the columns at
                        // positions 2 and 3 down to 1 and 2, while the others keep their
                        // positions.
                        int displayIndex = colHeader.DisplayIndex;

                        // columns pushed up ( -> )
                        if (displayIndex > e.OldDisplayIndex && displayIndex <= e.NewDisplayIndex)
                        {
                            displayIndex--;
                        }
                            // columns pushed down ( <- )
                        else if (displayIndex < e.OldDisplayIndex && displayIndex >= e.NewDisplayIndex)
                        {
                            displayIndex++;
                        }

                        if (colSettings.DisplayIndex != displayIndex)
                        {
                            colSettings.DisplayIndex = displayIndex;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OnColumnReordered Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void UpdateListview()
        {
            // Restores the horizontal scroll position saved before sorting if the sort moved it;
            // redraw is locked during the change to avoid flicker.
            if (_isSorting && _horzScrollPos != Win32.GetScrollPos(Handle, Win32.SB_HORZ))
            {
                Win32.LockWindowUpdate(Handle);
                Win32.SetScrollPos(Handle, Win32.SB_HORZ, _horzScrollPos, true);
                Win32.LockWindowUpdate(IntPtr.Zero);
            }
        }

        /// <summary>
        /// Set before filling: item creation reads the controller's time zone, and check changes
        /// notify it.
        /// </summary>
        public void SetController(UGController controller)
        {
            mPublisher = controller;
        }

        /// <summary>
        /// Applies one check state to every selected row that is not already in it and keeps
        /// CheckedFilterItemsCount in step. It then reports the number of changes to each parent
        /// node in one notification per parent.
        /// </summary>
        private void CheckSelectedGroup(bool check)
        {
            // Selected indices and rows are copied first so the loop works on a snapshot; the rows
            // are copied under the ListItems lock.
            int[] selItems = new int[SelectedIndices.Count];
            SelectedIndices.CopyTo(selItems, 0);
            UGListItem[] listItems = new UGListItem[ListItems.Count];
            lock (ListItems)
            {
                ListItems.CopyTo(listItems, 0);
            }

            try
            {
                Dictionary<BaseId, int> itemsIds = new Dictionary<BaseId, int>();
                for (int i = 0; i < selItems.Length; i++)
                {
                    // Stops early if the control is disposed; the return skips the per-parent
                    // reports for rows already changed.
                    if (IsDisposed)
                    {
                        return;
                    }
                    UGListItem item = null;
                    // Selected indices past the copied list are skipped, since the list may have
                    // shrunk since the selection was read.
                    if (listItems.Length > selItems[i])
                    {
                        item = listItems[selItems[i]];
                    }
                    if (item != null && item.ItemInfo != null)
                    {
                        if (item.ItemInfo.Checked != check)
                        {
                            // FilterActive short-circuits the test, so while it is on every
                            // changed item adjusts the count.
                            if (FilterActive || CheckItemFilter(item))
                            {
                                if (item.ItemInfo.Checked)
                                {
                                    CheckedFilterItemsCount--;
                                }
                                else
                                {
                                    CheckedFilterItemsCount++;
                                }
                            }

                            item.SetChecked(!item.ItemInfo.Checked);
                            // Lists owned beyond Source also pass each changed item to the
                            // controller.
                            if (ControlOwned > ControlOwned.Source)
                            {
                                mPublisher.Notify(UGCommand.SetNodeItemCheck, item.ItemInfo, ControlOwned.ToString());
                            }
                            // Changes are counted per parent so each parent node is told once with
                            // a total.
                            if (!itemsIds.ContainsKey(item.ItemInfo.Description.Parent))
                            {
                                itemsIds.Add(item.ItemInfo.Description.Parent, 1);
                            }
                            else
                            {
                                itemsIds[item.ItemInfo.Description.Parent]++;
                            }
                        }
                    }
                }
                // Destination lists skip the per-parent report; ItemsCheckChanged would send
                // nothing for them in any case.
                if (ControlOwned != ControlOwned.Destination)
                {
                    foreach (var id in itemsIds.Keys)
                    {
                        // The parent BaseId is copied field by field into an ObjId for the
                        // notification.
                        var nodeId = new ObjId
                        {
                            Id = id.Id,
                            RootId = id.RootId,
                            SubId = id.SubId,
                            Type = id.Type
                        };
                        ItemsCheckChanged(nodeId, itemsIds[id], check);
                    }
                }
                FilteredItemsCheckedCountChanged();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "CheckSelectedGroup Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Sets every visible row that passes the filter to the requested state and counts changes
        /// per parent so each parent gets one report. It then raises ItemCheckChanged directly with
        /// 1 or 0 for the requested state.
        /// </summary>
        public void CheckAllFilteredItems(bool state)
        {
            try
            {
                lock (ListItems)
                {
                    CheckedFilterItemsCount = 0;
                    Dictionary<BaseId, int> changedItemsStat = new Dictionary<BaseId, int>();
                    foreach (UGListItem item in ListItems)
                    {
                        if (item.ItemInfo.Checked != state && CheckItemFilter(item))
                        {
                            if (state)
                            {
                                CheckedFilterItemsCount++;
                            }
                            // Writes ItemInfo.Checked directly rather than through SetChecked; the
                            // Invalidate below repaints the rows.
                            item.ItemInfo.Checked = state;
                            if (!changedItemsStat.ContainsKey(item.ItemInfo.Description.Parent))
                            {
                                changedItemsStat.Add(item.ItemInfo.Description.Parent, 1);
                            }
                            else
                            {
                                changedItemsStat[item.ItemInfo.Description.Parent]++;
                            }

                            if (ControlOwned > ControlOwned.Source)
                            {
                                mPublisher.Notify(UGCommand.SetNodeItemCheck, item.ItemInfo, ControlOwned.ToString());
                            }
                        }
                    }

                    if (ControlOwned != ControlOwned.Destination)
                    {
                        foreach (var id in changedItemsStat.Keys)
                        {
                            var nodeId = new ObjId
                            {
                                Id = id.Id,
                                RootId = id.RootId,
                                SubId = id.SubId,
                                Type = id.Type
                            };
                            ItemsCheckChanged(nodeId, changedItemsStat[id], state);
                        }
                    }
                    Invalidate();
                    // Raised straight from the requested state, not through
                    // FilteredItemsCheckedCountChanged.
                    ItemCheckChanged(state ? 1 : 0);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "CheckAllFilteredItems Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Example: five items unchecked under one parent give a Count of -5, and three checked
        /// give +3; a zero count or a Destination list sends nothing.
        /// </summary>
        private void ItemsCheckChanged(ObjId nodeId, int itemsCount, bool state)
        {
            if (ControlOwned != ControlOwned.Destination && itemsCount > 0)
            {
                // The count is signed: positive when items were checked, negative when they were
                // unchecked.
                long countNum = state ? itemsCount : -itemsCount;
                ObjCount data = new ObjCount { ObjId = nodeId, Count = countNum };
                mPublisher.Notify(UGCommand.ItemCheckChanged, data, ControlOwned.ToString());
            }
        }

        /// <summary>
        /// space marks a keyboard toggle. skipChecking is passed by the replay in
        /// SetSelectedItemsThread to bypass the deferral test.
        /// </summary>
        private void ToggleItemCheck(UGListItem listItem, bool space = false, bool skipChecking = false)
        {
            lock (_syncObjCheck)
            {
                Log(LogType.Debug, "ToggleItemCheck " + listItem.Name + " " + listItem.Selected);
                
                // TryEnter fails while a sort thread holds the lock; the toggle is then deferred
                // and replayed after the selection restore.
                var m = Monitor.TryEnter(_lockThreadObject);
                if (!skipChecking)
                {
                    if (_selectionThread ||
                        (_setSelectedItemsThread != null &&
                         _setSelectedItemsThread.ThreadState != ThreadState.Unstarted &&
                         _setSelectedItemsThread.ThreadState != ThreadState.Stopped) ||
                        !m)
                    {
                        if (m)
                        {
                            Monitor.Exit(_lockThreadObject);
                        }
                        _setSelectionCheck = true;
                        // A keyboard toggle stores null so the replay acts on whatever item is
                        // focused by then.
                        _listItem = space ? null : listItem;
                        return;
                    }
                }

                if (m)
                {
                    Monitor.Exit(_lockThreadObject);
                }

                // The new state is taken from the clicked row before anything changes.
                bool res = !listItem.ItemInfo.Checked;
                // Toggling a selected item applies the new state to the whole selection, not only
                // the clicked row.
                if (listItem.Selected)
                {
                    CheckSelectedGroup(res);
                }
                else
                {
                    if (FilterActive || CheckItemFilter(listItem))
                    {
                        if (listItem.ItemInfo.Checked)
                        {
                            CheckedFilterItemsCount--;
                        }
                        else
                        {
                            CheckedFilterItemsCount++;
                        }
                        FilteredItemsCheckedCountChanged();
                    }

                    // An unselected row is flipped on its own. The controller is then told about
                    // this item, and SetItemCheck changes the parent's count by one.
                    listItem.SetChecked(!listItem.ItemInfo.Checked);
                    mPublisher.Notify(UGCommand.SetNodeItemCheck, listItem.ItemInfo, ControlOwned.ToString());
                    SetItemCheck(listItem.ItemInfo.Description, listItem.ItemInfo.Checked);
                }

                // Refresh repaints at once, so the checkbox and header state are updated before
                // the handler returns.
                Refresh();
            }
        }

        /// <summary>
        /// Only clicks on an item with a checkbox that fall inside the glyph band toggle it; double
        /// clicks run the same method.
        /// </summary>
        private void OnMouseClick(object sender, MouseEventArgs e)
        {
            try
            {
                UGListItem clickedItem = (UGListItem) GetItemAt(e.X, e.Y);
                if (clickedItem != null)
                {
                    var listSubItem = clickedItem.SubItems[1];
                    if (clickedItem.HasCheckBox)
                    {
                        // A click counts as a checkbox hit only within half a glyph width either
                        // side of the first cell's centre, measured from the item's left edge.
                        if (e.X <= clickedItem.Bounds.Left + listSubItem.Bounds.X/2 + StandardCheckBoxSize.Width/2)
                        {
                            // Example: with the item's left edge at 0, SubItems[1] starting at
                            // x=40 and a 13-pixel glyph (13/2 is 6 in integer division), clicks
                            // from x=14 to x=26 toggle the check.
                            if (e.X >= clickedItem.Bounds.Left + listSubItem.Bounds.X/2 - StandardCheckBoxSize.Width/2)
                            {
                                ToggleItemCheck(clickedItem);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OnMouseClick Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds the preview splitter message, using the EsPreview splitter for Destination lists.
        /// Panel 2 is collapsed when the controller shows no preview for this source and the flag
        /// is not set.
        /// </summary>
        private void SetSplitterInfo(ObjectSourcesTypes objectSourceType, bool ignoreFlag = false)
        {
            SplitterInfo info = new SplitterInfo
            {
                Splitter = SplitterInfo.SplitterId.Preview // message will be received only in this case
            };
            if (ControlOwned == ControlOwned.Destination)
            {
                info.Splitter = SplitterInfo.SplitterId.EsPreview;
            }
            info.PanelNum = 2;
            var container = Parent as UGContainer;
            // Lists that are not inside a UGContainer pass workspace 0.
            info.Collapsed = !UGController.ShowItemPreview(objectSourceType, container?.WorkspaceId ?? 0) && !ignoreFlag;
            mPublisher.Notify(UGCommand.SetSplitterInfo, info, ControlOwned.ToString());
        }

        /// <summary>
        /// Example: FilterText "rep" matches a field "Report" because "report" contains "rep";
        /// fields shorter than the filter text are skipped before the search.
        /// </summary>
        private bool CheckItemFilter(UGListItem item)
        {
            if (string.IsNullOrEmpty(FilterText))
            {
                return true;
            }
            for (int dataIndex = 0; dataIndex < item.ItemInfo.Data.Count; dataIndex++)
            {
                // A non-negative ColumnIndexFiltered limits the match to that one field index.
                if (ColumnIndexFiltered >= 0 && ColumnIndexFiltered != dataIndex)
                {
                    continue;
                }
                var itemField = item.ItemInfo.Data[dataIndex];
                // The filter text is matched case-sensitively against the lowered field text, so
                // it must already be lower case for uppercase letters to match.
                if (itemField.HasText && itemField.Text.Length >= FilterText.Length &&
                    itemField.Text.ToLower().Contains(FilterText))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Errors while serving a row are logged and leave e.Item unset.
        /// </summary>
        private void UGList_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            try
            {
                // Indices beyond the list, such as the extra row added by AddFakeItem, get a blank
                // placeholder item with one empty subitem per column.
                if (ListItems.Count > e.ItemIndex)
                {
                    e.Item = ListItems[e.ItemIndex];
                }
                else
                {
                    // create fake item
                    UGListItem item = new UGListItem();
                    for (int i = 0; i < Columns.Count; i++)
                    {
                        item.SubItems.Add("");
                    }
                    e.Item = item;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "RetrieveVirtualItem Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Headers with an image are painted here: a themed or default background, then the
        /// check-all box for the check column or the header image centred. Text headers use default
        /// drawing, which is also the fallback after an error.
        /// </summary>
        private void UGList_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            try
            {

                if (e.Header.ImageIndex >= 0)
                {
                    if (VisualStyleRenderer.IsSupported)
                    {
                        DrawThemedBackground(e.Graphics, e.Bounds, e.ColumnIndex,
                            e.State == ListViewItemStates.Selected);
                    }
                    else if (e.State != ListViewItemStates.Selected)
                    {
                        e.DrawBackground();
                    }
                    // Column 0 gets a tri-state "check all" box when its image index equals
                    // ListCacheSize; AddElement tags the inserted check column with exactly this
                    // value, so the two must stay equal.
                    if (e.Header.Index == 0 && ListColumns[0] != null && ListColumns[0].ColumnImageIndex == ListCacheSize)
                    {
                        // The 13x13 box is centred in the header; a 42-pixel header starting at
                        // x=100 places it at x=114.
                        Rectangle r = new Rectangle(e.Bounds.Left + (e.Bounds.Width - 13) / 2, (e.Bounds.Height - 13) / 2, 13, 13);
                        int checkedItems = 0;
                        foreach (UGListItem li in ListItems)
                        {
                            if (li.Checked)
                            {
                                ++checkedItems;
                            }
                        }

                        // Checked only when the checked count equals Items.Count; any nonzero
                        // count below that draws the mixed state, and zero draws unchecked.
                        System.Windows.Forms.VisualStyles.CheckBoxState state =
                            checkedItems > 0
                                ? (checkedItems == Items.Count ? CheckBoxState.CheckedNormal : CheckBoxState.MixedNormal)
                                : CheckBoxState.UncheckedNormal;
                        // The drawn state is stored back on the column; OnColumnClick reads it to
                        // decide whether a header click checks or unchecks everything.
                        ListColumns[0].CheckState = (int)state;
                        DrawCheckBox(e.Graphics, r, state);
                    }
                    else
                    {
                        // The same centring for a 16x16 image: a 42-pixel header at x=100 puts it
                        // at x=113.
                        Rectangle r = new Rectangle(e.Bounds.Left + (e.Bounds.Width - 16) / 2, (e.Bounds.Height - 16) / 2, 16, 16);
                        e.Graphics.DrawImage(SmallImageList.Images[e.Header.ImageIndex], r);
                    }
                }
                else
                {
                    e.DrawDefault = true;
                }
            }
            catch (Exception ex)
            {
                e.DrawDefault = true;
                Log(LogType.Error, "DrawColumnHeader Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Picks the left-edge or right-edge part for the first or last column when the theme
        /// defines it. The state is pressed if selected, else hot under the cursor, else the sorted
        /// state for the sort column, else normal.
        /// </summary>
        private void DrawThemedBackground(Graphics g, Rectangle r, int columnIndex, bool isSelected)
        {
            int iPart = VisualStyleElement.Header.Item.Normal.Part;
            if (columnIndex == 0 && VisualStyleRenderer.IsElementDefined(VisualStyleElement.Header.ItemLeft.Normal))
            {
                iPart = VisualStyleElement.Header.ItemLeft.Normal.Part;
            }
            if (columnIndex == Columns.Count - 1 &&
                VisualStyleRenderer.IsElementDefined(VisualStyleElement.Header.ItemRight.Normal))
            {
                iPart = VisualStyleElement.Header.ItemRight.Normal.Part;
            }

            int iState = VisualStyleElement.Header.Item.Normal.State;
            if (isSelected)
            {
                iState = VisualStyleElement.Header.Item.Pressed.State;
            }
            else if (columnIndex == ColumnIndexUnderCursor)
            {
                iState = VisualStyleElement.Header.Item.Hot.State;
            }
            else if (columnIndex == _activeSortColumn)
            {
                iState = HeaderItemSortedNormalState;
            }

            VisualStyleRenderer renderer = new VisualStyleRenderer("HEADER", iPart, iState);
            renderer.DrawBackground(g, r);
        }

        /// <summary>
        /// The horizontal scroll position is added to the client point before the hit test on the
        /// header window.
        /// </summary>
        private int ColumnIndexUnderCursor
        {
            get
            {
                Point p = PointToClient(Cursor.Position);
                p.X += Win32.GetScrollPos(Handle, Win32.SB_HORZ);
                return GetColumnUnderPoint(GetHeaderHandle(Handle), p);
            }
        }

        private static IntPtr GetHeaderHandle(IntPtr hListView)
        {
            return Win32.SendMessage(hListView, Win32.LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
        }

        private static int GetColumnUnderPoint(IntPtr handle, Point pt)
        {
            return HeaderControlHitTest(handle, pt, Win32.HHT_ONHEADER);
        }

        /// <summary>
        /// Sends HDM_HITTEST and returns the hit item index only when the requested flag is in the
        /// result, otherwise -1.
        /// </summary>
        private static int HeaderControlHitTest(IntPtr handle, Point pt, int flag)
        {
            var hitTestInfo = new Win32.HDHITTESTINFO {pt_x = pt.X, pt_y = pt.Y};
            Win32.SendMessageHDHITTESTINFO(handle, Win32.HDM_HITTEST, IntPtr.Zero, hitTestInfo);
            if ((hitTestInfo.flags & flag) != 0)
            {
                return hitTestInfo.iItem;
            }
            return -1;
        }

        /// <summary>
        /// Finds the requested cell's field by matching the subitem, fills the background, and then
        /// draws the checkbox, icon, filter highlights and text in that order. When no subitem
        /// matches, default drawing is used.
        /// </summary>
        private void UGList_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            try
            {
                Rectangle rcBounds = e.Bounds;
                bool bDrawn = false;
                Color foreColor = SystemColors.ControlText;
                UGListItem uGListItem = (UGListItem) e.Item;
                if (uGListItem.ItemInfo == null)
                {
                    return;
                }
                for (int subItemIndex = 0; subItemIndex < e.Item.SubItems.Count; subItemIndex++)
                {
                    // Data is indexed by subitem index, so each row needs at least as many fields
                    // as subitems.
                    Field iField = uGListItem.ItemInfo.Data[subItemIndex];
                    ListViewItem.ListViewSubItem listViewSubItem = e.Item.SubItems[subItemIndex];
                    if (listViewSubItem == e.SubItem)
                    {
                        // Icon-only fields centre the icon in the cell; fields with text put it at
                        // the cell's left edge.
                        int iconPosX = listViewSubItem.Bounds.Location.X + listViewSubItem.Bounds.Width/2 -
                                       SystemInformation.SmallIconSize.Width/2;
                        if (iField.HasText)
                        {
                            iconPosX = listViewSubItem.Bounds.Location.X;
                        }
                        PointF iconPos = new PointF(iconPosX, listViewSubItem.Bounds.Location.Y);
                        if (subItemIndex == 0)
                        {
                            // When column 0 has been moved, its bounds are rebuilt from the column
                            // shown just before it.
                            if (Columns[0].DisplayIndex != 0)
                            {
                                rcBounds = GetFirstColumnCorrectRectangle(e.Item);
                            }
                            iconPos = new PointF(rcBounds.Left, listViewSubItem.Bounds.Location.Y);
                        }
                        // Despite its name this is the fill colour. It is the list's back colour,
                        // the highlight colour when the row is selected and the list focused, or
                        // ControlDark when the row is selected, the list unfocused and
                        // HideSelection off.
                        Color textColor = BackColor;

                        if (uGListItem.Selected)
                        {
                            if (Focused)
                            {
                                textColor = SystemColors.Highlight;
                            }
                            else if (!HideSelection)
                            {
                                textColor = SystemColors.ControlDark;
                            }
                        }
                        using (Brush b = new SolidBrush(textColor))
                        {
                            var rc = rcBounds;
                            // Shrinking by one pixel on each side leaves a thin unfilled border
                            // around each cell.
                            rc.Inflate(-1, -1);
                            e.Graphics.FillRectangle(b, rc);
                        }
                        // A text cell that is empty and has no icon or check gets only the
                        // background.
                        if (iField.HasIcon || iField.HasCheck || (iField.HasText && !string.IsNullOrEmpty(e.SubItem.Text)))
                        {
                            if (subItemIndex == 0)
                            {
                                if (CheckBoxes)
                                {
                                    CheckBoxState boxState = System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal;
                                    if (uGListItem.Checked)
                                    {
                                        boxState = System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal;
                                    }
                                    var resRcBounds = DrawCheckBox(e.Graphics, rcBounds, boxState);
                                    // The icon is placed 5 pixels to the right of the drawn
                                    // checkbox.
                                    iconPos = new PointF(resRcBounds.X + resRcBounds.Width + 5, iconPos.Y);
                                }
                                else if (iField.HasIcon)
                                {
                                    iconPos.X += 5;
                                }
                            }

                            string txt = e.SubItem.Text;
                            if (iField.HasIcon)
                            {
                                // GetItemImageIndex runs on each paint, so file icons are looked
                                // up by extension in the image list at draw time.
                                using (var image = SmallImageList.Images[GetItemImageIndex(iField, uGListItem.ItemInfo)])
                                    e.Graphics.DrawImage(image, iconPos);

                                // Items flagged as suspected get an extra marker icon on subitem
                                // 1, drawn over the normal icon.
                                if (((int) uGListItem.ItemInfo.Description.DataState & DataSuspectedFlag) ==
                                    DataSuspectedFlag)
                                {
                                    if (SmallImageList.Images.Count > LogItemIconIndex && subItemIndex == 1)
                                    {
                                        using (var image = SmallImageList.Images[LogItemIconIndex])
                                            e.Graphics.DrawImage(image, iconPos);
                                    }
                                }
                            }

                            // Set only on a change: under Mono every set repaints the item, and a set while painting never ends.
                            if (listViewSubItem.ForeColor != foreColor)
                                listViewSubItem.ForeColor = foreColor;
                            using (StringFormat format = new StringFormat())
                            {
                                format.LineAlignment = StringAlignment.Center;
                                // Text next to an icon starts after the icon width, and its width
                                // is reduced by the same amount.
                                RectangleF r =
                                    new RectangleF(
                                        new PointF(iconPos.X + SystemInformation.SmallIconSize.Width, iconPos.Y + 1),
                                        new SizeF(listViewSubItem.Bounds.Width - SystemInformation.SmallIconSize.Width - 1,
                                            listViewSubItem.Bounds.Height - 2));
                                if (!iField.HasIcon)
                                {
                                    if (FilterActive || HighlightsActivate)
                                    {
                                        if (ColumnIndexFiltered == -1 || ColumnIndexFiltered == subItemIndex)
                                        {
                                            // Highlights are drawn before the text so the text
                                            // appears on top of the frames.
                                            DrawGdiTextHighlighting(e.Graphics, rcBounds, txt, UGController.IsSqlDllInited && txt.Equals("NULL") ? new Font(Font.FontFamily, Font.Size, FontStyle.Italic) : Font, uGListItem.Selected && Focused);
                                        }
                                    }
                                }

                                // Selected rows use HighlightText when the list is focused or
                                // HideSelection is off; other rows use MenuText.
                                Color subitemTextColor = SystemColors.MenuText;
                                if (e.Item.Selected)
                                {
                                    if (Focused || !HideSelection)
                                    {
                                        subitemTextColor = SystemColors.HighlightText;
                                    }
                                }

                                // Icon cells draw their text with DrawString; plain text cells go
                                // through TextRenderer in DrawTextGdi.
                                if (iField.HasIcon)
                                {
                                    using (SolidBrush b = new SolidBrush(subitemTextColor))
                                    {
                                        e.Graphics.DrawString(txt, Font, b, r, format);
                                    }
                                }
                                else if (iField.HasText)
                                {
                                    // With the SQL component loaded, a cell whose text is exactly
                                    // "NULL" is drawn in italics.
                                    DrawTextGdi(e.Graphics, rcBounds, txt, UGController.IsSqlDllInited && txt.Equals("NULL") ? new Font(Font.FontFamily, Font.Size, FontStyle.Italic) : Font, subitemTextColor);
                                }
                            }
                        }
                        bDrawn = true;
                    }
                }

                if (!bDrawn)
                {
                    e.DrawDefault = true;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "DrawSubItem Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Example: if column 0 is shown at position 2 and column 3 at position 1, the rectangle
        /// starts at the right edge of subitem 3 and takes column 0's width.
        /// </summary>
        private Rectangle GetFirstColumnCorrectRectangle(ListViewItem item)
        {

            int j = 1;

            for (; j < Columns.Count; j++)
            {
                // Finds the column displayed immediately left of column 0; if none is found, j
                // ends at Columns.Count and indexing the subitems throws.
                if (Columns[j].DisplayIndex == Columns[0].DisplayIndex - 1)
                {
                    break;
                }
            }

            return new Rectangle(item.SubItems[j].Bounds.Right, item.SubItems[j].Bounds.Y, Columns[0].Width, item.SubItems[j].Bounds.Height);
        }

        /// <summary>
        /// Returns the aligned bounds so the caller can place the icon after the box.
        /// </summary>
        private Rectangle DrawCheckBox(Graphics g, Rectangle r, CheckBoxState boxState)
        {
            r = CalculateCheckBoxBounds(g, r);
            System.Windows.Forms.CheckBoxRenderer.DrawCheckBox(g, r.Location, boxState);
            return r;
        }

        private Rectangle CalculateCheckBoxBounds(Graphics g, Rectangle cellBounds)
        {
            return AlignRectangle(cellBounds, new Rectangle(0, 0, StandardCheckBoxSize.Width, StandardCheckBoxSize.Height));
        }

        /// <summary>
        /// Centres inner within outer on each axis where inner is smaller: a 13x13 box in a 42x20
        /// cell at (0,0) lands at (15,3). On an axis where inner is not smaller, outer's coordinate
        /// is kept.
        /// </summary>
        protected virtual Rectangle AlignRectangle(Rectangle outer, Rectangle inner)
        {
            Rectangle result = new Rectangle(outer.Location, inner.Size);

            if (inner.Width < outer.Width)
            {
                result.X = outer.Left + (outer.Width / 2 - inner.Width / 2);
            }

            if (inner.Height < outer.Height)
            {
                result.Y = outer.Top + (outer.Height - inner.Height) / 2;
            }
            return result;
        }

        /// <summary>
        /// Draws one line with an ellipsis at the end, ampersands shown literally and vertical
        /// centring, on a transparent background.
        /// </summary>
        protected virtual void DrawTextGdi(Graphics g, Rectangle r, string txt, Font font, Color color)
        {
            Color backColor = Color.Transparent;

            g.SmoothingMode = SmoothingMode.AntiAlias;

            TextRenderer.DrawText(g, txt, font, r, color, backColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                                 TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsTranslateTransform);
        }

        /// <summary>
        /// For each match of the filter text in the lowered cell text, it measures the text before
        /// the match and the match itself and draws a frame over the match. Nothing is drawn for an
        /// empty filter or empty text.
        /// </summary>
        protected virtual void DrawGdiTextHighlighting(Graphics g, Rectangle r, string txt, Font font, bool selected)
        {
            if (string.IsNullOrEmpty(FilterText) || string.IsNullOrEmpty(txt))
            {
                return;
            }

            var strFont = font;

            var occurrences = Utils.FindSubStringIndexes(txt.ToLower(), FilterText);

            foreach (var occurrence in occurrences)
            {
                CharacterRange range = new CharacterRange(occurrence, FilterText.Length);

                // Width stays 0 for a match at position 0, so its frame starts one pixel inside
                // the cell's left edge.
                Size sPre = Size.Empty;
                if (range.First > 0)
                {
                    string preSubstr = txt.Substring(0, range.First);
                    sPre = TextRenderer.MeasureText(g, preSubstr, strFont, r.Size,
                        TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsTranslateTransform);
                    // Both measured widths are cut by 6 pixels to offset the padding TextRenderer
                    // adds, so the frames line up with the drawn text.
                    sPre.Width -= 6;
                }

                string subStr = txt.Substring(range.First, range.Length);

                Size s = TextRenderer.MeasureText(g, subStr, strFont, r.Size,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsTranslateTransform);
                s.Width -= 6;

                // Example: with the cell at X 100 and a prefix measured at 36 pixels (30 after the
                // cut), the frame starts at x=131.
                float x = r.X + sPre.Width + 1;
                float y = r.Top + 1;

                // Matches starting past the cell's right edge stop the loop; a match crossing the
                // edge is clipped to it.
                if (x >= r.X + r.Width)
                {
                    break;
                }
                if (x + s.Width > r.X + r.Width)
                {
                    s.Width = r.X + r.Width - (int) x;
                }

                DrawSubstringFrame(g, x, y, s.Width, s.Height, selected);
            }
        }

        /// <summary>
        /// Fills and outlines a rounded rectangle, in a darker gold for selected rows of a focused
        /// list.
        /// </summary>
        protected virtual void DrawSubstringFrame(Graphics g, float x, float y,
            float width, float height, bool selected)
        {
            using (var path = GetRoundedRect(x, y, width, height, 3))
            using (var b = new SolidBrush(selected ? Color.DarkGoldenrod : Color.Gold))
            using (var pen = new Pen(b))
            {
                g.FillPath(b, path);
                g.DrawPath(pen, path);
            }
        }

        private GraphicsPath GetRoundedRect(float x, float y,
            float width, float height, float diameter)
        {
            return GetRoundedRect(new RectangleF(x, y, width, height), diameter);
        }

        /// <summary>
        /// Arcs are added top-left, top-right, bottom-right, bottom-left and the figure is closed;
        /// a diameter of 0 or less gives a plain rectangle.
        /// </summary>
        private GraphicsPath GetRoundedRect(RectangleF rect, float diameter)
        {
            GraphicsPath path = new GraphicsPath();

            if (diameter > 0)
            {
                RectangleF arc = new RectangleF(rect.X, rect.Y, diameter, diameter);
                path.AddArc(arc, 180, 90);
                arc.X = rect.Right - diameter;
                path.AddArc(arc, 270, 90);
                arc.Y = rect.Bottom - diameter;
                path.AddArc(arc, 0, 90);
                arc.X = rect.Left;
                path.AddArc(arc, 90, 90);
                path.CloseFigure();
            }
            else
            {
                path.AddRectangle(rect);
            }

            return path;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Mono leaves the column header blank when columns were added while the list was
            // hidden, until the list ends an update.
            if (Visible)
            {
                BeginUpdate();
                EndUpdate();
            }
        }

        protected override void OnNotifyMessage(Message m)
        {
            // Background erase is suppressed to avoid flicker, since owner draw and double
            // buffering paint every cell.
            if (m.Msg != 0x14) //WM_ERASEBKGND
            {
                base.OnNotifyMessage(m);
            }
        }

        /// <summary>
        /// Clears headers, the column list, every item list, the key table and the applied filter
        /// on the UI thread, between BeginUpdate and EndUpdate.
        /// </summary>
        public void ClearList()
        {
            MethodInvoker mi = delegate
            {
                // Mono refuses to clear the items of a virtual list (its size is set to 0 below),
                // so there only the columns are cleared.
                if (VirtualMode)
                    Columns.Clear();
                else
                    Clear();
                BeginUpdate();
                ListColumns.Clear();
                // Sets the size to 0 through the public property; elsewhere SetVirtualListSize is
                // used.
                VirtualListSize = 0;
                lock (ListItems)
                {
                    ClearItemList();
                }
                CurrentFilter = string.Empty;
                lock (ListItemsNonFilter)
                {
                    ListItemsNonFilter.Clear();
                }
                _listItemsCache.Clear();
                ListItemsHashTable.Clear();
                Columns.Clear();
                EndUpdate();
            };
            if (InvokeRequired)
            {
                Invoke(mi);
            }
            else
            {
                mi();
            }
        }

        /// <summary>
        /// On the UI thread, adds a header for each field not already in ListColumns and shows icon
        /// columns as a centred image without text. Checkboxes are turned on when any field has a
        /// check, and the widths are then reset.
        /// </summary>
        private void SetColumns(ItemInfo inf)
        {
            MethodInvoker mi = delegate
            {
                BeginUpdate();
                // Widths set programmatically here must not be saved as user column settings, so
                // OnColumnWidthChanged is muted until the end.
                SkipColumnWidthChanged = true;
                // Checked against every field, not only new ones, so an existing check column
                // still keeps checkboxes on.
                bool hasCheck = false;
                foreach (var column in inf.Data)
                {
                    if (!IsColumnInList(column, ListColumns))
                    {
                        ListColumns.Add(column);
                        var header = Columns.Add(column.Name);
                        if (column.ColumnImageIndex > -1)
                        {
                            //set icon
                            header.ImageIndex = column.ColumnImageIndex;
                            header.Text = string.Empty;
                            header.TextAlign = HorizontalAlignment.Center;
                        }
                        else
                        {
                            header.TextAlign = HorizontalAlignment.Left;
                        }
                        header.Name = column.Name;
                    }
                    if (column.HasCheck)
                    {
                        hasCheck = true;
                    }
                }
                // Changing CheckBoxes is not allowed while VirtualMode is on, so virtual mode is
                // switched off for the change and then restored.
                VirtualMode = false;
                CheckBoxes = hasCheck;
                VirtualMode = true;
                // Called with null, ResizeColumns sets every header to 42 pixels; saved settings
                // or item sizes widen the columns later.
                ResizeColumns(null);
                SkipColumnWidthChanged = false;
                EndUpdate();
            };

            if (InvokeRequired)
            {
                Invoke(mi);
            }
            else
            {
                mi();
            }
        }

        /// <summary>
        /// Two fields count as the same column when the name, the type and every mask entry match;
        /// a null argument never matches.
        /// </summary>
        private bool IsColumnInList(Field column, List<Field> columnList)
        {
            if (column == null || columnList == null)
            {
                return false;
            }

            foreach (var item in columnList)
            {
                if (item.Name == column.Name && item.Type == column.Type &&
                    item.ColumnMask.Count == column.ColumnMask.Count)
                {
                    bool equal = true;
                    for (int i = 0; i < item.ColumnMask.Count; i++)
                    {
                        if (item.ColumnMask[i] != column.ColumnMask[i])
                        {
                            equal = false;
                        }
                    }
                    if (equal)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Applies saved order and widths for the current node's icon id on the UI thread; it does
        /// nothing until a controller is set.
        /// </summary>
        public void RestoreColumnsSettings()
        {
            try
            {
                if (mPublisher == null)
                {
                    return;
                }

                MethodInvoker mi = delegate
                {
                    var settings = GetNodeSettings(CurrentNode.NodeInfo.IconId);

                    foreach (ColumnSettings colSettings in settings.ColumnsSettings)
                    {
                        ColumnHeader colHeader = Columns[colSettings.ColumnName];

                        if (colHeader != null)
                        {
                            // A saved index of 0 is left unapplied. Other indexes are clamped to
                            // the last position, so a saved 7 with five columns becomes 4.
                            if (colSettings.DisplayIndex != 0)
                            {
                                //ckeck broken users setting file
                                colHeader.DisplayIndex = Math.Min(colSettings.DisplayIndex, Columns.Count - 1);
                            }
                            if (colSettings.Width != 0)
                            {
                                // The auto-sized column is only widened by saved settings, never
                                // narrowed; other columns take the saved width as is.
                                if (Columns.Count > AutoSizeColumnIndex && Columns[AutoSizeColumnIndex] != colHeader ||
                                    colHeader.Width < colSettings.Width)
                                {
                                    colHeader.Width = colSettings.Width;
                                }
                            }
                        }
                    }
                };
                
                if (InvokeRequired)
                {
                    Invoke(mi);
                }
                else
                {
                    mi();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "RestoreColumnsSettings Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Without an item, sets every width to 42 pixels. With one, widens each column to fit its
        /// header text and that item's text, then sets up the auto-size column. Runs on the UI
        /// thread.
        /// </summary>
        private void ResizeColumns(UGListItem item)
        {
            
            MethodInvoker mi = delegate
            {
                try
                {
                    SkipColumnWidthChanged = true;
                    if (item == null)
                    {
                        foreach (ColumnHeader colHeader in Columns)
                        {
                            // Without a sample item, every column gets a fixed 42-pixel width.
                            colHeader.Width = 42;
                        }
                        SkipColumnWidthChanged = false;
                        return;
                    }
                    using (var g = CreateGraphics())
                    {
                        for (int colIndex = 0; colIndex < Columns.Count; colIndex++)
                        {
                            if (Columns[colIndex].ImageIndex > -1)
                            {
                                // Icon-only columns are 1.6 times the small icon width, e.g. 25
                                // pixels for 16-pixel icons.
                                Columns[colIndex].Width = 16*SystemInformation.SmallIconSize.Width/10;
                                continue;
                            }
                            
                            // Defaults used when measuring throws.
                            SizeF labelSize = new SizeF(50, 20);
                            SizeF itemSize = new SizeF(50, 20);
                            try
                            {
                                labelSize = g.MeasureString(Columns[colIndex].Text, Font);
                                itemSize = g.MeasureString(item.SubItems[colIndex].Text, Font);
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteError("[UGList]ResizeColumns MeasureString failed. " + ex.Message + ex.StackTrace, true);
                            }
                            //fix icon
                            if (item.ItemInfo.Data[colIndex].HasIcon)
                            {
                                itemSize.Width += SystemInformation.SmallIconSize.Width;
                            }
                            if (item.HasCheckBox && colIndex == 0)
                            {
                                itemSize.Width += SystemInformation.SmallIconSize.Width;
                            }

                            // Example: a 30-pixel header and 80 pixels of item text plus a
                            // 16-pixel icon give 96, then 108 with padding, so a 42-pixel column
                            // grows to 108; a need of 250 is capped at 200.
                            int width = (int)Math.Max(labelSize.Width, itemSize.Width);
                            // Adds 12 pixels of padding, caps growth at MaxColumnWidth (200), and
                            // never shrinks a column.
                            width += 12;
                            int curWidth = Columns[colIndex].Width;
                            if (width > curWidth)
                            {
                                if (width > MaxColumnWidth)
                                {
                                    width = MaxColumnWidth;
                                }

                                curWidth = width;
                            }
                            if (curWidth > Columns[colIndex].Width)
                            {
                                Columns[colIndex].Width = curWidth;
                            }
                        }
                    }
                    SkipColumnWidthChanged = false;
                    if (Columns.Count > AutoSizeColumnIndex)
                    {
                        // The auto-size column is handed over with its width capped at
                        // MaxColumnWidth.
                        InitializeColumnAutoSize(Columns[AutoSizeColumnIndex],
                            Columns[AutoSizeColumnIndex].Width < MaxColumnWidth ?
                            Columns[AutoSizeColumnIndex].Width :
                            MaxColumnWidth);
                    }
                }
                catch (Exception ex)
                {
                    Log(LogType.Error, "ResizeColumns Error: " + ex.Message + " " + ex.StackTrace);
                }
            };

            if (InvokeRequired)
            {
                Invoke(mi);
            }
            else
            {
                mi();
            }
        }

        /// <summary>
        /// Builds the row from the fields in order. The first field gives the item text and image,
        /// later fields add subitems with times formatted for the controller's time zone, and icon
        /// fields store their image index in the subitem Tag.
        /// </summary>
        private UGListItem CreateListItem(ItemInfo info)
        {
            UGListItem item = new UGListItem(info);
            item.SubItems.Clear();
            bool first = true;
            foreach (Field f in info.Data)
            {
                string curItemText = StringEscaper.EscapeString(f.Text);

                if (first)
                {
                    first = false;
                    item.SubItems[0].Text = curItemText;
                    if (f.HasIcon)
                    {
                        item.ImageIndex = GetItemImageIndex(f, info);
                        item.SubItems[0].Tag = item.ImageIndex;
                    }
                }
                else
                {
                    if (f.HasTime)
                    {
                        DateTime t = f.Time;
                        // In GMT mode times are shown in UTC using the RFC1123 pattern with the
                        // full weekday name; otherwise the local long date and time plus the
                        // offset are used.
                        if (mPublisher.TimeZone == UGController.TimeZones.Gmt)
                        {
                            t = t.ToUniversalTime();
                        }
                        // Outside GMT the text ends with the offset, for example "UTC+02:00".
                        string dateFormat = $"{CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern} {CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern} UTCzzz";

                        // set RFC1123 format instead the ugly UTC time zone format
                        if (mPublisher.TimeZone == UGController.TimeZones.Gmt)
                        {
                            dateFormat = CultureInfo.CurrentCulture.DateTimeFormat.RFC1123Pattern.Replace("ddd", "dddd");
                        }

                        item.SubItems.Add(t.ToString(dateFormat));
                    }
                    else
                    {
                        item.SubItems.Add(curItemText);
                    }

                    if (f.HasIcon)
                    {
                        item.SubItems[item.SubItems.Count - 1].Tag = GetItemImageIndex(f, info);
                    }

                    // For the importance column named "1", the subitem tag holds the digit value
                    // instead of an image index.
                    if ((f.HasIcon) && (f.Icon == (int) IconIndexes.ImpLvlByImag) && (f.Name == "1"))
                    {
                        item.SubItems[item.SubItems.Count - 1].Tag = f.Digit;
                    }
                }
            }
            // Copies the check state onto the ListViewItem itself and sets the tooltip from the
            // item data.
            item.Checked = info.Checked;
            item.ToolTipText = info.ToolTipText;
            return item;
        }

        public bool CheckItemParent(ItemInfo info, UGTreeNode node)
        {
            return CheckItemParent(info.Description.obj_id, node);
        }

        /// <summary>
        /// True when the item's parent is this node; lists owned beyond Source also search the
        /// node's whole subtree recursively.
        /// </summary>
        public bool CheckItemParent(ObjId itemId, UGTreeNode node)
        {
            if (itemId.Parent == node.NodeInfo.Description.obj_id)
            {
                return true;
            }
            if (ControlOwned > ControlOwned.Source)
            {
                foreach (UGTreeNode child in node.Nodes)
                {
                    if (CheckItemParent(itemId, child))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Adds one arriving item. It rejects items that belong elsewhere or are already present,
        /// builds the row, rebuilds columns when the layout changes, and applies a default sort on
        /// the first item. The cache is flushed when a batch is full or the fill ends, and added
        /// becomes true only for a new item.
        /// </summary>
        public void AddElement(ItemInfo inf, ref bool added)
        {
            if (CurrentNode == null || !CheckItemParent(inf, CurrentNode))
            {
                Log(LogType.Warn, $"[AddElement]item {inf.Description.obj_id} doesn't belong to this list.");
                return;
            }

            // The check column is added for lists outside Destination when the SQL component is
            // not loaded; the insert changes the caller's ItemInfo.
            if (ControlOwned != ControlOwned.Destination && !UGController.IsSqlDllInited)
            {
                Field newField = new Field
                {
                    Type = (int) FieldType.Check,
                    IsCheckable = true,
                    ColumnImageIndex = ListCacheSize,
                    CheckState = (int) System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal
                };
                // The check column is inserted into the item's own data at index 0, so every later
                // column index is shifted by one, and ListColumns, Data and SubItems all stay
                // aligned.
                inf.Data.Insert(0, newField);
            }
            UGListItem item = CreateListItem(inf);
            UGListItem tItem;
            // Items are keyed by their full object key; a second add of the same key is dropped
            // before it reaches the cache or the lists.
            ListItemsHashTable.TryGetValue(item.ItemInfo.Description.obj_id.FullKey, out tItem);
            if (tItem != null)
            {
                Log(LogType.Warn, $"[AddElement]Item is already in list. {inf.Description.obj_id}");
                return;
            }

            added = true;
            // A change in field count means a new column layout, so columns are rebuilt and saved
            // settings reapplied before the item is stored.
            if (ListColumns.Count != inf.Data.Count)
            {
                SetColumns(inf);
                RestoreColumnsSettings();
            }
            ListItemsHashTable.Add(item.ItemInfo.Description.obj_id.FullKey, item);
            _listItemsCache.Add(item);

            // try sorting by defaultsortdesc if sorting is not set
            if (_listItemsCache.Count == 1 && !_nodesSorting.ContainsKey(CurrentNodeId.Id) && UseSorting)
            {
                // The first field marked HasDefaultSort sets the column, and HasReverseSort picks
                // descending; this runs only for the first cached item of a node with no
                // remembered sort.
                for (int i = 0; i < item.ItemInfo.Data.Count; i++)
                {
                    if (item.ItemInfo.Data[i].HasDefaultSort)
                    {
                        try
                        {
                            // _action blocks re-entry from selection and column-click handlers
                            // while the sort state is changed here.
                            _action = true;
                            Sorting = item.ItemInfo.Data[i].HasReverseSort ? SortOrder.Descending : SortOrder.Ascending;
                            _activeSortColumn = i;
                            // A null selection makes SortingFunc capture the current selection
                            // itself.
                            SortingFunc(null, 0);
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log(LogType.Error, "SortingAddElement Error: " + ex.Message + " " + ex.StackTrace);
                            break;
                        }
                        finally
                        {
                            _action = false;
                        }
                    }
                }
            }

            // Columns are auto-fitted per item only for small lists (up to ListCacheSize items, or
            // a known total of 1..1000 outside search mode) to keep large fills fast.
            if (CurrentNode.NodeInfo.Items.Count <= ListCacheSize || 
                (CurrentNode.ItemsCountGot && CurrentNode.TotalItemsCount <= 1000 && CurrentNode.TotalItemsCount > 0 &&
                CurrentNode.NodeInfo.ListMode != ListMode.Search))
            {
                ResizeColumns(item);
            }

            // Items are pushed to the visible lists in batches of ListCacheSize (100) to limit how
            // often the virtual size is updated.
            if (_listItemsCache.Count >= ListCacheSize)
            {
                FlushItemCache();
            }
            // Outside search mode, filling ends when cached plus stored items reach the node
            // total; the completion event fires only for a nonzero total.
            if (_listItemsCache.Count + ListItemsNonFilter.Count >= CurrentNode.TotalItemsCount && CurrentNode.NodeInfo.ListMode != ListMode.Search)
            {
                FlushItemCache();
                if (CurrentNode.TotalItemsCount > 0)
                {
                    // filling gets completed
                    ListFillCompleted();
                }
            }

            // In search mode, for lists that are neither Source nor Destination, page completion
            // is decided here instead of by the node total.
            if (CurrentNode.NodeInfo.ListMode == ListMode.Search && ControlOwned != ControlOwned.Source && ControlOwned != ControlOwned.Destination)
            {
                var container = Parent as UGContainer;
                // Only items from this workspace's own search count toward its page.
                if (container != null && container.WorkspaceId == inf.SearchId)
                {
                    int itemsOnPage = (int)mPublisher.Request(
                        UGCommand.GetItemsCountOnPage,
                        new NotifyArgs(container.WorkspaceId, null), "");

                    // In search mode, a page counts as complete when the item count reaches either
                    // the server page size or ItemsOnCurrentPage, whichever is hit first.
                    if (_listItemsCache.Count + ListItemsNonFilter.Count >= itemsOnPage ||
                        _listItemsCache.Count + ListItemsNonFilter.Count >= ItemsOnCurrentPage)
                    {
                        Log(LogType.Debug,
                            $"_listItemsCache={_listItemsCache.Count}; ListItemsNonFilter={ListItemsNonFilter.Count}; ItemsOnCurrentPage={ItemsOnCurrentPage}; ListItems={ListItems.Count}");
                        // filling gets completed
                        FlushItemCache();
                        ListFillCompleted();
                    }
                }
            }
        }

        /// <summary>
        /// Repeats AddElement's end-of-fill test, so a fill can complete without another item
        /// arriving.
        /// </summary>
        public void CheckListFill()
        {
            if (CurrentNode == null)
            {
                return;
            }

            if (CurrentNode.TotalItemsCount == 0 && ControlOwned == ControlOwned.Source)
            {
                // An empty source node shows a "no items" preview and still raises fill completion
                // so waiting code continues.
                string noItems = string.Format("<h3>{0}</h3>{1}", CurrentNode.Name,
                    ProductManager.ReadResource(
                        "App/Strings/DatabaseMailboxesAndFoldersPreview/NoItems"));
                mPublisher.SetPreview(noItems, ProductManager.ReadResource("App/Strings/TabPagesNames/FolderInfo"),
                    ControlOwned);
                ListFillCompleted();
                return;
            }

            if (_listItemsCache.Count + ListItemsNonFilter.Count >= CurrentNode.TotalItemsCount && CurrentNode.NodeInfo.ListMode != ListMode.Search)
            {
                FlushItemCache();
                if (CurrentNode.TotalItemsCount > 0)
                {
                    // filling gets completed
                    ListFillCompleted();
                }
            }
        }

        /// <summary>
        /// Both overloads key by the full object key, the same key AddElement stores items under.
        /// </summary>
        private ItemId GetItemKey(ItemInfo info)
        {
            return info.Description.obj_id.FullKey;
        }

        private ItemId GetItemKey(ObjId objId)
        {
            return objId.FullKey;
        }

        /// <summary>
        /// Moves cached items into the visible list when they pass the filter and into the
        /// unfiltered list in any case, counting checked ones. It sets the virtual size on the UI
        /// thread through Invoke and then empties the cache.
        /// </summary>
        public void FlushItemCache()
        {
            int itemCount;
            lock (ListItems)
            {
                foreach (UGListItem item in _listItemsCache)
                {
                    // Only cached items that pass the current filter become visible; every cached
                    // item still goes into the unfiltered list below.
                    if (CheckItemFilter(item))
                    {
                        ListItems.Add(item);
                        if (FilterActive || CheckItemFilter(item))
                        {
                            if (item.ItemInfo.Checked)
                            {
                                CheckedFilterItemsCount++;
                            }
                        }
                    }
                }
                itemCount = ListItems.Count;
            }
            // The virtual size is captured inside the lock, then applied on the UI thread, because
            // the list can grow again after the lock is released.
            var inv = new MethodInvoker(() => SetVirtualListSize(itemCount));
            Invoke(inv);

            lock (ListItems)
            {
                // Cached items reach the unfiltered list after the size update, under the
                // ListItems lock.
                ListItemsNonFilter.AddRange(_listItemsCache);
            }
            FilteredItemsCheckedCountChanged();
            _listItemsCache.Clear();
        }

        /// <summary>
        /// Example: with 40 rows visible after filtering, 40 counted as checked raises 1 and 39
        /// raises 0; a count of 0 raises 0 even when the filtered count is also 0.
        /// </summary>
        private void FilteredItemsCheckedCountChanged()
        {
            if (ItemCheckChanged != null)
            {
                // The header "all checked" signal is raised only when the checked count matches
                // the filtered or full count and is above zero; otherwise a 0 is raised.
                if (CheckedFilterItemsCount == _lastFilteredItemsCount ||
                    CheckedFilterItemsCount == ListItemsNonFilter.Count)
                {
                    if (CheckedFilterItemsCount > 0)
                    {
                        ItemCheckChanged(1);
                        return;
                    }
                }
                ItemCheckChanged(0);
            }
        }

        /// <summary>
        /// Applies a node's remembered sort after filling. Holding _lockThreadObject, it captures
        /// the selection by item id on the UI thread, sets the saved column, sorts ListItems, and
        /// starts the selection restore and waits for it. Finally it replays any column click that
        /// was held back.
        /// </summary>
        private void SortingThread()
        {
            if (!UseSorting)
            {
                return;
            }
            // Only a node with a remembered sort is sorted here, and not while _action shows
            // another action running.
            if (_nodesSorting.ContainsKey(CurrentNodeId.Id) && !_action)
            {
                try
                {
                    // The counter lets queued sort threads notice that a newer one is waiting;
                    // with _breakThread set, any thread other than the sole one exits without
                    // sorting.
                    ++_sortingThreadCount;
                    lock (_lockThreadObject)
                    {
                        bool needSetSelectedById = true;

                        if (_breakThread)
                        {
                            // A lone thread after a break may skip capturing the selection if the
                            // user did not change it since the last sort.
                            if (_sortingThreadCount == 1)
                            {
                                if (!_itemSelectionChanged)
                                {
                                    needSetSelectedById = false;
                                }
                            }
                            else
                            {
                                --_sortingThreadCount;
                                return;
                            }
                        }

                        _itemSelectionChanged = false;
                        if (needSetSelectedById)
                        {
                            _focusedItemId = 0;
                            _selectedItemsId = new List<ulong>();
                            // A running selection-restore thread is joined first so the IDs
                            // captured below reflect its finished result.
                            if (_setSelectedItemsThread != null && _setSelectedItemsThread.ThreadState != ThreadState.Unstarted &&
                                _setSelectedItemsThread.ThreadState != ThreadState.Stopped)
                            {
                                _setSelectedItemsThread.Join();
                            }

                            MethodInvoker sortingMi = delegate
                            {
                                if (FocusedItem != null)
                                {
                                    // Ids are Description.Id values, the same values
                                    // SetSelectedItemsThread searches for after the sort.
                                    _focusedItemId = ((UGListItem)FocusedItem).ItemInfo.Description.Id;
                                }
                                foreach (int index in SelectedIndices)
                                {
                                    _selectedItemsId.Add(ListItems[index].ItemInfo.Description.Id);
                                }

                                if (_nodesSorting.ContainsKey(CurrentNodeId.Id))
                                {
                                    Sorting = ((SortingStruct)_nodesSorting[CurrentNodeId.Id]).Sorting;
                                }
                            };
                            Invoke(sortingMi);
                        }
                        // Set before the sort, so selection events fired during it are ignored.
                        _action = true;
                        if (_nodesSorting.ContainsKey(CurrentNodeId.Id))
                        {
                            _activeSortColumn = ((SortingStruct)_nodesSorting[CurrentNodeId.Id]).ActiveSortColumn;
                        }
                        else
                        {
                            // The sort state can be removed between the first check and here; with
                            // nothing to apply, the thread stops. The finally block still clears
                            // _action, but _sortingThreadCount is not decremented on this path.
                            return;
                        }
                        // Marks selection restore as in progress so check toggles and column
                        // clicks arriving now are deferred instead of run.
                        _selectionThread = true;

                        // Sorts on this background thread while _lockThreadObject is held.
                        SortListItems();

                        SetSelectedItems(_selectedItemsId, _focusedItemId);

                        //wait till thread execution is over
                        if (_setSelectedItemsThread != null && _setSelectedItemsThread.ThreadState != ThreadState.Unstarted &&
                            _setSelectedItemsThread.ThreadState != ThreadState.Stopped)
                        {
                            _setSelectedItemsThread.Join();
                        }

                        _action = false;
                        // A column click that arrived while this thread held the lock is replayed
                        // here once the sort and selection restore are done.
                        if (_needColumnSort)
                        {
                            // A null sender lets the replay skip the busy test in OnColumnClick.
                            OnColumnClick(null, _column);
                            _needColumnSort = false;
                        }

                        //wait till thread execution is over
                        if (_setSelectedItemsThread != null && _setSelectedItemsThread.ThreadState != ThreadState.Unstarted &&
                            _setSelectedItemsThread.ThreadState != ThreadState.Stopped)
                        {
                            _setSelectedItemsThread.Join();
                        }

                        --_sortingThreadCount;
                        // With more than one sort thread still counted, a break is flagged so the
                        // waiting threads can bail out early.
                        if (_sortingThreadCount > 1)
                        {
                            _breakThread = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log(LogType.Error, "SortingThread Error: " + ex.Message + " " + ex.StackTrace);
                }
                finally
                {
                    _action = false;
                }
            }
        }

        /// <summary>
        /// Returns the field's own Icon for ordinary icons and the ColumnCheck value for check
        /// icons. File icons get an image list index chosen by extension, or -1 if no icon could be
        /// added for it, and fields without an icon get -1.
        /// </summary>
        private int GetItemImageIndex(Field f, ItemInfo inf)
        {
            int iconIndex = f.Icon;
            if (f.HasIcon)
            {
                if (f.Icon == (int) IconIndexes.ItemFile)
                {
                    string fileName = f.Text;
                    // For file items with more than two fields, the name used for the icon comes
                    // from the second field, not from the icon field's own text.
                    if (inf.Description.Alias == "files" && inf.Data.Count > 2)
                    {
                        fileName = inf.Data[1].Text;
                    }
                    // The last dot decides the extension: "report.final.pdf" gives ".pdf".
                    int i = fileName.LastIndexOf(".");
                    string extension = "";
                    if (i != -1)
                    {
                        extension = fileName.Substring(i);
                    }
                    // Files without an extension share one image list key, so all of them get one
                    // associated icon.
                    if (extension == "")
                    {
                        extension = "no extension";
                    }
                    // Icons are cached in the image list by extension; the shell is asked only
                    // once for each new extension.
                    if (!SmallImageList.Images.ContainsKey(extension))
                    {
                        var icon = IconHelper.GetAssociatedFileIcon(fileName, IconFlags.Icon, true);
                        if (icon != null)
                            SmallImageList.Images.Add(extension, icon);
                    }

                    iconIndex = SmallImageList.Images.IndexOfKey(extension);
                }
                else if (f.Icon == (int) IconIndexes.ColumnCheck)
                {
                    return (int) IconIndexes.ColumnCheck;
                }
            }
            else
            {
                iconIndex = -1;
                MethodInvoker mi = delegate
                {
                    // A field without an icon clears the image list, and the handle is recreated
                    // once per control lifetime to apply this.
                    SmallImageList = null;
                    if (!_isHandleRecreated)
                    {
                        RecreateHandle();
                        _isHandleRecreated = true;
                    }
                };
                Invoke(mi);
            }
            return iconIndex;
        }

        /// <summary>
        /// Fills the list from items a node already holds. It counts checked ones, builds columns
        /// and rows, and reports progress to the status bar. The same rows then go into both the
        /// visible and the unfiltered list; the filter is not applied here.
        /// </summary>
        private void AddItemsFromNodeToList(UGTreeNode node)
        {
            foreach (ItemInfo info in node.NodeInfo.Items.Values)
            {
                if (info.Checked)
                {
                    CheckedFilterItemsCount++;
                }
                if (ListColumns.Count != info.Data.Count)
                {
                    SetColumns(info);
                }
                UGListItem item = CreateListItem(info);
                // Columns are fitted to each row in turn, so the widest text seen so far sets each
                // width, up to the 200-pixel cap.
                ResizeColumns(item);
                // Dictionary.Add throws on a duplicate key, so a node whose items repeat a key
                // stops the fill at that item.
                ListItemsHashTable.Add(GetItemKey(info), item);
            }
            if (ListItemsHashTable.Count > 0)
            {
                // Progress shows how many items are loaded against the node's total.
                UGStatusInfo info = new UGStatusInfo(StatusMessagePriority.MP_GETITEMS, ListItemsHashTable.Count,
                    (int) node.TotalItemsCount, Resources.UGStatusBar.StGetItemsText, false, (int) ControlOwned);
                mPublisher.SetStatus(info);
            }

            lock (ListItems)
            {
                // Both lists receive the same item objects, so a check state set through one is
                // seen in the other.
                ListItems.AddRange(ListItemsHashTable.Values);

                ListItemsNonFilter.AddRange(ListItemsHashTable.Values);
            }

            SetVirtualListSize(ListItems.Count);
            // With every item visible, the filtered count equals the full count.
            _lastFilteredItemsCount = ListItemsNonFilter.Count;
            FilteredItemsCheckedCountChanged();
        }

        /// <summary>
        /// Rebuilds the list from the current node's stored items, reapplies its remembered sort,
        /// and repaints on the UI thread.
        /// </summary>
        public void FillListWithGetted()
        {
            ClearList();
            if (CurrentNodeId == null)
            {
                return;
            }
            AddItemsFromNodeToList(CurrentNode);

            // Sorting is restored only for nodes with a remembered sort, and only when the saved
            // column still exists in the rebuilt header.
            if (_nodesSorting.ContainsKey(CurrentNodeId.Id) && !_action)
            {
                try
                {
                    _action = true;
                    Sorting = ((SortingStruct)_nodesSorting[CurrentNodeId.Id]).Sorting;
                    _activeSortColumn = ((SortingStruct)_nodesSorting[CurrentNodeId.Id]).ActiveSortColumn;
                    // The saved column is checked against the rebuilt header before sorting.
                    if (_activeSortColumn < Columns.Count)
                    {
                        SortingFunc();
                    }
                }
                catch (Exception ex)
                {
                    Log(LogType.Error, "SortingFillListWithGetted Error: " + ex.Message + " " + ex.StackTrace);
                }
                finally
                {
                    _action = false;
                }
            }

            MethodInvoker mi = delegate
            {
                Invalidate();
                Refresh();
            };

            Invoke(mi);
        }

        /// <summary>
        /// Comparisons return 1 when the first value is smaller, the reverse of the usual order;
        /// the callers negate the result for ascending sort.
        /// </summary>
        private int CompareDigit(int n1, int n2)
        {
            if (n1 < n2)
            {
                return 1;
            }

            if (n1 == n2)
            {
                return 0;
            }

            return -1;
        }

        /// <summary>
        /// Same reversed convention as CompareDigit: the earlier time gives 1.
        /// </summary>
        private int CompareDateTime(DateTime n1, DateTime n2)
        {
            if (n1 < n2)
            {
                return 1;
            }

            if (n1 == n2)
            {
                return 0;
            }

            return -1;
        }

        /// <summary>
        /// Returns false when neither item has this field type in the column so the caller can try
        /// the next mask. An item with the field sorts as smaller than one without, before any flip
        /// for ascending.
        /// </summary>
        private bool CompareByParam(int nParam, int nCol, ref int nRes, UGListItem li1, UGListItem li2)
        {
            bool bHas1 = false; //Indicate field presence in item1.
            bool bHas2 = false; //Indicate field presence in item2.

            // A row with fewer fields than the column index counts as lacking the field.
            if (li1.ItemInfo.Data.Count > nCol)
            {
                if ((li1.ItemInfo.Data[nCol].Type & nParam) != 0)
                    bHas1 = true;
            }
            if (li2.ItemInfo.Data.Count > nCol)
            {
                if ((li2.ItemInfo.Data[nCol].Type & nParam) != 0)
                    bHas2 = true;
            }

            if (nParam == (int)FieldType.Digit)
            {
                if (bHas1 && bHas2)
                {
                    int n1 = li1.ItemInfo.Data[nCol].Digit;
                    int n2 = li2.ItemInfo.Data[nCol].Digit;
                    nRes = CompareDigit(n1, n2);
                }
                else if ((!bHas1) && bHas2)
                {
                    nRes = 1;
                }
                else if (bHas1)
                {
                    nRes = -1;
                }
                else
                {
                    return false;//never should be happen
                }
                return true;
            }
            if (nParam == (int)FieldType.Time)
            {
                if (bHas1 && bHas2)
                {
                    DateTime t1 = li1.ItemInfo.Data[nCol].Time;
                    DateTime t2 = li2.ItemInfo.Data[nCol].Time;
                    nRes = CompareDateTime(t1, t2);
                }
                else if ((!bHas1) && bHas2)
                {
                    nRes = 1;
                }
                else if (bHas1)
                {
                    nRes = -1;
                }
                else
                {
                    return false;//never should be happen
                }
                return true;
            }
            if (nParam == (int)FieldType.Icon)
            {
                if (bHas1 && bHas2)
                {
                    int n1 = li1.ItemInfo.Data[nCol].Icon;
                    int n2 = li2.ItemInfo.Data[nCol].Icon;
                    nRes = CompareDigit(n1, n2);
                }
                else if ((!bHas1) && bHas2)
                {
                    nRes = 1;
                }
                else if (bHas1)
                {
                    nRes = -1;
                }
                else
                {
                    return false;//never should be happen
                }
                return true;
            }
            if (nParam == (int)FieldType.Text)
            {
                if (bHas1 && bHas2)
                {
                    string n1 = li1.ItemInfo.Data[nCol].Text;
                    string n2 = li2.ItemInfo.Data[nCol].Text;
                    // A leading "re: " or "fw: " prefix is dropped so replies and forwards sort
                    // with their original subject; both prefixes are four characters, e.g. "Fw:
                    // Plan" compares as "Plan".
                    if (n1.ToLower().StartsWith("re: ") || n1.ToLower().StartsWith("fw: "))
                    {
                        n1 = n1.Substring("re: ".Length);
                    }
                    if (n2.ToLower().StartsWith("re: ") || n2.ToLower().StartsWith("fw: "))
                    {
                        n2 = n2.Substring("re: ".Length);
                    }
                    // Example: "apple" against "Banana" gives a negative ignore-case ordinal
                    // result, which is negated to positive; the ascending negation in the caller
                    // then puts "apple" first.
                    nRes = -string.Compare(n1, n2, StringComparison.OrdinalIgnoreCase);
                }
                else if ((!bHas1) && bHas2)
                {
                    nRes = 1;
                }
                else if (bHas1)
                {
                    nRes = -1;
                }
                else
                {
                    return false;//never should be happen
                }
                return true;
            }
            if (nParam == (int)FieldType.TextInList)
            {
                if (bHas1 && bHas2)
                {
                    string n1 = li1.ItemInfo.Data[nCol].Text;
                    string n2 = li2.ItemInfo.Data[nCol].Text;

                    int d1 = li1.ItemInfo.Data[nCol].Digit;
                    int d2 = li2.ItemInfo.Data[nCol].Digit;

                    // The Digit value is the count of leading characters to skip, e.g. text
                    // "C:\\a.txt" with Digit 3 compares as "a.txt".
                    n1 = n1.Substring(d1);
                    n2 = n2.Substring(d2);

                    nRes = -string.Compare(n1, n2, StringComparison.OrdinalIgnoreCase);
                }
                else if ((!bHas1) && bHas2)
                {
                    nRes = 1;
                }
                else if (bHas1)
                {
                    nRes = -1;
                }
                else
                {
                    return false;//never should be happen
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sort arrows are set on header items through header messages; any arrow on the previously
        /// sorted column is cleared first, and columns drawn with icons get no arrow.
        /// </summary>
        public static void SetSortIcons(IntPtr hListView, SortOrder columnSorting, int previouslySortedColumn, int newSortColumn, bool containIcon)
        {
            const int HDF_SORTUP = 0x0400;
            const int HDF_SORTDOWN = 0x0200;
            const int HDM_GETITEM = Win32.HDM_FIRST + 11;
            const int HDM_SETITEM = Win32.HDM_FIRST + 12;

            IntPtr header = GetHeaderHandle(hListView);
            // Column indexes are passed as the WPARAM of the header get and set messages.
            IntPtr coliRow = new IntPtr(newSortColumn);
            IntPtr coliPrevRow = new IntPtr(previouslySortedColumn);

            if (previouslySortedColumn != -1 && previouslySortedColumn != newSortColumn)
            {
                Win32.HDITEM old = new Win32.HDITEM { mask = Win32.HDIF_FORMAT };
                Win32.SendMessageHDITEM(header, HDM_GETITEM, coliPrevRow, ref old);
                // Both arrow flags are cleared on the old column, keeping its other format bits.
                old.fmt &= ~(HDF_SORTUP | HDF_SORTDOWN);
                Win32.SendMessageHDITEM(header, HDM_SETITEM, coliPrevRow, ref old);
            }

            if (containIcon)
            {
                return;
            }
            Win32.HDITEM current = new Win32.HDITEM { mask = Win32.HDIF_FORMAT };
            Win32.SendMessageHDITEM(header, HDM_GETITEM, coliRow, ref current);

            if (columnSorting == SortOrder.Ascending)
            {
                current.fmt &= ~HDF_SORTDOWN;
                current.fmt |= HDF_SORTUP;
            }
            else
            {
                current.fmt &= ~HDF_SORTUP;
                current.fmt |= HDF_SORTDOWN;
            }

            Win32.SendMessageHDITEM(header, HDM_SETITEM, coliRow, ref current);
        }

        /// <summary>
        /// Sorts by the clicked column, or checks or unchecks all rows when the check column is
        /// clicked. A null sender marks a replay from SortingThread, which skips the busy test.
        /// Selection, focus and the handle are read through Invoke because a replay runs off the UI
        /// thread.
        /// </summary>
        private void OnColumnClick(object sender, ColumnClickEventArgs e)
        {
            try
            {
                Log(LogType.Debug, "OnColumnClick " + e.Column);
                if (!UseSorting && e.Column != 0)
                {
                    return;
                }
                if (sender != null)
                {
                    // A busy lock or a running selection restore means a sort is in progress, so
                    // the click is stored and replayed by SortingThread afterwards.
                    bool m = Monitor.TryEnter(_lockThreadObject);
                    if (!m || _selectionThread)
                    {
                        _column = e;
                        _needColumnSort = true;
                        if (m)
                        {
                            Monitor.Exit(_lockThreadObject);
                        }
                        return;
                    }
                    if (m)
                    {
                        Monitor.Exit(_lockThreadObject);
                    }
                }

                try
                {
                    // A click on the check column toggles all items instead of sorting; the
                    // parent's checked count is first reduced by the items being changed and then
                    // increased by the full list count.
                    if (e.Column == 0 && ListColumns[0] != null && ListColumns[0].HasCheck)
                    {
                        Invoke(new MethodInvoker(delegate
                            {
                                // When everything is checked the click unchecks; any other state
                                // checks all.
                                bool check = ListColumns[0].CheckState != (int) System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal;

                                // The parent node is taken from the first visible row; with no
                                // rows the indexing throws and the outer handler logs it.
                                var nodeId = new ObjId
                                {
                                    Id = ListItems[0].ItemInfo.Description.Parent.Id,
                                    RootId = ListItems[0].ItemInfo.Description.Parent.RootId,
                                    SubId = ListItems[0].ItemInfo.Description.Parent.SubId,
                                    Type = ListItems[0].ItemInfo.Description.Parent.Type
                                };

                                int itemsChanged = 0;

                                foreach (var li in ListItems) 
                                {
                                    if(li.Checked == check)
                                    {
                                        ++itemsChanged;
                                    }
                                }

                                // Example: with 10 rows, 4 checked and the header mixed, check is
                                // true and itemsChanged counts the 4 already checked. -4 is
                                // reported, all rows are then checked, and +10 is reported, a net
                                // +6.
                                ItemsCheckChanged(nodeId, itemsChanged, !check);

                                // A null map applies the state to every item that passes the
                                // filter.
                                CurrentNodeCheckChanged(check, null);

                                ItemsCheckChanged(nodeId,ListItems.Count, check);
                            }));
                        return;
                    }
                    List<UInt64> selectedIds = new List<UInt64>();
                    Invoke(new MethodInvoker(delegate
                    {
                        foreach (int index in SelectedIndices)
                        {
                            selectedIds.Add(ListItems[index].ItemInfo.Description.Id);
                        }
                    }));

                    // A focused id of 0 means nothing is focused.
                    ulong focusedId = 0;
                    UGListItem fitem = null;
                    Invoke(new MethodInvoker(delegate
                    {
                        fitem = (UGListItem)FocusedItem;
                    }));
                    if (fitem != null)
                    {
                        focusedId = fitem.ItemInfo.Description.Id;
                    }
                    IntPtr h = IntPtr.Zero;
                    Invoke(new MethodInvoker(delegate
                    {
                        h = Handle;
                    }));
                    _horzScrollPos = Win32.GetScrollPos(h, Win32.SB_HORZ);
                    // A sort already in progress ignores this click; selection and scroll position
                    // were captured above for the sort below.
                    if (_action)
                    {
                        return;
                    }
                    _action = true;
                    _activeSortColumn = e.Column;
                    // Example: after ClearSort, Sorting is Descending and PreviousSortColumn is
                    // -1, so the first click toggles to Ascending. A later click on a different
                    // column resets to Ascending, and a repeat click on the same column toggles.
                    Invoke(new MethodInvoker(delegate
                    {
                        // new column begins sorting from ascending order
                        if (_activeSortColumn != PreviousSortColumn && PreviousSortColumn != -1)
                        {
                            Sorting = SortOrder.Ascending;
                        }
                        else
                        {
                            Sorting = (Sorting == SortOrder.Ascending) ? SortOrder.Descending : SortOrder.Ascending;
                        }
                    }));
                    const int LVM_SCROLL = 0x1014;
                    // The horizontal scroll position is pushed back after the header click so
                    // sorting does not jump the view sideways.
                    Win32.SendMessage(Handle, LVM_SCROLL, (IntPtr)_horzScrollPos, IntPtr.Zero);
                    SortingFunc(selectedIds, focusedId);
                }
                finally
                {
                    _action = false;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "ItemListOnColumnClick Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// On the UI thread, checks the column, captures selection and focus by id when they are
        /// not given, sets the header arrow and remembers the choice for the node. It then sorts,
        /// restores the selection and scroll position, and repaints.
        /// </summary>
        private void SortingFunc(List<UInt64> selectedItemsId = null, ulong focusedItemId = 0)
        {
            if (!UseSorting)
            {
                return;
            }
            var mi = new MethodInvoker(delegate
            {
                // A saved or clicked column index outside the current header is ignored, since
                // columns may have been rebuilt since it was stored.
                if (_activeSortColumn < 0 || _activeSortColumn >= Columns.Count)
                {
                    return;
                }
                // Muted for the duration, so header changes during the sort are not saved as user
                // widths.
                SkipColumnWidthChanged = true;
                _itemSelectionChanged = false;
                if (selectedItemsId == null)
                {
                    var indexes = SelectedIndices;
                    selectedItemsId = new List<UInt64>();
                    foreach (int index in indexes)
                    {
                        selectedItemsId.Add(ListItems[index].ItemInfo.Description.Id);
                    }
                }
                if (focusedItemId == 0 && FocusedItem != null)
                {
                    focusedItemId = ((UGListItem) FocusedItem).ItemInfo.Description.Id;
                }

                // Header columns with an image get no arrow; only the old arrow is cleared.
                SetSortIcons(Handle, Sorting, PreviousSortColumn, _activeSortColumn, !(Columns[_activeSortColumn].ImageIndex == -1));

                PreviousSortColumn = _activeSortColumn;

                _isSorting = true;
                SortingStruct colSorting = new SortingStruct
                {
                    ActiveSortColumn = _activeSortColumn, Sorting = Sorting
                };
                // The sort choice is remembered per node id, so returning to a node restores its
                // column and order.
                if (_nodesSorting.ContainsKey(CurrentNodeId.Id))
                {
                    _nodesSorting[CurrentNodeId.Id] = colSorting;
                }
                else
                {
                    _nodesSorting.Add(CurrentNodeId.Id, colSorting);
                }
                SortListItems();
                if (selectedItemsId != null)
                {
                    SetSelectedItems(selectedItemsId, focusedItemId);
                }
                UpdateListview();
                Invalidate();
                _isSorting = false;
                SkipColumnWidthChanged = false;
            });

            if (InvokeRequired)
            {
                Invoke(mi);
            }
            else
            {
                mi();
            }
        }

        /// <summary>
        /// Sorts only the visible list, in place under its lock; the unfiltered list keeps its
        /// order.
        /// </summary>
        private void SortListItems()
        {
            if (!UseSorting)
            {
                return;
            }
            ListSorter sorter = new ListSorter(this);
            lock (ListItems)
            {
                ListItems.Sort(sorter);
            }
        }

        /// <summary>
        /// Starts a new restore thread on each call; the thread is not marked as a background
        /// thread.
        /// </summary>
        private void SetSelectedItems(List<ulong> selectedItemsId, ulong focusedItemId)
        {
            // An empty selection needs no restore; the selection flag is cleared here so deferred
            // check toggles are not held back.
            if (selectedItemsId.Count <= 0)
            {
                _selectionThread = false;
                return; 
            }
            SelectedAndFocusItemsIds items = new SelectedAndFocusItemsIds
            {
                SelectedItemsId = selectedItemsId, FocusedItemId = focusedItemId
            };
            _setSelectedItemsThread = new Thread(SetSelectedItemsThread) {Name = "SetSelectedItemsThread"};
            _setSelectedItemsThread.Start(items);
        }

        /// <summary>
        /// Maps the saved ids to current row indexes under the ListItems lock. On the UI thread it
        /// reselects those rows and sets focus with the selection handlers detached, then replays
        /// any deferred check toggle.
        /// </summary>
        private void SetSelectedItemsThread(object obj)
        {
            try
            {
                _selectionThread = true;

                SelectedAndFocusItemsIds si = (SelectedAndFocusItemsIds)obj;
                List<UInt64> selectedItemsId = si.SelectedItemsId;
                ulong focusedItemId = si.FocusedItemId;
                
                Dictionary<ulong, int> tmpListItemsIds = new Dictionary<ulong, int>();
                // For several selected IDs, one pass builds an id-to-index map; a single ID uses a
                // direct search. On duplicate ids, the first index wins.
                if (selectedItemsId.Count > 1)
                {
                    int i = 0;
                    lock (ListItems)
                    {
                        foreach (UGListItem item in ListItems)
                        {
                            if (!tmpListItemsIds.ContainsKey(item.ItemInfo.Description.Id))
                            {
                                tmpListItemsIds.Add(item.ItemInfo.Description.Id, i);
                            }
                            ++i;
                        }
                    }
                }

                // Ids no longer in the list are skipped, so rows removed by filtering drop out of
                // the selection.
                List<int> selectedItemsIndexes = new List<int>();
                foreach (ulong id in selectedItemsId)
                {
                    if (selectedItemsId.Count > 1)
                    {
                        if (tmpListItemsIds.ContainsKey(id))
                        {
                            selectedItemsIndexes.Add(tmpListItemsIds[id]);
                        }
                    }
                    else
                    {
                        lock (ListItems)
                        {
                            int index = ListItems.FindIndex(value =>
                            {
                                if (value.ItemInfo.Description.Id == id)
                                {
                                    return true;
                                }
                                return false;
                            });
                            if (index != -1)
                            {
                                selectedItemsIndexes.Add(index);
                            }
                        }
                    }
                }

                // FindIndex gives -1 when the focused id is gone, and focus is then left
                // unchanged.
                int focusedItemIndex = -1;
                if (focusedItemId != 0)
                {

                    lock (ListItems)
                    {
                        focusedItemIndex = ListItems.FindIndex(value => {
                            if (value.ItemInfo.Description.Id == focusedItemId)
                            {
                                return true;
                            }
                            return false;
                        });
                    }
                }

                // If the user changed the selection during the sort, that newer selection is kept
                // and no restore is made.
                if (_itemSelectionChanged)
                {
                    _selectionThread = false;
                    return;
                }

                // Handlers are detached so restoring the selection does not start preview loading
                // or mark the selection as user-changed.
                ItemSelectionChanged -= OnItemSelectionChanged;
                SelectedIndexChanged -= ItemList_SelectedIndexChanged;
                MethodInvoker mi = delegate
                {
                    SelectedIndices.Clear();
                    foreach (int index in selectedItemsIndexes)
                    {
                        SelectedIndices.Add(index);
                    }
                    if (focusedItemIndex != -1)
                    {
                        // In virtual mode, reading Items raises RetrieveVirtualItem, which returns
                        // the row from ListItems.
                        Items[focusedItemIndex].Focused = true;

                        if (NeedEnsureVisible)
                        {
                            EnsureVisible(focusedItemIndex);
                        }
                    }
                    _itemSelectionChanged = false;
                    Invalidate();
                };
                Invoke(mi);
                ItemSelectionChanged += OnItemSelectionChanged;
                SelectedIndexChanged += ItemList_SelectedIndexChanged;
                _selectionThread = false;
                // A checkbox toggle that was deferred during restore is replayed here for the
                // stored item, or the focused item when the toggle came from the keyboard.
                if (_setSelectionCheck)
                {
                    mi = delegate
                    {
                        if (_listItem != null)
                        {
                            // skipChecking is true, so the replay is not deferred again.
                            ToggleItemCheck(_listItem, false, true);
                        }
                        else
                        {
                            ToggleItemCheck((UGListItem) FocusedItem, false, true);
                        }
                    };
                    Invoke(mi);
                    _setSelectionCheck = false;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "SetSelectedItemsThread error " + ex.Message + ex.StackTrace);
            }
        }
        /// <summary>
        /// Requests a preview and notifies the controller when an item becomes selected and
        /// focused. The _action guard drops nested calls and calls made while another action runs,
        /// and calls whose sender is not a UGList are ignored.
        /// </summary>
        private void OnItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            try
            {
                if (_action)
                {
                    return;
                }
                _action = true;
                var ug = sender as UGList;
                if (ug == null)
                {
                    return;
                }

                NeedRefreshPreview = false;
                //Only after item is selected and it is focused begins preview loading.
                UGListItem uGListItem = (UGListItem) e.Item;
                // Preview loads only for a focused, selected item with data; NeedRefreshPreview is
                // cleared just before this test, so it never forces a load here.
                if ((!e.IsSelected || !e.Item.Equals(ug.FocusedItem)) && !NeedRefreshPreview || uGListItem.ItemInfo == null)
                {
                    return;
                }

                Log(LogType.Debug,
                    $"OnItemSelectionChanged Getting preview for Id=0x{uGListItem.ItemInfo.Description.Id:X}");
                NeedEnsureVisible = true;
                RequestItemPreview(uGListItem.ItemInfo);
                // The controller is told of the selection after the preview request.
                mPublisher.Notify(UGCommand.ItemSelectionChanged, uGListItem.ItemInfo, ControlOwned.ToString());

                NeedRefreshPreview = false;
            }
            catch (Exception ex)
            {
                Log(LogType.Error, $"Exception was raised. Message: {ex.Message};\nStack: {ex.StackTrace}");
                // After logging, the exception is rethrown so selection errors are not hidden.
                throw;
            }
            finally
            {
                _action = false;
            }
        }

        /// <summary>
        /// Asks the controller for a preview when previews are on for the item's source or
        /// ignoreFlag forces one; otherwise it only updates the splitter. The item is recorded as
        /// previewed in both cases.
        /// </summary>
        public void RequestItemPreview(ItemInfo itemInfo, bool ignoreFlag = false)
        {
            var container = Parent as UGContainer;
            if (UGController.ShowItemPreview(itemInfo.ObjectSource, container?.WorkspaceId ?? 0) || ignoreFlag)
            {
                mPublisher.Notify(UGCommand.RequestItemPreview, itemInfo, ControlOwned.ToString());
                Focus();
                if (ignoreFlag)
                {
                    SetSplitterInfo(itemInfo.ObjectSource, true);
                }
            }
            else
            {
                SetSplitterInfo(itemInfo.ObjectSource, false);
            }
            _currentPreviewedItem = itemInfo.Description.obj_id;
        }

        protected override void WndProc(ref Message m)
        {
            try
            {
                if (m.Msg == 0x14) // WM_ERASEBKGND
                {
                    // Background erase messages are turned into message 0, so the default handler
                    // does nothing with them.
                    m.Msg = (int) IntPtr.Zero;
                }

                // Navigation keys that move the view, and all scroll and wheel messages, are
                // handled by the base first and then reported through OnScroll.
                if (m.Msg == Win32.WM_KEYDOWN &&
                    (m.WParam == new IntPtr(Win32.VK_END)
                     || m.WParam == new IntPtr(Win32.VK_DOWN)
                     || m.WParam == new IntPtr(Win32.VK_LEFT)
                     || m.WParam == new IntPtr(Win32.VK_RIGHT)
                     || m.WParam == new IntPtr(Win32.VK_NEXT)
                     || m.WParam == new IntPtr(Win32.VK_PRIOR)
                     ) ||
                    (m.Msg == Win32.WM_VSCROLL || m.Msg == Win32.WM_MOUSEWHEEL || m.Msg == Win32.WM_HSCROLL))
                {
                    base.WndProc(ref m);
                    // The low word of WParam carries the scroll request code for scroll messages;
                    // for key and wheel messages the value is passed on unchecked.
                    OnScroll(new ScrollEventArgs((ScrollEventType) (m.WParam.ToInt32() & 0xffff), 0));
                }
                else
                {
                    if (m.Msg == Win32.WM_VSCROLL || m.Msg == Win32.WM_MOUSEWHEEL)
                    {
                        NeedEnsureVisible = false;
                    }
                    if (m.Msg == Win32.WM_HSCROLL)
                    {
                        _horzScrollPos = Win32.GetScrollPos(Handle, Win32.SB_HORZ);
                    }
                    base.WndProc(ref m);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "UGList WndProc call Exception: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Repositions the loading panel, then raises Scroll.
        /// </summary>
        protected virtual void OnScroll(ScrollEventArgs e)
        {
            RefreshLoadingPanel();
            if (Scroll != null)
            {
                Scroll(this, e);
            }
        }

        private void OnItemCheck(object sender, ItemCheckEventArgs e)
        {
            // With Shift held, the built-in check change is cancelled so Shift-click only changes
            // the selection.
            if (ModifierKeys == Keys.Shift)
            {
                e.NewValue = e.CurrentValue;
            }
        }

        /// <summary>
        /// Selects a single row by index, scrolls it into view and optionally focuses the given
        /// item; an out-of-range index returns false and changes nothing.
        /// </summary>
        public bool SelectItem(int index, UGListItem it = null)
        {
            if (index >= 0 && index < ListItems.Count)
            {
                SelectedIndices.Clear();
                SelectedIndices.Add(index);
                EnsureVisible(index);

                if (it != null)
                {
                    FocusedItem = it;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the row by full object key and sets its check state on the UI thread; returns
        /// whether the key was found.
        /// </summary>
        public bool SetHashTableCheck(ObjId objId, bool check)
        {
            UGListItem item;
            ItemId iKey = GetItemKey(objId);
            ListItemsHashTable.TryGetValue(iKey, out item);
            if (item != null)
            {
                MethodInvoker mi = delegate { item.SetChecked(check); };
                if (InvokeRequired)
                {
                    Invoke(mi);
                }
                else
                {
                    mi();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies state to the items in changedItems, matched by Description.Key, or to all items
        /// when the map is null. It keeps CheckedFilterItemsCount in step before repainting.
        /// </summary>
        public void CurrentNodeCheckChanged(bool state, Dictionary<DataId, ObjId> changedItems)
        {
            // When filtering is active, the count changes by one for each visible affected item,
            // whatever its previous state.
            if (FilterActive)
            {
                lock (ListItems)
                {
                    foreach (UGListItem li in ListItems)
                    {
                        if (changedItems == null || changedItems.ContainsKey(li.ItemInfo.Description.Key))
                        {
                            if (state)
                            {
                                CheckedFilterItemsCount++;
                            }
                            else
                            {
                                CheckedFilterItemsCount--;
                            }
                        }
                    }
                }
            }

            lock (ListItemsNonFilter)
            {
                foreach (UGListItem li in ListItemsNonFilter)
                {
                    if (changedItems == null || changedItems.ContainsKey(li.ItemInfo.Description.Key))
                    {
                        // Only items that pass the filter change state; the count is updated here
                        // only when the filter is off.
                        if (CheckItemFilter(li))
                        {
                            li.SetChecked(state);
                            if (!FilterActive)
                            {
                                if (state)
                                {
                                    CheckedFilterItemsCount++;
                                }
                                else
                                {
                                    CheckedFilterItemsCount--;
                                }
                            }
                        }
                    }
                }
            }

            FilteredItemsCheckedCountChanged();
            Refresh();
        }

        /// <summary>
        /// Updates the row found by key and reports a change of one to the item's parent, unless
        /// synchronizeTree is off, no controller is set, or this is a Destination list.
        /// </summary>
        private void SetItemCheck(ObjId objId, bool isChecked, bool synchronizeTree = true)
        {
            try
            {
                SetHashTableCheck(objId, isChecked);
                if (!synchronizeTree || mPublisher == null || ControlOwned == ControlOwned.Destination)
                {
                    return;
                }

                var nodeId = new ObjId
                {
                    Id = objId.Parent.Id,
                    RootId = objId.Parent.RootId,
                    SubId = objId.Parent.SubId,
                    Type = objId.Parent.Type
                };
                ItemsCheckChanged(nodeId, 1, isChecked);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "SetItemCheck error " + ex.Message + "  " + ex.StackTrace);
            }
            finally
            {
                // Clears the re-entry flag even though this method never sets it.
                _action = false;
            }
        }

        public void SetItemCheck(ItemInfo itemInfo, bool synchronizeTree = true)
        {
            SetItemCheck(itemInfo.Description, itemInfo.Checked, synchronizeTree);
        }

        /// <summary>
        /// Returns true only when it moves the selection to row 0; with no rows it tells the
        /// controller to show preview tab 0.
        /// </summary>
        public bool SelectFirstItem()
        {
            if (ListItems.Count > 0)
            {
                lock (ListItems)
                {
                    foreach (UGListItem li in ListItems)
                    {
                        if (li.Index != -1)
                        {
                            // If a visible item is already selected, its preview is reloaded
                            // instead of moving the selection.
                            if (SelectedIndices.Contains(li.Index))
                            {
                                OnItemSelectionChanged(this,
                                    new ListViewItemSelectionChangedEventArgs(li, li.Index, li.Selected));
                                return false;
                            }
                        }
                    }
                }
                SelectedIndices.Clear();
                SelectedIndices.Add(0);
                OnItemSelectionChanged(this, new ListViewItemSelectionChangedEventArgs(ListItems[0], 0, true));
                return true;
            }
            //no items in the list - set preview to none
            if (mPublisher != null)
            {
                mPublisher.Notify(UGCommand.SelectPreviewTabByIndex, 0, "");
            }
            return false;
        }

        /// <summary>
        /// Clears the active and previous sort column; with Descending stored, the next header
        /// click toggles to Ascending.
        /// </summary>
        public void ClearSort()
        {
            ActiveSortColumn = -1;
            PreviousSortColumn = -1;
            Sorting = SortOrder.Descending;
        }

        /// <summary>
        /// Writes the shared static settings list, so the settings of every UGList are saved
        /// together.
        /// </summary>
        public void SaveSettings()
        {
            XmlManager.SaveListSettings(ColumnOrderSettings);
        }

        /// <summary>
        /// Expects UGList/ColumnsSettings holding one child per node type with an ID attribute.
        /// Each of those holds one child per column with a Text attribute and DisplayIndex, Width
        /// and Visible child elements, whose names are matched case-insensitively. The shared list
        /// is cleared first, even when the settings node is missing.
        /// </summary>
        public void LoadSettings()
        {
            ColumnOrderSettings.Clear();
            XmlNode settingsNode = XmlManager.GetUserNode("UGList/ColumnsSettings");
            if (settingsNode == null)
            {
                return;
            }
            foreach (XmlNode node in settingsNode.ChildNodes)
            {
                // Missing ID, Text or child attributes throw here; bad numbers only log and keep
                // the default of 0, or true for Visible.
                NodeSettings nodeSettings = new NodeSettings(Convert.ToInt32(node.Attributes["ID"].Value));

                foreach (XmlNode nodeSetting in node.ChildNodes)
                {
                    string text = nodeSetting.Attributes["Text"].Value;
                    int displayIndex = 0;
                    int width = 0;
                    bool visible = true;
                    foreach (XmlNode node1 in nodeSetting.ChildNodes)
                    {
                        if (String.Equals(node1.Name, "DisplayIndex", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                displayIndex = Convert.ToInt32(node1.InnerText);
                            }
                            catch (FormatException fe)
                            {
                                Log(LogType.Warn, String.Format("Load DisplayIndex for column {0} failed. {1}", text, fe.Message));
                            }
                        }
                        if (String.Equals(node1.Name, "Width", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                width = Convert.ToInt32(node1.InnerText);
                            }
                            catch (FormatException fe)
                            {
                                Log(LogType.Warn, String.Format("Load Width for column {0} failed. {1}", text, fe.Message));
                            }
                        }
                        if (String.Equals(node1.Name, "Visible", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                visible = Convert.ToBoolean(node1.InnerText);
                            }
                            catch (FormatException fe)
                            {
                                Log(LogType.Warn, String.Format("Load Visible for column {0} failed. {1}", text, fe.Message));
                            }
                        }
                    }

                    ColumnSettings colSetting = new ColumnSettings(text, displayIndex, width, visible);
                    nodeSettings.ColumnsSettings.Add(colSetting);
                }
                ColumnOrderSettings.Add(nodeSettings);
            }
        }

        /// <summary>
        /// Linear search by icon id that returns the first matching entry.
        /// </summary>
        private NodeSettings GetNodeSettings(int nodeTypeId)
        {
            foreach (NodeSettings nodeSetting in ColumnOrderSettings)
            {
                if (nodeSetting.NodeTypeId == nodeTypeId)
                {
                    return nodeSetting;
                }
            }

            // Unknown node types and columns get new empty entries, so later width and order
            // changes have somewhere to be saved.
            NodeSettings newNodeSetting = new NodeSettings(nodeTypeId);
            ColumnOrderSettings.Add(newNodeSetting);
            return newNodeSetting;
        }

        private ColumnSettings GetColumnSettings(int nodeTypeId, string columnName)
        {
            NodeSettings nodeSettings = GetNodeSettings(nodeTypeId);
            foreach (ColumnSettings colSetting in nodeSettings.ColumnsSettings)
            {
                // Column names are matched in current-culture case-insensitive form.
                if (String.Equals(colSetting.ColumnName, columnName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return colSetting;
                }
            }

            ColumnSettings newColSetting = new ColumnSettings(columnName);
            nodeSettings.ColumnsSettings.Add(newColSetting);
            return newColSetting;
        }


        public void SetVirtualListSize(int size)
        {
            if (_internalVirtualListSizeField == null)
            {
                VirtualListSize = size;
                return;
            }
            // The private ListView field is set through reflection to avoid the base setter's
            // refresh; LVM_SETITEMCOUNT then updates the native control with flag 2, which keeps
            // the scroll position.
            if (size < 0)
            {
                // A negative size throws before anything is changed.
                throw new ArgumentException("ListViewVirtualListSizeInvalidArgument");
            }
            _internalVirtualListSizeField.SetValue(this, size);
            // The handle is read on the UI thread when this is called from a worker thread.
            IntPtr handle = IntPtr.Zero;
            MethodInvoker mi = delegate
            {
                handle = Handle;
            };
            if (InvokeRequired)
            {
                Invoke(mi);
            }
            else
            {
                mi();
            }
            if (IsHandleCreated && VirtualMode && !DesignMode)
            {
                Win32.SendMessage(handle, Win32.LVM_SETITEMCOUNT, new IntPtr(size), new IntPtr(2));
            }
        }

        /// <summary>
        /// next is a row offset such as 1 or -1. With no selection, only 1 selects row 0; otherwise
        /// the focused selected row moves by next, so focus on row 4 with -1 selects row 3, and a
        /// move past either end does nothing.
        /// </summary>
        public void SelectNextItem(int next)
        {
            if (ListItems.Count == 0)
            {
                return;
            }
            if (SelectedIndices.Count == 0)
            {
                if (next == 1)
                {
                    ListItems[0].Focused = true;
                    ListItems[0].Selected = true;
                    ListItems[0].EnsureVisible();
                }
            }
            else
            {
                for (int i = 0; i < SelectedIndices.Count; i++)
                {
                    int currentIndex = SelectedIndices[i];
                    if (ListItems[currentIndex] == FocusedItem)
                    {
                        if (currentIndex + next < 0 || currentIndex + next >= ListItems.Count)
                        {
                            return;
                        }
                        SelectedIndices.Clear();
                        ListItems[currentIndex + next].Focused = true;
                        ListItems[currentIndex + next].Selected = true;
                        ListItems[currentIndex + next].EnsureVisible();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Removes by full object key; unknown keys are ignored.
        /// </summary>
        public void RemoveItemFromHashTable(UGListItem item)
        {
            RemoveItemFromHashTable(item.ItemInfo);
        }

        private void RemoveItemFromHashTable(ItemInfo item)
        {
            if (ListItemsHashTable.ContainsKey(item.Description.obj_id.FullKey))
            {
                ListItemsHashTable.Remove(item.Description.obj_id.FullKey);
            }
        }

        public bool NeedLoadNextPage()
        {
            Win32.SCROLLINFO si;
            si = new Win32.SCROLLINFO();
            Win32.GetVScrollInfo(this, ref si);
            // The next page is requested when fewer than 20 rows lie below the visible area.
            if (si.nMax > 0 && si.nMax - si.nPos - si.nPage < 20)
            {
                return true;
            }
            return false;
        }

        public void ShowLoadingPanel()
        {
            InitLoadingPanel();
            AddFakeItem();
            // Two line-down scrolls bring the extra placeholder row into view under the loading
            // panel.
            Win32.SendMessage(Handle, Win32.WM_VSCROLL, Win32.SB_LINEDOWN, 0);
            Win32.SendMessage(Handle, Win32.WM_VSCROLL, Win32.SB_LINEDOWN, 0);
            SetLoadingPanelHeight();
            // Shown only while the view sits at the end of the list.
            _loadingPanel.Visible = NeedShowLoadingPanel();
            _loadPanelVisible = true;
        }

        /// <summary>
        /// Builds the panel and its picture once and adds the panel to the list's own controls.
        /// </summary>
        private void InitLoadingPanel()
        {
            if (_loadingPanelInited)
            {
                return;
            }
            _loadingPanelInited = true;
            _loadingPanel = new Panel {Dock = DockStyle.Bottom, Visible = false};
            PictureBox pb = new PictureBox {Image = _loadingImage, Size = _loadingImage.Size};
            _loadingPanel.Controls.Add(pb);
            SetPictureBoxLocation();
            _loadingPanel.SizeChanged += _loadingPanel_SizeChanged;
            Controls.Add(_loadingPanel);
        }

        /// <summary>
        /// Adds one extra virtual row past the last item, served blank by
        /// UGList_RetrieveVirtualItem; an empty list gets nothing.
        /// </summary>
        public void AddFakeItem()
        {
            if (ListItems.Count == 0)
            {
                return;
            }
            SetVirtualListSize(ListItems.Count + 1);
        }

        private void _loadingPanel_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                SetPictureBoxLocation();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "_loadingPanel_SizeChanged error " + ex.Message + "  " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Example: a 200x40 panel and a 32x32 image place the picture at (84, 4).
        /// </summary>
        private void SetPictureBoxLocation()
        {
            _loadingPanel.Controls[0].Location = new Point((_loadingPanel.Width - _loadingImage.Width) / 2,
                (_loadingPanel.Height - _loadingImage.Height) / 2);
        }

        private void SetLoadingPanelHeight()
        {
            Rectangle r = GetItemRect(VirtualListSize - 1);
            // The panel covers the last row plus any empty client space below it.
            _loadingPanel.Height = r.Height + Math.Max(ClientSize.Height - (r.Y + r.Height), 0);
        }

        private bool NeedShowLoadingPanel()
        {
            Win32.SCROLLINFO si;
            si = new Win32.SCROLLINFO();
            Win32.GetVScrollInfo(this, ref si);
            // The panel is shown only when the view is scrolled to the end of a scrollable list.
            return (si.nPos + si.nPage > si.nMax) && si.nMax > 0;
        }

        /// <summary>
        /// Called on resize and scroll while the panel is in use.
        /// </summary>
        private void RefreshLoadingPanel()
        {
            try
            {
                if (!_loadPanelVisible)
                {
                    return;
                }
                SetLoadingPanelHeight();
                _loadingPanel.Visible = NeedShowLoadingPanel();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "RefreshLoadingPanel error " + ex.Message + "  " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Stops resize and scroll updates and hides the panel on the UI thread.
        /// </summary>
        public void HideLoadingPanel()
        {
            try
            {
                if (_loadingPanel == null)
                {
                    return;
                }
                _loadPanelVisible = false;
                var mi = new MethodInvoker(delegate
                {
                    _loadingPanel.Visible = false;
                });
                if (InvokeRequired)
                {
                    Invoke(mi);
                }
                else
                {
                    mi();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "HideLoadingPanel error " + ex.Message + "  " + ex.StackTrace);
            }
            
        }

        /// <summary>
        /// Empties the item lists and the key table but leaves columns, filter and virtual size as
        /// they are, unlike ClearList.
        /// </summary>
        public void ClearItemsLists()
        {
            try
            {
                ListItems.Clear();
                ListItemsNonFilter.Clear();
                _listItemsCache.Clear();
                ListItemsHashTable.Clear();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "ClearItemsLists error " + ex.Message + "  " + ex.StackTrace);
            }
        }
    }
}
