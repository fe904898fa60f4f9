/*
 * Hosts a virtual details list of a tree node's items, with "no items" and "getting items" overlay
 * panels, a filter panel that slides up from the bottom, drag and drop that starts injections, and
 * right-click menus for deleting created items and for SQL preview or related search. The control
 * talks to the rest of the program only through mPublisher: Notification dispatches UGCommand
 * messages addressed to its ControlOwned name, Query answers two lookups, and OnItemPageRead
 * reacts to pages arriving for portion-loaded sources. SetPublisher must arrive before anything
 * that touches mPublisher. InitDelegates subscribes to page events and the Disposed handler
 * unsubscribes. Shared counters (_itemCounter, _needShowList, _pageRequested, _prevStatusPercent)
 * are reset whenever the current node changes or the list is cleared. Right-click stores the item
 * under the cursor in _contextMenuItem for the menu handlers that run afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using AsyncClient;
using AsyncClient.DataTypes.Enums;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.Resources;
using AsyncClient.DataTypes.Full;
using Control = System.Windows.Forms.Control;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// List container owned by one side of the workspace (ControlOwned); every message it sends or
    /// accepts carries that owner's name, so several instances can share one publisher without
    /// reacting to each other's traffic.
    /// </summary>
    public class UGListControl : UGContainer
    {
        /// <summary>
        /// Свойство для возможности/невозможности использования Drag&Drop для списка
        /// </summary>
        public bool CanDrag
        {
            // While the publisher's StandartInjectionFlag is set this returns false whatever was
            // assigned, and the stored value comes back once the flag clears; reading it before a
            // publisher is set throws, which the callers' catch blocks log.
            get
            {
                if (mPublisher.StandartInjectionFlag)
                {
                    return false;
                }
                return _canDrag;
            }
            set { _canDrag = value; }
        }

        /// <summary>
        /// Свойство для возможности/невозможности использования Drop для списка
        /// </summary>
        public bool CanDrop
        {
            // Same gating as CanDrag; both DragEnter and DragDrop read it, so with the flag set
            // the list neither shows a Move cursor nor accepts a drop.
            get
            {
                if (mPublisher.StandartInjectionFlag)
                {
                    return false;
                }
                return _canDrop;
            }
            set { _canDrop = value; }
        }

        /// <summary>
        /// Колонки поиска фильтра.
        /// </summary>
        readonly List<Column> _columns = new List<Column>();

        /// <summary>
        /// Признак наличия фокуса у списка
        /// </summary>
        private bool _itemListIsFocused;

        /// <summary>
        /// Параметр для возможности перетаскивания элементов.
        /// </summary>
        private bool _canDrag = true;

        /// <summary>
        /// Параметр для возможности бросания элементов в список.
        /// </summary>
        private bool _canDrop = true;

        /// <summary>
        /// Флаг на необходимость сброса фильтра при переключении между нодами.
        /// </summary>
        public bool NeedClearFilter = true;

        /// <summary>
        /// Список индексов колонок при фильтрации
        /// </summary>
        private readonly List<int> _columnIndex = new List<int>();

        /// <summary>
        /// Если клавиша нажата, то true.
        /// </summary>
        private bool _keyPressed;

        /// <summary>
        /// Количество элементов на текущей странице.
        /// </summary>
        private int _itemCounter;

        /// <summary>
        /// Нужно ли показывать список.
        /// </summary>
        private bool _needShowList = true;

        /// <summary>
        /// Состояние панели фильтрации
        /// </summary>
        private bool _filterButtonState = true;

        /// <summary>
        /// Текущий процент получения статуса элементов ноды.
        /// </summary>
        private int _prevStatusPercent;

        /// <summary>
        /// Строка поиска
        /// </summary>
        private string _relatedSearchText = "Search for data related to {0}";
        
        /// <summary>
        /// Клавиша закрытия панели.
        /// </summary>
        public const Keys HideFilterPanel = Keys.Escape;

        /// <summary>
        /// Интервал таймера анимации
        /// </summary>
        const int AnimationTimerInterval = 40;

        /// <summary>
        /// Шаг анимации
        /// </summary>
        const int IncrementHeightPerTick = 12;

        /// <summary>
        /// Запрошена ли следующая страница элементов.
        /// </summary>
        private bool _pageRequested;

        /// <summary>
        /// Элемент списка, для которого отображается контекстное меню
        /// </summary>
        private UGListItem _contextMenuItem;

        /// <summary>
        /// Held only around ItemList.AddElement inside AddItem, so item additions coming from
        /// several notification threads reach the list one at a time.
        /// </summary>
        readonly object _lockAddItemObject = new object();
        /// <summary>
        /// Serializes whole NodeCheckChanged batches, so the check states and hash-table updates of
        /// one batch are not interleaved with another's.
        /// </summary>
        readonly object _lockNodeCheckChangedObject = new object();

        /// <summary>
        /// Owns the two context menus and the animation timer created in InitializeComponent;
        /// Dispose releases them through this container.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Virtual-mode details list docked to fill the control; it is public so other parts of the
        /// program can reach it directly.
        /// </summary>
        public UGList ItemList;
        /// <summary>
        /// Label centered on pNoItems; its text can be replaced per notification by
        /// NoItemsForPreview and falls back to the resource string.
        /// </summary>
        private Label lNoItemsForPreview;
        private Panel pNoItems;
        /// <summary>
        /// Overlay brought in front of the list while a node's items are still being fetched;
        /// ShowItemList(false) puts it on top of pNoItems.
        /// </summary>
        private Panel pGettingItems;
        private Label lGettingNodeItems;
        /// <summary>
        /// Filter panel whose child controls (text box, column combo, check box, buttons) are wired
        /// in InitializeFilterEvents; AddControls does not descend into it.
        /// </summary>
        private orui_classic.src.WELVATOR.UserControls.FilterPanel FilterPanel;
        private ContextMenuStrip InjectionContextMenu;
        private ToolStripMenuItem removeItemToolStripMenuItem;
        /// <summary>
        /// Small toggle at the list's bottom-right corner; its StateChanged opens or closes the
        /// filter panel, and it is moved up with the panel while the panel is shown.
        /// </summary>
        private TranspControl.TransparentToggleButton filterToggleButton;
        /// <summary>
        /// Drives the slide-up animation started by ChangeFilterVisibility(true) and stopped by the
        /// tick once the panel reaches its resting position.
        /// </summary>
        private System.Windows.Forms.Timer filterPanelAnimationTimer;
        private ContextMenuStrip SearchContextMenu;
        private ToolStripMenuItem searchForSimilarDataToolStripMenuItem;
        private ToolStripMenuItem copySqlScriptToolStripMenuItem;
        private ToolStripMenuItem showSqlScriptToolStripMenuItem;

        /// <summary>
        /// Order matters: InitializeComponent creates every child control used below, AddControls
        /// then registers them with the container base, and ChangeFilterVisibility(false) starts
        /// with the filter hidden before any list events are attached.
        /// </summary>
        public UGListControl() : base()
        {
            InitializeComponent();

            InitializeStrings();
            AddControls(Controls);

            ContainerName = "UGListControl";
            ShowAll();

            ChangeFilterVisibility(false);

            TabStop = false;

            // These handlers assume every child control exists, so they are attached only after
            // InitializeComponent and the container registration above.
            ItemList.ListFillCompleted +=ItemList_ListFillCompleted;
            ItemList.GotFocus +=ItemList_GotFocus;
            ItemList.LostFocus +=ItemList_LostFocus;
            ItemList.SizeChanged += ListSizeChanged;
            ItemList.VisibleScrollbarsChanged += ItemList_VisibleScrollbarsChanged;
            ItemList.ItemCheckChanged +=ItemList_ItemCheckChanged;
            ItemList.FilterItemCheckEnableChange +=ItemList_FilterItemCheckEnableChange;

            // Drops are allowed at the ListView level; whether a drop is actually taken is decided
            // each time by CanDrop in DragEnter and DragDrop.
            ItemList.AllowDrop = true;
            ItemList.DragDrop +=ItemList_DragDrop;
            ItemList.DragEnter +=ItemList_DragEnter;
            ItemList.ItemDrag += ItemList_ItemDrag;

            ItemList.MouseClick +=ItemList_MouseClick;
            ItemList.KeyDown +=ItemList_KeyDown;
            ItemList.SelectedItemRemoved +=ItemListOnSelectedItemRemoved;

            // Starts the filter panel on a single line; ResizeFilterPanel later changes this to 2
            // or 4 lines when the width does not fit.
            FilterPanel.SetLinesCount(1);
            SetFilterPanelSize();

            filterToggleButton.SetImages(Images.Filter, Images.FilterMouseUp, Images.FilterActivate);
            SetColors();
            InitializeFilterEvents();

            // Replaces the designer's 14 ms interval; at 40 ms and 12 px per tick a 36-pixel panel
            // rises from the bottom edge into place in 3 ticks, about 120 ms.
            filterPanelAnimationTimer.Interval = AnimationTimerInterval;
            Disposed += UGListControl_Disposed;
        }

        /// <summary>
        /// ClearFilter detaches and re-attaches the FilterText handler, so that subscription must
        /// stay the one made here; the Leave handler does nothing.
        /// </summary>
        private void InitializeFilterEvents()
        {
            FilterPanel.Leave += FilterPanel_LostFocus;

            FilterPanel.btCloseFilter.Click += btCloseFilter_Click;
            FilterPanel.FilterColumns.SelectionChangeCommitted +=FilterColumns_SelectionChangeCommitted;
            FilterPanel.FilterCheckBox.CheckedChanged +=FilterCheckBox_CheckedChanged;
            FilterPanel.FilterText.TextChanged +=FilterText_TextChanged;
            FilterPanel.FilterButton.Click +=FilterButton_Click;
        }

        /// <summary>
        /// The list raises this when its selected item disappears; the publisher is then asked to
        /// close this owner's preview, which is skipped until SetPublisher has run.
        /// </summary>
        private void ItemListOnSelectedItemRemoved(object sender, EventArgs eventArgs)
        {
            if(mPublisher == null) return;
            mPublisher.Notify(UGCommand.ClosePreview, null, ControlOwned.ToString());
        }

        /// <summary>
        /// Prefixes every entry with the class and owner, e.g.
        /// "[UGListControl][Source]ListFillCompleted", so output from several list instances can be
        /// told apart.
        /// </summary>
        private void Log(LogType type, string text)
        {
            Logger.Log(type, string.Format("[UGListControl][{0}]{1}", ControlOwned, text));
        }

        /// <summary>
        /// The chained assignment gives the control, both overlays and the list one background, so
        /// switching between them shows no color change.
        /// </summary>
        private void SetColors()
        {
            BackColor = pNoItems.BackColor = pGettingItems.BackColor = ItemList.BackColor = Colors.ListBackColor;
            ForeColor = Colors.FontColor;
        }

        /// <summary>
        /// Метод переопределения списка делегатов на текущий момент. Подписывает только на необходимые нотификации.
        /// </summary>
        protected override void InitDelegates()
        {
            // Only the Source and Destination lists, or lists with a positive owner value once
            // IsSqlDllInited is true, subscribe to page-read events; other instances never receive
            // pages.
            if (ControlOwned == ControlOwned.Source || ControlOwned == ControlOwned.Destination || (ControlOwned > 0 && UGController.IsSqlDllInited))
            {                
                mPublisher.ItemPageRead += OnItemPageRead;                
            }
        }

        /// <summary>
        /// Clears the list's item collections and detaches the page handler, so the publisher holds
        /// no reference to OnItemPageRead after disposal.
        /// </summary>
        private void UGListControl_Disposed(object sender, EventArgs e)
        {
            ItemList.ClearItemsLists();            
            DeInitDelegates();
        }

        /// <summary>
        /// Метод удаления делегатов.
        /// </summary>
        protected void DeInitDelegates()
        {
            // Errors here, such as a null publisher, are only logged, so disposal continues.
            try
            { 
                mPublisher.ItemPageRead -= OnItemPageRead; 
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "DeInitDelegates Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// Наличие полученной страницы элементов.
        /// </summary>
        /// <param name="page">объект - страница элементов</param>
        /// <param name="toElement">Адресат события</param>
        /// <returns>QueryState</returns>
        private QueryState OnItemPageRead(ItemPage page, string toElement)
        {
            // Reacts only when the page is addressed to this owner's name; every path, including
            // an exception, returns QueryState.no_action.
            try
            {
                if (toElement != ControlOwned.ToString())
                {
                    return QueryState.no_action;
                }

                // пересоздаем список элементов для обновления признаков "восстановлен" или "экспортирован"
                if (page.Id == ItemList.CurrentNodeId)
                {
                    ItemList.FlushItemCache();
                }

                // Clearing _pageRequested reopens GetItemsNextPage. Without a vertical scrollbar
                // the list cannot be scrolled, so no Scroll event would ever request more; asking
                // at once keeps fetching, without the loading panel, until a scrollbar appears or
                // the node has no next page.
                ItemList.HideLoadingPanel();
                _pageRequested = false;
                if (ItemList.VisibleScrollbars != ScrollBars.Vertical && ItemList.VisibleScrollbars != ScrollBars.Both)     
                {
                    GetItemsNextPage(false);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "OnItemPageRead Error: " + ex.Message +" "+ ex.StackTrace);
            }
            return QueryState.no_action;
        }

        /// <summary>
        /// Dragging is disabled entirely for the DrSql product and in standard export mode;
        /// otherwise it needs an existing Destination root node and CanDrag.
        /// </summary>
        private void ItemList_ItemDrag(object sender, ItemDragEventArgs e)
        {
            try
            {
                if (UGController.InitedDll == UGController.ProductsNames.DrSql)
                {
                    return;
                }
                if (!mPublisher.StandardExportMode)
                {
                    if (mPublisher.Request(UGCommand.GetRootNode, null, ControlOwned.Destination.ToString()) != null && CanDrag)
                    {
                        // Collects the obj_id of every selected row together with the mailbox of
                        // the current node; DragDrop on another list reads this as a
                        // DragDropItemsStruct.
                        List<ObjId> idlist = new List<ObjId>();
                        //формируем список ObjId записей
                        foreach (int index in ItemList.SelectedIndices)
                        {
                            idlist.Add(((UGListItem) ItemList.Items[index]).ItemInfo.Description.obj_id);
                        }
                        UGTreeNode parent = mPublisher.GetMailboxFromNode(ItemList.CurrentNode);

                        DragDropItemsStruct dragItems = new DragDropItemsStruct(idlist, parent);

                        // Starts a Move drag; DoDragDrop blocks until the drop finishes or is
                        // cancelled.
                        DoDragDrop(dragItems, DragDropEffects.Move);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "ItemDrag Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// Only item lists (DragDropItemsStruct) and whole tree nodes (UGTreeNode) get the Move
        /// effect; any other payload keeps the default effect and the drop is refused.
        /// </summary>
        private void ItemList_DragEnter(object sender, DragEventArgs e)
        {
            try
            {
                if (!CanDrop)
                {
                    return;
                }
                if (e.Data.GetDataPresent(typeof (DragDropItemsStruct)) ||
                    e.Data.GetDataPresent(typeof (UGTreeNode)))
                {
                    e.Effect = DragDropEffects.Move;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "DragEnter Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// Handles two payloads. A dragged item list starts an item injection into the node
        /// currently selected for this owner, after the mailbox check passes. The busy-state check
        /// below comes after that branch, so it only decides whether a dragged tree node may start
        /// a node injection.
        /// </summary>
        private void ItemList_DragDrop(object sender, DragEventArgs e)
        {
            try
            {
                if (!CanDrop)
                {
                    return;
                }
                if (e.Data.GetDataPresent(typeof (DragDropItemsStruct)))
                {
                    DragDropItemsStruct contentItemsStruct =
                        (DragDropItemsStruct) e.Data.GetData(typeof (DragDropItemsStruct));
                    UGTreeNode dstNode = (UGTreeNode) mPublisher.Request(UGCommand.GetSelectedNode, null,
                                                                         ControlOwned.ToString());
                    if (!mPublisher.CheckOriginalMailboxFromNode(contentItemsStruct.Mailbox,
                                                                 dstNode.NodeInfo.Description.obj_id))
                    {
                        return;
                    }
                    //для данных ящиков запускаем injection
                    mPublisher.StartItemsInjection(dstNode, contentItemsStruct.ItemsList,
                                                   ControlOwned.Unknown, true);
                }

                // While the publisher is in any state other than ST_NONE and not injecting, a
                // dragged node is rejected with an exclamation message instead of starting another
                // operation.
                if (mPublisher.CurrentState != State.ST_NONE && !mPublisher.IsInjection)
                {
                    String message = ProductManager.ReadResource("App/Strings/ESStrings/OperationIsNotAvailable");
                    mPublisher.Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Exclamation, message, ""), "");
                    return;
                }

                if (e.Data.GetDataPresent(typeof (UGTreeNode)))
                {
                    UGTreeNode dstNode = (UGTreeNode) mPublisher.Request(UGCommand.GetSelectedNode, null,
                                                                         ControlOwned.ToString());
                    if (dstNode != null)
                    {
                        // A node cannot be dropped into a node whose mailbox check fails;
                        // CheckOriginalMailboxFromNode compares the dragged node with the target's
                        // obj_id.
                        UGTreeNode srcNode = (UGTreeNode) e.Data.GetData(typeof (UGTreeNode));
                        if (!mPublisher.CheckOriginalMailboxFromNode(srcNode, dstNode.NodeInfo.Description.obj_id))
                        {
                            return;
                        }
                        InjectionNodeStruct ins = new InjectionNodeStruct
                        {
                            DragAndDrop = true,
                            SourceNode = srcNode,
                            CreatedNode = dstNode
                        };                  
                        // The node injection runs on its own named thread so the UI thread returns
                        // from the drop at once; SetApartmentState must be called before Start, as
                        // it is here.
                        Thread statusThread = new Thread(mPublisher.StartInjection)
                                                      {Name = "UGListControl.StartInjection"};
                        statusThread.SetApartmentState(ApartmentState.STA);
                        statusThread.Start(ins);
                    }                    
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "DragDrop Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// Repaints the owner-drawn list after any resize.
        /// </summary>
        private void ListSizeChanged(object sender, EventArgs args)
        {
            try
            {
                ItemList.Invalidate();
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "ListSizeChanged Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// Filter-panel position, width and toggle-button position all subtract scrollbar sizes, so
        /// all three are recomputed when scrollbars appear or disappear.
        /// </summary>
        private void ItemList_VisibleScrollbarsChanged(object sender, EventArgs args)
        {
            try
            {
                SetFilterPanelLocation();
                SetFilterPanelSize();
                SetToggleButtonLocation();
                FilterPanel.Invalidate();
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "VisibleScrollbarsChanged Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// Resting Y of the filter panel: flush with the bottom, or just above the horizontal
        /// scrollbar; e.g. Height 263, panel 36, scrollbar 17 gives 210, without the scrollbar 227.
        /// </summary>
        private int FilterPanelLocationY
        {
            get
            {
                return ItemList.VisibleScrollbars == ScrollBars.Both || ItemList.VisibleScrollbars == ScrollBars.Horizontal
                    ? Height - FilterPanel.Height - SystemInformation.HorizontalScrollBarHeight
                    : Height - FilterPanel.Height;
            }
        }

        /// <summary>
        /// Centers the toggle button on the filter text box; e.g. panel at Y 227, text box offset 8
        /// and height 20, button 16 gives 227 + 8 + (20 - 16) / 2 = 237.
        /// </summary>
        private int VisibleFilterToggleButtonLocationY
        {
            get
            {
                return FilterPanel.Location.Y + FilterPanel.FilterTextLocationY + (FilterPanel.FilterText.Height - filterToggleButton.Height) / 2;
            }
        }

        /// <summary>
        /// When the control is shifted left of its parent (negative X), the panel is offset by the
        /// same amount so it starts at the visible left edge; e.g. Location.X -50 puts the panel at
        /// X 50.
        /// </summary>
        private void SetFilterPanelLocation()
        {
            int currentX = Location.X < 0 ? -Location.X : 0;
            FilterPanel.Location = new Point(currentX, FilterPanelLocationY);
        }

        /// <summary>
        /// The flag is what Query returns for GetItemListFocus; the toggle button is repainted
        /// because its look depends on list focus.
        /// </summary>
        private void ItemList_GotFocus(object sender, EventArgs e)
        {
            try
            {
                _itemListIsFocused = true;
                filterToggleButton.Invalidate();
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "GotFocus Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        private void ItemList_LostFocus(object sender, EventArgs e)
        {
            try
            {
                _itemListIsFocused = false;
                filterToggleButton.Invalidate();
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "LostFocus Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// After telling the publisher that filling finished, sort-column icons are reapplied on
        /// the UI thread; ActiveSortColumn -1 (no sort) or an index past the column count skips it.
        /// </summary>
        private void ItemList_ListFillCompleted()
        {
            try
            {
                Log(LogType.Verbose, "ListFillCompleted");
                mPublisher.Notify(UGCommand.ListFillCompleted, null, ControlOwned.ToString());
                MethodInvoker mi = () =>
                                       {
                                           int columnsImagesIndex = ItemList.ActiveSortColumn;
                                           if (columnsImagesIndex >= 0 && ItemList.Columns.Count > columnsImagesIndex)
                                           {
                                               UGList.SetSortIcons(ItemList.Handle, ItemList.Sorting, ItemList.PreviousSortColumn, ItemList.ActiveSortColumn, ItemList.Columns[ItemList.ActiveSortColumn].ImageIndex != -1);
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
                Log(LogType.FileOnly, "ListFillCompleted Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// The base handler runs first so Height and Width are current. If the resized list still
        /// shows no vertical scrollbar, the next page is requested with the loading panel, because
        /// the extra space cannot be filled by scrolling.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            try
            {
                CorrectNoItemsLabelPos();
                CorrectGettingItemsLabelPos();
                ResizeFilterPanel();
                SetToggleButtonLocation();
                filterToggleButton.Invalidate();
                SetFilterPanelSize();
                if (ItemList.VisibleScrollbars != ScrollBars.Vertical && ItemList.VisibleScrollbars != ScrollBars.Both)
                {
                    GetItemsNextPage(true);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "OnSizeChanged Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// Also run for ReinizializeStrings, so every text the control shows is reloaded here. The
        /// toggle hints end in e.g. " (Ctrl + F)" and " (Escape)" from the Keys names, and the list
        /// reuses the filter panel's loading circle.
        /// </summary>
        public void InitializeStrings()
        {
            lNoItemsForPreview.Text = ProductManager.ReadResource("App/Strings/UGListControl/NoItemForObject");
            lGettingNodeItems.Text = UGStatusBar.StGetItemsText;
            ChangeFilterButtonText(ItemList.FilterActive);
            ItemList.LoadingCircle = FilterPanel.LoadingCircle;
            removeItemToolStripMenuItem.Text = ProductManager.ReadResource("App/Strings/ESStrings/DeleteItem");
            FilterPanel.InitializeStrings();
            string hintText = ItemsFilter.ShowFilteringPanel;
            hintText += string.Format(" (Ctrl + {0})", Keys.F);
            string hideHintText = ItemsFilter.HideFilteringPanel;
            hideHintText += string.Format(" ({0})", HideFilterPanel);
            filterToggleButton.InitializeToolTip(hintText, hideHintText);
            searchForSimilarDataToolStripMenuItem.Text = ProductManager.ReadResource("App/Strings/UGListControl/SearchForSimilarData");
            _relatedSearchText = ProductManager.ReadResource("App/Strings/UGListControl/SearchForRelatedData");

            copySqlScriptToolStripMenuItem.Text = ProductManager.ReadResource("App/Strings/UGListControl/CopySqlScript");
            showSqlScriptToolStripMenuItem.Text = ProductManager.ReadResource("App/Strings/UGListControl/ShowSqlScript");
        }

        /// <summary>
        /// Marshals to the UI thread. Showing puts the list above both overlays and reopens the
        /// filter panel when it was open or a filter text is active; hiding sends list and filter
        /// back and raises pNoItems, then pGettingItems, so the "getting items" overlay ends on
        /// top.
        /// </summary>
        private void ShowItemList(bool show)
        {
            MethodInvoker mi = () =>
            {
                if (show)
                {
                    Visible = true;                    
                    mPublisher.Notify(UGCommand.BringToFrontPageNavigationControl, null, "");

                    pGettingItems.SendToBack();
                    pNoItems.SendToBack();

                    ItemList.BringToFront();
                    ItemList.Visible = true;
                    if (FilterPanel.Visible || (!string.IsNullOrEmpty(ItemList.FilterText) && ItemList.FilterActive))
                    {
                        FilterPanel.BringToFront();
                        ChangeFilterVisibility(true);
                    }
                    filterToggleButton.BringToFront();
                }
                else
                {
                    mPublisher.Notify(UGCommand.BringToFrontPageNavigationControl, null, "");

                    ItemList.SendToBack();
                    ItemList.Visible = false;
                    FilterPanel.SendToBack();
                    ChangeFilterVisibility(false);

                    pNoItems.BringToFront();
                    pGettingItems.BringToFront();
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
        /// Добавляет информацию об элементе ноды в список.
        /// </summary>
        /// <param name="item"> Информация об элементе.</param>
        private void AddItem(ItemInfo item)
        {
            // Items not belonging to the current node are dropped, so a late item from a
            // previously selected node cannot enter the list.
            if (ItemList.CurrentNode == null || (!ItemList.CheckItemParent(item, ItemList.CurrentNode)))
            {
                return;
            }

            bool added = false;
            // The list stays behind the overlay until the 100th item of this fill; _needShowList
            // keeps it from being shown again until the next clear or node change.
            _itemCounter++;
            if (_itemCounter >= 100 && _needShowList)
            {
                ShowItemList(true);
                _needShowList = false;
            }            
            // On a search node the first item also sends preview splitter information for this
            // owner.
            if (UGTree.NodeIsSearch(ItemList.CurrentNode.NodeInfo) && _itemCounter == 1)
            {
                SplitterInfo sInfo = ConstructSplitterInfo((SplitterInfo.SplitterId.Preview), 1, false);
                mPublisher.Notify(UGCommand.SetSplitterInfo, sInfo, ControlOwned.ToString());                
            }
            // A stop request on the Source list is checked before and after the lock, since
            // AddElement may wait for another thread's addition.
            if (mPublisher.NeedStopActions && ControlOwned == ControlOwned.Source)
            {
                return;
            }
            lock (_lockAddItemObject)
            {
                ItemList.AddElement(item, ref added);
            }
            if (mPublisher.NeedStopActions && ControlOwned == ControlOwned.Source)
            {
                return;
            }
            if(added)
            {
                //если до этого элемента элементов стало больше, чем имеется всего - для вычисления прогресса это нужно
                if (ItemList.Items.Count > ItemList.CurrentNode.TotalItemsCount)
                {
                    // Raising TotalItemsCount keeps the percentage below at or under 100 when more
                    // items arrive than the node's count reported.
                    ItemList.CurrentNode.TotalItemsCount = ItemList.Items.Count;
                }

                //формирование сообщения в статус бар. сообщение каждый раз отсылается, если процент больше предыдущего
                if (ItemList.CurrentNode.TotalItemsCount > 0)
                {
                    // Integer percentage of received items, e.g. ItemsCount 250 of TotalItemsCount
                    // 1000 gives 25; it is sent only when it rises above the last sent value, so
                    // duplicates and drops are not reported.
                    int prcnt = ((int)ItemList.CurrentNode.ItemsCount * 100) / (int)ItemList.CurrentNode.TotalItemsCount;
                    if (prcnt > _prevStatusPercent)
                    {
                        UGStatusInfo si = new UGStatusInfo(StatusMessagePriority.MP_GETITEMS, prcnt, 100, UGStatusBar.StGetItemsText, false, (int)ControlOwned);
                        // At 100 percent, or when the counts match, the status is sent with -1, -1
                        // in place of the progress values.
                        if (prcnt == 100 || ItemList.CurrentNode.TotalItemsCount == ItemList.CurrentNode.ItemsCount)
                        {
                            si = new UGStatusInfo(StatusMessagePriority.MP_GETITEMS, -1, -1, UGStatusBar.StGetItemsText, false, (int)ControlOwned);
                        }
                        mPublisher.SetStatus(si);
                        _prevStatusPercent = prcnt;
                    }
                }
            }            
        }
        

        /// <summary>
        /// Обработчик событий UGCommand.
        /// </summary>
        /// <param name="command">Команда.</param>
        /// <param name="obj">Параметр.</param>
        /// <param name="toElement">Кому предназначено сообщение.</param>
        public override void Notification(UGCommand command, object obj, string toElement = "")
        {
            // A message addressed to another owner is ignored; an empty address or UGCommand.NONE
            // is handled by every instance. Any exception in a case is logged with the command
            // name and swallowed.
            try
            {
                if (ControlOwned.ToString() != toElement && !string.IsNullOrEmpty(toElement) && command != UGCommand.NONE)
                {
                    return;
                }
                switch (command)
                {
                    case UGCommand.ClearCtrl:
                        {
                            // ClearCtrl expects a string: an empty one clears every list,
                            // otherwise only a matching ContainerName; the clear is posted with
                            // BeginInvoke so the sender does not wait.
                            string element = (string)obj;
                            if (string.IsNullOrEmpty(element) || string.Equals(element, ContainerName))
                            {
                                EmptyDel d = () =>
                                {
                                    ItemList.CurrentNode = null;
                                    ItemList.ClearList();
                                    _itemCounter = 0;
                                    _needShowList = true;
                                    ShowItemList(false);
                                };
                                if (InvokeRequired)
                                {
                                    BeginInvoke(d);
                                }
                                else
                                {
                                    d();
                                }
                            }

                        }
                        break;
                    case UGCommand.ClearList:
                        {
                            // Unlike ClearCtrl this clears on the calling thread, with only
                            // ShowItemList marshalled. The preview tab is hidden for positive
                            // owners, or when the last preview shown was not a node.
                            ShowItemList(false);
                            ItemList.ClearList();
                            _itemCounter = 0;
                            _needShowList = true;
                            object lastPreviewIsNode = mPublisher.Request(UGCommand.GetLastPreviewIsNode, null, ControlOwned.ToString());
                            if (ControlOwned > 0 ||
                                (lastPreviewIsNode != null && !(bool)lastPreviewIsNode))
                            {
                                mPublisher.Notify(UGCommand.HideCtrl, "UGPreviewTab", ControlOwned.ToString());
                            }
                        }
                        break;
                    case UGCommand.SetImageList:
                        {
                            // Builds a fresh 32-bit image list at the list's icon size and shares
                            // it as both small and large lists. With custom status images, slots 3
                            // and 4 take StatusOk and StatusError, so a 6-image source still gives
                            // 6 images in the same order.
                            EmptyDel d = () =>
                            {
                                ItemList.LargeImageList = new ImageList
                                {
                                    ColorDepth = ColorDepth.Depth32Bit,
                                    ImageSize = ItemList.IconSize
                                };
                                for (int i = 0; i < ((ImageList)obj).Images.Count; i++)
                                {
                                    if (ProductManager.UseCustomStatusImagesInList)
                                    {
                                        if (i == 3)
                                        {
                                            ItemList.LargeImageList.Images.Add(Images.StatusOk);
                                        }
                                        else if (i == 4)
                                        {
                                            ItemList.LargeImageList.Images.Add(Images.StatusError);
                                        }
                                        else
                                        {
                                            ItemList.LargeImageList.Images.Add(((ImageList)obj).Images[i]);
                                        }
                                    }
                                    else
                                    {
                                        ItemList.LargeImageList.Images.Add(((ImageList)obj).Images[i]);
                                    }
                                }
                                ItemList.SmallImageList = ItemList.LargeImageList;
                            };
                            if (InvokeRequired)
                            {
                                Invoke(d);
                            }
                            else
                            {
                                d();
                            }
                        }
                        break;
                    case UGCommand.SetListCurNode:
                        {
                            // Column settings are restored after the node switch, since switching
                            // clears and refills the list.
                            UGTreeNode node = (UGTreeNode)obj;
                            OnSetListCurNodeNotify(node);
                            ItemList.RestoreColumnsSettings();
                        }
                        break;
                    case UGCommand.NodeCheckChanged:
                        lock (_lockNodeCheckChangedObject)
                        {
                            // Indeterminate changes and batches arriving while the list has no
                            // node are skipped; Checked becomes true and Unchecked false.
                            foreach (NodeCheckChangedEnum nCheckChanged in (List<NodeCheckChangedEnum>) obj)
                            {
                                //идет только по сценарию
                                //если выбран неопределенный тип -> далее по действию восстановить/экспортировать
                                // это неудачный сценарий. при этом у нод со статусом определенный/неопределенный пишется Restoring/Exporting
                                if (nCheckChanged.State != (int)ItemCheckState.CheckStateIndeterminate && ItemList.CurrentNodeId != null)
                                {
                                    bool isChecked = (nCheckChanged.State == (int) ItemCheckState.Checked);
                                    if (ItemList.CurrentNodeId == nCheckChanged.ObjId.NodeInfo.Description.obj_id)
                                    {
                                        ItemList.CurrentNodeCheckChanged(isChecked, nCheckChanged.ChangedItems);
                                    }

                                    // Positive owners also update the cached check states when the
                                    // change is for the current node or for a node the current
                                    // node's items belong to; one repaint follows the whole batch.
                                    if (ControlOwned > 0)
                                    {
                                        //нужно для слайдера
                                        if (ItemList.CurrentNodeId == nCheckChanged.ObjId.NodeInfo.Description.obj_id ||
                                            ItemList.CheckItemParent(nCheckChanged.ObjId.NodeInfo.Description.obj_id,
                                                                     ItemList.CurrentNode))
                                        {
                                            foreach (ObjId itemId in nCheckChanged.ChangedItems.Values)
                                            {
                                                ItemList.SetHashTableCheck(itemId, isChecked);
                                            }
                                        }
                                    }
                                }
                            }
                            ItemList.Invalidate();
                        }
                        break;
                    case UGCommand.DspchNotifyGot:
                        {
                            // For busy, queue-busy, waiting, cancelled and end-of-action codes the
                            // control and both overlays are hidden; end_action also forgets the
                            // current node.
                            Notify notify = (Notify)obj;
                            if (notify.Code == NotifyCode.queue_busy || notify.Code == NotifyCode.busy || notify.Code == NotifyCode.wait_processing || notify.Code == NotifyCode.query_canceled || notify.Code == NotifyCode.end_action)
                            {
                                EmptyDel d = () =>
                                {
                                    Visible = false;
                                    pGettingItems.Visible = false;
                                    pNoItems.Visible = false;
                                };
                                if (InvokeRequired)
                                {
                                    Invoke(d);
                                }
                                else
                                {
                                    d();
                                }
                                if (notify.Code == NotifyCode.end_action)
                                {
                                    ItemList.CurrentNode = null;
                                }
                            }
                        }
                        break;
                    case UGCommand.NoItemsForPreview:
                        {
                            // An empty text falls back to the default "no items" resource; the
                            // list is hidden behind pNoItems and repainted at once with Refresh.
                            var text = (string) obj;
                            MethodInvoker mi = () =>
                            {
                                lNoItemsForPreview.Text = !string.IsNullOrEmpty(text) ? text : ProductManager.ReadResource("App/Strings/UGListControl/NoItemForObject");
                                Visible = true;
                                ItemList.SendToBack();
                                ItemList.Visible = false;
                                pNoItems.BringToFront();
                                lNoItemsForPreview.BringToFront();
                                lNoItemsForPreview.Visible = true;
                                Invalidate();
                                Refresh();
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
                        break;
                    case UGCommand.GotItemsForPreview:
                        {
                            MethodInvoker mi = () =>
                                                   {
                                                       // obj is converted with Convert.ToInt32. The list is
                                                       // shown when it already holds items or the reported
                                                       // count is positive; otherwise the "getting items"
                                                       // overlay stays up and page navigation is disabled
                                                       // for this owner.
                                                       int nItemsCount =
                                                           Convert.ToInt32(obj);
                                                       if (ItemList.ListItemsNonFilter.Count >
                                                           0 || nItemsCount > 0)
                                                       {
                                                           ItemList.BringToFront();
                                                           ItemList.Visible = true;
                                                           if (FilterPanel.Visible)
                                                           {
                                                               FilterPanel.BringToFront();
                                                           }
                                                           filterToggleButton.BringToFront();
                                                           mPublisher.Notify(UGCommand.BringToFrontPageNavigationControl, null, "");
                                                       }
                                                       else
                                                       {
                                                           ItemList.SendToBack();
                                                           ItemList.Visible = false;
                                                           pGettingItems.BringToFront();
                                                           mPublisher.Notify(UGCommand.DisablePageNavigation, null, ControlOwned.ToString());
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
                        break;
                    case UGCommand.NeedRefreshPreview:
                        {
                            // Only sets the flag on the UI thread; the list itself decides when to
                            // act on it.
                            MethodInvoker mi = () => { ItemList.NeedRefreshPreview = true; };
                            if (InvokeRequired)
                            {
                                Invoke(mi);
                            }
                            else
                            {
                                mi();
                            }
                        }
                        break;
                    case UGCommand.HideCtrl:
                        // Only a HideCtrl naming this container is handled, and it is not passed
                        // to the base for other names; the overlays are hidden before the base
                        // hides the control.
                        if (string.Equals((string)obj, ContainerName))
                        {
                            MethodInvoker mi = () =>
                            {
                                pGettingItems.Visible = false;
                                pNoItems.Visible = false;
                                base.Notification(command, obj);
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
                        break;
                    case UGCommand.ShowCtrl:
                        if (string.Equals((string)obj, ContainerName))
                        {
                            MethodInvoker mi = () =>
                            {
                                // FilterPanel.Visible is captured before the base call; if it was
                                // false, ChangeFilterVisibility(false) reapplies the hidden state
                                // afterwards. Overlays stay hidden while a stop is requested.
                                var f = FilterPanel.Visible;
                                base.Notification(command, obj);
                                if (!f)
                                {
                                    ChangeFilterVisibility(false);
                                }
                                if (mPublisher.NeedStopActions) return;
                                pGettingItems.Visible = true;
                                pNoItems.Visible = true;

                            };
                            if (InvokeRequired)
                            {
                                BeginInvoke(mi);
                            }
                            else
                            {
                                mi();
                            }
                        }
                        break;
                    case UGCommand.GettingNodeItems:
                        // Runs directly on the calling thread: hides the list behind the "getting
                        // items" overlay, hides the preview tab and shows this control, then
                        // repaints synchronously.
                        ItemList.SendToBack();
                        ItemList.Visible = false;

                        pGettingItems.BringToFront();

                        mPublisher.Notify(UGCommand.HideCtrl, "UGPreviewTab", ControlOwned.ToString());
                        mPublisher.Notify(UGCommand.ShowCtrl, "UGListControl", ControlOwned.ToString());
                        Invalidate();
                        Refresh();
                        break;
                    case UGCommand.SetPublisher:
                        // Acts only while no publisher is set, so later SetPublisher messages are
                        // ignored; the list then receives the same controller.
                        if (mPublisher == null)
                        {
                            base.Notification(command, obj, "");
                            ItemList.SetController((UGController)obj);
                        }
                        break;
                    case UGCommand.ControllerInitialized:
                        ItemList.LoadSettings();
                        break;
                    case UGCommand.SearchItemChecked:
                        ItemList.SetItemCheck((ItemInfo) obj, true);
                        break;
                    case UGCommand.GotSearchItem:
                        {
                            NotifyArgs args = (NotifyArgs)obj;
                            // Items from another workspace, or whose SearchId differs from this
                            // WorkspaceId, are ignored. The list is shown once it holds 100 items,
                            // with page navigation for lmObId lists, and status is sent with -1,
                            // -4.
                            if (args.WorkspaceId != WorkspaceId) break;
                            ItemInfo item = (ItemInfo)args.Data;
                            bool added = false;
                            if (WorkspaceId == item.SearchId)
                            {
                                ItemList.AddElement(item, ref added);
                                MethodInvoker mi = () =>
                                                       {
                                                           if (ItemList.ListItemsNonFilter.Count >= 100 && _needShowList)
                                                           {
                                                               ShowItemList(true);
                                                               if (
                                                                   ItemList.CurrentNode.NodeInfo.ListMode ==
                                                                   ListMode.lmObId)
                                                               {
                                                                   mPublisher.Notify(
                                                                       UGCommand.ShowPageNavigation,
                                                                       null, ControlOwned.ToString());
                                                               }
                                                               _needShowList = false;
                                                           }
                                                       };
                                // Invoke is called without checking InvokeRequired here.
                                Invoke(mi);
                                UGStatusInfo si = new UGStatusInfo(
                                    StatusMessagePriority.MP_GETITEMS, -1, -4, UGStatusBar.StGetItemsText,
                                    false, (int)ControlOwned);
                                mPublisher.SetStatus(si);
                            }
                        }
                        break;
                    case UGCommand.SelectListItemByIndex:
                        {
                            // obj is a list index converted with Convert.ToInt32; the list is
                            // focused before selecting so the selection is shown as active.
                            int objId = Convert.ToInt32(obj);
                            ItemList.Focus();
                            ItemList.SelectItem(objId);
                        }
                        break;
                    case UGCommand.SelectFirstListItem:
                        ItemList.Focus();
                        // Keeps an existing selection by reselecting its first index; with none,
                        // the first row is selected.
                        if (ItemList.SelectedIndices.Count == 0)
                        {
                            ItemList.SelectFirstItem();
                        }
                        else
                        {
                            ItemList.SelectItem(ItemList.SelectedIndices[0]);
                        }
                        break;
                    case UGCommand.SaveSettings:
                        ItemList.SaveSettings();
                        break;
                    case UGCommand.SetItemListFocus:
                        // With true, the first selected row is scrolled into view; with no
                        // selection the indexer throws and the catch below logs it.
                        bool saveSelectedItem = (bool)obj;
                        ItemList.Focus();
                        if (saveSelectedItem)
                        {
                            ItemList.NeedEnsureVisible = true;
                            ItemList.EnsureVisible(ItemList.SelectedIndices[0]);
                        }
                        break;
                    case UGCommand.ClearSelectedIndices:
                        ItemList.SelectedIndices.Clear();
                        break;
                    case UGCommand.SetItemCountOnCurrentPage:
                        {
                            // obj must be a boxed int; the value goes straight to the list's
                            // page-size property.
                            int itemsCount = (int)obj;
                            ItemList.ItemsOnCurrentPage = itemsCount;
                        }
                        break;
                    case UGCommand.ListFillCompleted:
                        ShowItemList(true);                        
                        // Page navigation is shown only for id lists whose source is not loaded in
                        // portions. Portion-loaded sources fetch pages by scrolling instead.
                        // The bar is shown from the UI thread: under Mono a bar with no window yet
                        // would be shown on the calling thread and its window would belong there.
                        if (ItemList.CurrentNode.NodeInfo.ListMode == ListMode.lmObId && !UGController.DynamicallyLoadItemsInPortionMode(ItemList.CurrentNode.NodeInfo.ObjectSource))
                        {
                            InvokeIfRequired(() => mPublisher.Notify(UGCommand.ShowPageNavigation, null,
                                              ControlOwned.ToString()));
                        }
                        break;
                    case UGCommand.UnselectExportedItem:
                        {
                            // Runs asynchronously on the UI thread: the exported item is unchecked
                            // on the current node when it belongs to it, and positive owners also
                            // clear its cached check state.
                            var itemId = (ObjId)obj;
                            EmptyDel d = () =>
                            {
                                var itemIsNodeItem = ItemList.CheckItemParent(itemId, ItemList.CurrentNode);
                                //странная ситуация (Баг №37008) - иногда дестлист - фантом
                                //свойство обновляется только у элементов из списка загруженных
                                if (ItemList.CurrentNodeId != null)
                                {
                                    if (itemIsNodeItem)
                                    {
                                        ItemList.CurrentNodeCheckChanged(false,
                                                                     new Dictionary<DataId, ObjId>
                                                                             {
                                                                                 {
                                                                                     itemId.Key,
                                                                                     itemId
                                                                                     }
                                                                                 });
                                    }
                                }
                                if (ControlOwned > 0 & itemIsNodeItem)
                                {
                                    ItemList.SetHashTableCheck(itemId, false);
                                }
                            };
                            if (InvokeRequired)
                            {
                                BeginInvoke(d);
                            }
                            else
                            {
                                d();
                            }
                        }
                        break;
                    case UGCommand.AddItemInListControl:
                        {
                            ItemInfo item = (ItemInfo)obj;
                            // Goes through AddItem, so the parent check, the 100-item reveal and
                            // progress reporting all apply.
                            AddItem(item);
                        }
                        break;
                    case UGCommand.ItemsCountGot:
                        {
                            ItemsCountNotifyArgs args =
                                (ItemsCountNotifyArgs)obj;
                            // Rechecks filling when no node is shown or the counted node is the
                            // current one; counts for other nodes are ignored.
                            if (ItemList.CurrentNode == null || args.Node.EqualsId(ItemList.CurrentNode))
                            {
                                ItemList.CheckListFill();
                            }
                        }
                        break;
                    case UGCommand.ReinizializeStrings:                                                                       
                        InitializeStrings();
                        break;
                    default:
                        // ClearCtrl_FillList, sent by OnSetListCurNodeNotify, has no case here and
                        // reaches the base this way.
                        base.Notification(command, obj);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "UGListControl_Notification Error: " + command + " " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// Switches the list to a new node. Reset order matters: the list is cleared, filter text
        /// and column combo emptied, counters reset and the list hidden before FillListWithGetted
        /// copies in the items already received, so the 100-item reveal counts from zero.
        /// </summary>
        private void OnSetListCurNodeNotify(UGTreeNode node)
        {
            // сбрасываем предыдущий статус процесса получения итемов
            _prevStatusPercent = 0;
            // False only when the count has been received, it is 0 and the node is neither table
            // nor search; e.g. ItemsCountGot true and TotalItemsCount 0 on a plain folder sends
            // ClearCtrl instead of ClearCtrl_FillList.
            bool itemsCountKnown = ((node.TotalItemsCount > 0 && node.ItemsCountGot) || !node.ItemsCountGot ||
                                     UGTree.NodeIsTableOrSearch(node));
            Notification(itemsCountKnown ? UGCommand.ClearCtrl_FillList : UGCommand.ClearCtrl,
                         ContainerName,
                         ControlOwned.ToString());            
            // A positive total whose count has not arrived and no items yet shows the pending text
            // in the preview.
            if(node.TotalItemsCount > 0 && !node.ItemsCountGot && node.ItemsCount <= 0)
            {
                mPublisher.Notify(
                    UGCommand.ShowPreviewLable, UGPreviewTab.PendingNodeText, ControlOwned.ToString());
            }
            ItemList.CurrentNode = node;
            Log(LogType.Verbose, "SetListCurNode. ItemList.CurrentNode=" +
                                        ItemList.CurrentNode?.ToString());
            ItemList.ClearList();
            ClearFilter();
            ClearFilterComboBox();
            _itemCounter = 0;
            _needShowList = true;
            ShowItemList(false);
            ItemList.ClearSort();
            ItemList.FillListWithGetted();
            // When nothing was already cached for the node, the "getting items" overlay stays in
            // front until items arrive.
            if (ItemList.ListItemsNonFilter.Count == 0)
            {
                ItemList.SendToBack();
                ItemList.Visible = false;
                pGettingItems.BringToFront();
            }
        }

        /// <summary>
        /// Answers only queries addressed to this owner or unaddressed; unknown commands and
        /// exceptions return null.
        /// </summary>
        public override object Query(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                if (!string.IsNullOrEmpty(toElement))
                {
                    if (ControlOwned.ToString() != toElement)
                    {
                        return null;
                    }
                }
                switch (command)
                {
                    case UGCommand.GetItemListFocus:
                        return _itemListIsFocused;
                    case UGCommand.GetFocusedItem:
                        return ItemList.FocusedItem;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "UGListControl_Query Error: " + command + " " + ex.Message +" "+ ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Centers the label in the control; e.g. Height 263 and label height 21 give Top 121.
        /// </summary>
        private void CorrectNoItemsLabelPos()
        {
            lNoItemsForPreview.Top = (Height - lNoItemsForPreview.Height) / 2;
            lNoItemsForPreview.Left = (Width - lNoItemsForPreview.Width) / 2;
        }

        private void CorrectGettingItemsLabelPos()
        {
            lGettingNodeItems.Top = (Height - lGettingNodeItems.Height) / 2;
            lGettingNodeItems.Left = (Width - lGettingNodeItems.Width) / 2;
        }

        /// <summary>
        /// Метод, вызываемый родительским контейнером при нажатии в нем клавиши.
        /// </summary>
        /// <param name="keyPressed">Нажатая клавиша.</param>
        public void OnFilterChanged(Keys keyPressed)
        {
            if (ItemList.Visible && ItemList.Focused &&
                ((keyPressed >= Keys.D0 && keyPressed <= Keys.Z) || keyPressed == Keys.Back ||
                 (keyPressed >= Keys.NumPad0 && keyPressed <= Keys.Divide) ||
                 (keyPressed >= Keys.Oem1 && keyPressed <= Keys.Oem102)))
            {
                if (!FilterPanel.Visible)
                {
                    FilterPanel.BringToFront();
                    filterToggleButton.BringToFront();
                    ChangeFilterVisibility(true);
                }
                ChangeFilterButtonText(true);
                ItemList.FilterActive = true;
                ActiveControl = FilterPanel.FilterText;
            }
        }

        /// <summary>
        /// Does nothing while the list is hidden or the panel already shown. Filtering is switched
        /// on only if the filter button was last left in the "on" state.
        /// </summary>
        public void ShowFilterPanel()
        {
            if (!ItemList.Visible || FilterPanel.Visible)
            {
                return;
            }

            SetFilterPanelLocation();
            FilterPanel.BringToFront();
            filterToggleButton.BringToFront();
            ChangeFilterVisibility(true);
            ActiveControl = FilterPanel.FilterText;

            if (_filterButtonState)
            {
                ItemList.FilterActive = true;
            }

        }

        private void FilterButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Toggles filtering, updates the button text and the remembered state, then
                // re-runs the filter either way.
                ItemList.FilterActive = !ItemList.FilterActive;
                ChangeFilterButtonText(ItemList.FilterActive);
                ItemList.OnFilterChanged();
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "FilterButton_Click Error: " + ex.Message +" "+ ex.StackTrace);
            }

        }

        private void FilterPanel_LostFocus(object sender, EventArgs e)
        {
        }

        private void FilterText_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // The list compares against lowercased text; with filtering off the text is kept
                // and the list only repaints, so matches can be highlighted without hiding rows.
                ItemList.FilterText = FilterPanel.FilterText.Text.ToLower();
                if (ItemList.FilterActive)
                {
                    ItemList.OnFilterChanged();
                }
                else
                {
                    ItemList.Invalidate();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "FilterText_TextChanged Error: " + ex.Message +" "+ ex.StackTrace);
            }
            
        }

        private void FilterCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Indeterminate is ignored, so only a full check or uncheck changes the filtered
            // items; the panel's skip flag lets it set the box without triggering this.
            if (FilterPanel.SkipFilterCheckBoxCheckChange)
            {
                return;
            }
            if (FilterPanel.FilterCheckBox.CheckState == CheckState.Checked)
            {
                ItemList.CheckAllFilteredItems(true);
            }
            else if (FilterPanel.FilterCheckBox.CheckState == CheckState.Unchecked)
            {
                ItemList.CheckAllFilteredItems(false);
            }
        }

        private void ItemList_ItemCheckChanged(int state)
        {
            // The list reports the combined check state of filtered items and the panel's box is
            // updated to match.
            FilterPanel.ChangeSelectCheckBoxState(state);
        }

        /// <summary>
        /// Honors NeedClearFilter. The TextChanged handler is detached while the text is emptied,
        /// so clearing does not start a re-filter.
        /// </summary>
        private void ClearFilter()
        {
            if (!NeedClearFilter)
            {
                return;
            }

            FilterPanel.FilterText.TextChanged -= FilterText_TextChanged;
            ItemList.FilterText = string.Empty;
            FilterPanel.FilterText.Text = string.Empty;
            ItemList.CheckedFilterItemsCount = 0;
            FilterPanel.FilterText.TextChanged += FilterText_TextChanged;
        }

        /// <summary>
        /// Opening from hidden places the panel at Y = Height, just below the visible area, and the
        /// timer slides it up; the toggle then follows the animation instead of being placed here.
        /// Every call also resets the filtered column to all columns and refreshes the combo and
        /// its width.
        /// </summary>
        private void ChangeFilterVisibility(bool visible)
        {
            bool toggleButtonLocationNeedsToBeSet = true;
            if (visible && !FilterPanel.Visible)
            {
                FilterPanel.Location = new Point(FilterPanel.Location.X, Height);
                filterPanelAnimationTimer.Enabled = true;
                toggleButtonLocationNeedsToBeSet = false;
            }

            if (!visible)
            {
                filterPanelAnimationTimer.Enabled = false;
            }

            ItemList.HighlightsActivate = visible;
            FilterPanel.Visible = visible;

            FilterPanel.FilterText.Visible = visible;
            FilterPanel.FilterButton.Visible = visible;
            if (!visible)
            {
                FilterPanel.LoadingCircle.Visible = false;
            }

            InitFilterComboBox();

            CheckFilterColumnsWidth();

            ItemList.ColumnIndexFiltered = -1;

            // The select-all check box is never enabled on the Destination list; elsewhere it
            // needs a first item that has a check box, so an empty list disables it.
            FilterPanel.FilterCheckBox.Enabled = ControlOwned == ControlOwned.Destination ? false : ItemList.ListItems.Count > 0 && ItemList.ListItems[0].HasCheckBox;

            filterToggleButton.ToggleState = visible;

            if (toggleButtonLocationNeedsToBeSet)
            {
                SetToggleButtonLocation();
            }
        }
        
        /// <summary>
        /// Each tick moves the panel up 12 px, clamped at its resting Y; the toggle moves only
        /// upward. From Y 263 to 227 the panel passes 251 and 239, and the timer stops on reaching
        /// 227.
        /// </summary>
        void filterPanelAnimationTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                int newHeight = Math.Max(FilterPanel.Location.Y - IncrementHeightPerTick, FilterPanelLocationY);
                FilterPanel.Location = new Point(FilterPanel.Location.X, newHeight);
                FilterPanel.Invalidate();
                int newTogglePos = VisibleFilterToggleButtonLocationY;
                if (newTogglePos < filterToggleButton.Location.Y)
                {
                    filterToggleButton.Location = new Point(filterToggleButton.Location.X, newTogglePos);
                }
                filterToggleButton.Invalidate();
                if (newHeight == FilterPanelLocationY)
                {
                    filterPanelAnimationTimer.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "filterPanelAnimationTimer_Tick Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Built once while the combo is empty and the list has columns. Entry 0 is "all";
        /// _columnIndex maps combo entry N to list column _columnIndex[N-1]. Columns 0 icon, 1
        /// name, 2 date give [All, name, date] and [1, 2].
        /// </summary>
        private void InitFilterComboBox()
        {
            if (FilterPanel.FilterColumns.Items.Count > 0 || ItemList.ListColumns.Count == 0)
            {
                return;
            }

            _columnIndex.Clear();
            FilterPanel.FilterColumns.Items.Add(FilterPanel.AllText);

            for (int i = 0; i < ItemList.ListColumns.Count; ++i)
            {
                if (ItemList.ListColumns[i].HasText && !ItemList.ListColumns[i].HasIcon)
                {
                    _columns.Add(
                        new Column
                                {
                                    Name = ItemList.Columns[i].Name,
                                    Number = i
                                });
                    FilterPanel.FilterColumns.Items.Add(ItemList.Columns[i].Name);
                    _columnIndex.Add(i);
                }
            }

            FilterPanel.FilterColumnsText = FilterPanel.AllText;
        }

        /// <summary>
        /// Emptied on each node switch so the next InitFilterComboBox rebuilds it from the new
        /// columns; marshalled because node switches can come from other threads.
        /// </summary>
        private void ClearFilterComboBox()
        {
            try
            {
                MethodInvoker mi = () => FilterPanel.FilterColumns.Items.Clear();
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
                Log(LogType.FileOnly, "ClearFilterComboBox Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// A negative selection is ignored; entry 0 filters on all columns (-1), others map through
        /// _columnIndex, e.g. entry 2 gives _columnIndex[1].
        /// </summary>
        void FilterColumns_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (FilterPanel.FilterColumns.SelectedIndex < 0)
            {
                return;
            }

            if (FilterPanel.FilterColumns.SelectedIndex > 0)
            {
                ItemList.ColumnIndexFiltered = _columnIndex[FilterPanel.FilterColumns.SelectedIndex - 1];
            }
            else
            {
                ItemList.ColumnIndexFiltered = -1;
            }
            ItemList.CurrentFilter = string.Empty;

            // The chosen text is copied to FilterColumnsText and the selection reset to -1, so
            // choosing the same entry again still commits.
            FilterPanel.FilterColumnsText = FilterPanel.FilterColumns.Text;
            FilterPanel.FilterColumns.SelectedIndex = -1;

            if (ItemList.FilterActive)
            {
                ItemList.OnFilterChanged();
                ItemList.Invalidate();
            }
        }

        #region Закрытие панели
        /// <summary>
        /// Escape closes and clears the filter. Up or Down while focus is outside the list and the
        /// column combo moves the list selection and returns focus to where it was, so the user can
        /// step rows while typing a filter. Alt+Q and Alt+C focus the text box and combo.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            try
            {
                if (keyData == Keys.Escape)
                {
                    CloseAndClearFilterPanel();
                    return true;
                }

                if ((keyData == Keys.Down || keyData == Keys.Up) &&
                    !ItemList.Focused && !FilterPanel.FilterColumns.Focused)
                {
                    _keyPressed = true;
                    int index = 1;
                    if (keyData == Keys.Up)
                    {
                        index = -1;
                    }
                    Control temp = ActiveControl;
                    ItemList.SelectNextItem(index);

                    if (temp != null)
                    {
                        temp.Focus();
                    }
                    _keyPressed = false;
                    return true;
                }

                if (keyData == (Keys.Alt | Keys.Q))
                {
                    FilterPanel.FilterText.Focus();
                    return true;
                }

                if (keyData == (Keys.Alt | Keys.C))
                {
                    FilterPanel.FilterColumns.Focus();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "ProcessCmdKey Error: " + ex.Message +" "+ ex.StackTrace);
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The panel's close button behaves like Escape.
        /// </summary>
        private void btCloseFilter_Click(object sender, EventArgs e)
        {
            try
            {
                Log(LogType.Verbose, "FilterClose");
                CloseAndClearFilterPanel();
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "btCloseFilter_Click Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// Filtering is switched off and re-run before the text is emptied, so the resulting
        /// TextChanged only repaints. Pass false to leave focus where it is.
        /// </summary>
        public void CloseAndClearFilterPanel(bool activate = true)
        {
            if (ItemList.FilterActive)
            {
                ItemList.FilterActive = false;
                ItemList.OnFilterChanged();
            }
            FilterPanel.FilterText.Text = string.Empty;
            ChangeFilterVisibility(false);
            if (activate)
            {
                ActiveControl = ItemList;
            }
        }
        #endregion

        #region Удаление элементов
        /// <summary>
        /// The context-menu delete runs the same removal as the Delete key.
        /// </summary>
        private void removeItemToolStripMenuItem_Click(object sender, EventArgs e)
        {
            InitRemoveItemsThread();
        }

        private void InitRemoveItemsThread()
        {
            // Removal runs off the UI thread, since each deletion waits on the injector; the
            // thread is made STA before Start.
            Thread updateThread = new Thread(RemoveItems)
                                      {Name = "RemoveItems"};
            updateThread.SetApartmentState(ApartmentState.STA);
            updateThread.Start();
        }

        /// <summary>
        /// Runs on its own STA thread, started by InitRemoveItemsThread. Only the selection
        /// snapshot and each row's removal from the lists are marshalled to the UI thread.
        /// </summary>
        private void RemoveItems()
        {
            List<int> selectedIndexes;
            try
            {
                selectedIndexes = new List<int>();
                MethodInvoker mi = () =>
                                       {
                                           int[] selected = new int[ItemList.SelectedIndices.Count];
                                           ItemList.SelectedIndices.CopyTo(selected, 0);
                                           selectedIndexes = new List<int>(selected);
                                       };
                if (InvokeRequired)
                {
                    Invoke(mi);
                }
                else
                {
                    mi();
                }
                // Each removal shifts later rows down by one, so the offset counts deletions so
                // far. With selected indices in ascending order, [2, 5] removes row 2, then the
                // item that was at 5 from row 4.
                int existItemCount = 0;
                foreach (int index in selectedIndexes)
                {
                    // An index past the end after earlier removals is skipped.
                    if (ItemList.ListItems.Count > index - existItemCount)
                    {
                        if (RemoveItem(ItemList.ListItems[index - existItemCount]))
                        {
                            existItemCount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "RemoveItems Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns true only when the injector deletes the item. RemoveItems advances its index
        /// offset on every true. A declined deletion or an exception returns false.
        /// </summary>
        private bool RemoveItem(UGListItem item)
        {
            try
            {
                ObjId itemId = item.ItemInfo.Description.obj_id;
                //если элемент ExportMode или не создан - нельзя удалить
                if (mPublisher.GetInjector(item.ItemInfo.ObjectSource).DeleteItem(itemId))
                {
                    // When the last row is being deleted the whole list control is hidden.
                    if (ItemList.ListItems.Count <= 1)
                    {
                        mPublisher.Notify(UGCommand.HideCtrl, "UGListControl",
                                          ControlOwned.ToString());
                    }
                    mPublisher.Notify(UGCommand.HideCtrl, "UGPreviewTab", ControlOwned.ToString());

                    //сбросить значение в кеше, чтобы при генерации списка оно не восстанавливалось в UGList.CacheItemsChecking
                    ItemList.RemoveItemFromHashTable(item);
                    // Rows are removed from both the filtered and unfiltered collections on the UI
                    // thread, and the virtual size shrinks to match.
                    MethodInvoker mi = () =>
                                           {
                                               ItemList.ListItems.Remove(item);
                                               ItemList.ListItemsNonFilter.Remove(item);
                                               ItemList.SetVirtualListSize(ItemList.ListItems.Count);
                                               ItemList.Invalidate();
                                           };
                    if (InvokeRequired)
                    {
                        Invoke(mi);
                    }
                    else
                    {
                        mi();
                    }
                    // The tree on the Destination side is told to drop the same item under the
                    // current node's obj_id.
                    IdSubId idSubId = new IdSubId(itemId.Id, itemId.SubId);
                    UGTreeControl.RemoveItemStruct removeItemStruct =
                        new UGTreeControl.RemoveItemStruct(ItemList.CurrentNode.NodeInfo.Description.obj_id,
                                                           idSubId);
                    mPublisher.Notify(UGCommand.RemoveItem,
                                      removeItemStruct, ControlOwned.Destination.ToString());
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "RemoveItem Error: " + ex.Message +" "+ ex.StackTrace);
                return false;
            }
            return true;
        }
        #endregion

        #region Контекстное меню
        /// <summary>
        /// Right-click only. On the Destination list, when the selection can be removed and the
        /// click is inside the focused row, the delete menu opens; otherwise the row under the
        /// cursor gets the search menu if the SQL conditions hold.
        /// </summary>
        private void ItemList_MouseClick(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.Button == MouseButtons.Right)
                {
                    if (ControlOwned == ControlOwned.Destination && CanRemove())
                    {
                        if (((UGListItem) ItemList.FocusedItem).Bounds.Contains(e.Location))
                        {
                            InjectionContextMenu.Show(Cursor.Position);
                            return;
                        }
                    }

                    //если клик правой кнопкой м. над контекстным элементом списка, показать контекстное меню для сурценого списка
                    _contextMenuItem = (UGListItem) ItemList.GetItemAt(e.X, e.Y);
                    // _contextMenuItem keeps the row for the menu handlers, which run after this
                    // method returns.
                    if (_contextMenuItem != null && ((ControlOwned >= 0 && UGController.IsSqlDllInited) || _contextMenuItem.ItemInfo.ObjectSource == ObjectSourcesTypes.SqlSearch))
                    {
                        ConstructSearchContextMenu();
                        SearchContextMenu.Show(Cursor.Position);
                    }

                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "MouseClick Error: " + ex.Message +" "+ ex.StackTrace);
            }

        }

        /// <summary>
        /// The menu is rebuilt on every open: copy and show SQL for any row; on a Source list
        /// showing a table, also similar-data search and one related-search entry per foreign key,
        /// e.g. "Search for data related to {fields}", with the matching key list in Tag.
        /// </summary>
        private void ConstructSearchContextMenu()
        {
            SearchContextMenu.Items.Clear();
            //общие пункты - скопировать sql + показать sql
            SearchContextMenu.Items.Add(copySqlScriptToolStripMenuItem);
            SearchContextMenu.Items.Add(showSqlScriptToolStripMenuItem);
            //если это исходный список и текущий список отображает таблицу, также нужно добавить пункт поиска похожих данных
            if (ControlOwned == ControlOwned.Source && UGTree.NodeIsTable(ItemList.CurrentNode))
            {
                SearchContextMenu.Items.Add(searchForSimilarDataToolStripMenuItem);
                foreach (var foreignKey in mPublisher.SqlController.DifferentFKeys)
                {
                    var sameKeys = mPublisher.SqlController.GetSameKeys(foreignKey);
                    var item = new ToolStripMenuItem(string.Format(_relatedSearchText, UGSqlRelatedSearchControl.GetFieldsString(foreignKey.Fields)))
                                   {
                                       Tag = sameKeys
                                   };
                    item.Click += relatedSearchMenuItem_Click;
                    SearchContextMenu.Items.Add(item);
                }
            }
        }
        
        /// <summary>
        /// The key list stored in Tag and the right-clicked row define the related search the
        /// publisher opens.
        /// </summary>
        void relatedSearchMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                UGSqlRelatedSearchControl.SpecificRelatedSearchParams para =
                    new UGSqlRelatedSearchControl.SpecificRelatedSearchParams((List<SqlSearchController.ForeignKey>)((ToolStripMenuItem)sender).Tag, _contextMenuItem.ItemInfo);
                mPublisher.Notify(UGCommand.ShowSpecificAdvancedSearch, para, "");
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "relatedSearchMenuItem_Click Error: " + ex.Message +" "+ ex.StackTrace);
            }

        }

        //можно надаить пункт удаления из визарда
        private bool CanRemove()
        {
            if (ItemList.SelectedIndices.Count == 0)
            {
                return false;
            }
            ObjId mailboxId = mPublisher.GetMailboxIdFromNode(ItemList.CurrentNode);
            if (mPublisher.CreatedObjectsIdsList.ContainsKey(mailboxId))
            {
                foreach (int index in ItemList.SelectedIndices)
                {
                    if (!mPublisher.CreatedObjectsIdsList[mailboxId].Contains(ItemList.ListItems[index].ItemInfo.Description.obj_id))
                    {
                        return false;
                    }
                }
            }
            else return false;
            return true;
        }

        /// <summary>
        /// Delete removes items only while the list itself has focus.
        /// </summary>
        private void RemoveSelectedItems()
        {
            if (ItemList.Focused && CanRemove())
            {
                InitRemoveItemsThread();
            }
        }
        #endregion

        #region Обработка нажатия клавиш
        private void ItemList_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Delete)
                {
                    RemoveSelectedItems();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "KeyDown Error: " + ex.Message +" "+ ex.StackTrace);
            }

        }
        #endregion

        /// <summary>
        /// Change FilterPanel and FilterButton according to ItemList size
        /// (it has to be visible and change layout because of ScrollBars size)
        /// </summary>
        private void ResizeFilterPanel()
        {
            try
            {
                //возьмем ширину списка, а если список полный, то наша ширина минус ширина полос прокруток
                bool isVerticalScrollBarVisible =
                    ItemList.VisibleScrollbars == ScrollBars.Both || ItemList.VisibleScrollbars == ScrollBars.Vertical;
                int visibleWidth = filterToggleButton.Location.X - FilterPanel.Location.X -
                                   (isVerticalScrollBarVisible ? SystemInformation.VerticalScrollBarWidth : 0);

                if (FilterPanel.FilterPanelFullWidth <= visibleWidth)
                {
                    FilterPanel.SetLinesCount(1);
                }
                else if (FilterPanel.FilterPanelTwoLinesWidth <= visibleWidth)
                {
                    FilterPanel.SetLinesCount(2);
                }
                else
                {
                    FilterPanel.SetLinesCount(4);
                }

                SetFilterPanelSize();

                SetFilterPanelLocation();
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "ResizeFilterPanel Error: " + ex.Message +" "+ ex.StackTrace);
            }

        }

        /// <summary>
        /// Width is normally the control's width minus the panel's X, but with a parent it is the
        /// parent's width; with a vertical scrollbar the system horizontal-scrollbar height is
        /// subtracted, e.g. 629 becomes 612 with 17.
        /// </summary>
        private void SetFilterPanelSize()
        {
            int width = Width - FilterPanel.Location.X;

            //если установленный родитель - рассчитываем на "двойного" - пусть ширина компонента будет равна родительскоу, а не нашей
            if (Parent != null)
            {
                width = Parent.Width;
            }
            if (ItemList.VisibleScrollbars == ScrollBars.Both || ItemList.VisibleScrollbars == ScrollBars.Vertical)
            {
                width -= SystemInformation.HorizontalScrollBarHeight;
            }
            FilterPanel.Size = new Size(width, FilterPanel.Height);
        }
        
        private void CheckFilterColumnsWidth()
        {
            // The combo only grows, to the measured "where" text plus the widest entry; a wider
            // combo may no longer fit, so the panel's line count is recomputed.
            using (Graphics g = FilterPanel.FilterColumns.CreateGraphics())
            {
                int newWidth = (int) g.MeasureString(FilterPanel.WhereText, FilterPanel.FilterColumns.Font).Width +
                               FilterPanel.GetMaxFilterItemsWidth();
                if (FilterPanel.FilterColumns.Width < newWidth)
                {
                    FilterPanel.FilterColumns.Width = newWidth;
                    ResizeFilterPanel();
                }
            }
        }

        private void ItemList_FilterItemCheckEnableChange(bool e)
        {
            try
            {
                // The list reports whether filtered items can be checked; the Destination list
                // keeps the box disabled regardless.
                FilterPanel.FilterCheckBox.Enabled = e && ControlOwned != ControlOwned.Destination;
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "ItemList_FilterItemCheckEnableChange Error: " + ex.Message +" "+ ex.StackTrace);
            }

        }

        private void ChangeFilterButtonText(bool state)
        {
            try
            {
                // The remembered state is what ShowFilterPanel uses to decide whether reopening
                // the panel also restarts filtering.
                FilterPanel.FilterButton.Text = state ? ItemsFilter.FilterOn : ItemsFilter.FilterOff;
                _filterButtonState = state;
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "ChangeFilterButtonText Error: " + ex.Message +" "+ ex.StackTrace);
            }

        }

        private void filterToggleButton_StateChanged(object sender, EventArgs e)
        {
            try
            {
                // Opening goes through ShowFilterPanel and its guards; closing also clears the
                // text and disables filtering.
                if (filterToggleButton.ToggleState)
                {
                    ShowFilterPanel();
                }
                else
                {
                    CloseAndClearFilterPanel();
                }
                SetToggleButtonLocation();
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "filterToggleButton_StateChanged Error: " + ex.Message +" "+ ex.StackTrace);
            }

        }

        private void SetToggleButtonLocation()
        {
            try
            {
                // Bottom-right corner with a 3-px margin, moved clear of visible scrollbars; e.g.
                // a 623x263 list and a 16-px button give (604, 244), or X 587 with a 17-px
                // vertical scrollbar. While the filter panel shows, Y follows the filter text box
                // instead.
                int togglePosX = ItemList.Width - filterToggleButton.Width - 3;
                int togglePosY = ItemList.Height - filterToggleButton.Height - 3;
                if (ItemList.VisibleScrollbars == ScrollBars.Both || ItemList.VisibleScrollbars == ScrollBars.Vertical)
                {
                    togglePosX -= SystemInformation.VerticalScrollBarWidth;
                }
                if (ItemList.VisibleScrollbars == ScrollBars.Both || ItemList.VisibleScrollbars == ScrollBars.Horizontal)
                {
                    togglePosY -= SystemInformation.HorizontalScrollBarHeight;
                }
                if (FilterPanel.Visible)
                {
                    togglePosY = VisibleFilterToggleButtonLocationY;
                }

                filterToggleButton.Location = new Point(togglePosX, togglePosY);
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "SetToggleButtonLocation Error: " + ex.Message +" "+ ex.StackTrace);
            }

        }

        private void ItemList_Scroll(object sender, ScrollEventArgs e)
        {
            try
            {
                filterToggleButton.Invalidate();
                // The list decides from its scroll position whether the next portion is due; the
                // request itself is de-duplicated in GetItemsNextPage.
                if (ItemList.NeedLoadNextPage())
                {
                    GetItemsNextPage(true);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "ItemList_Scroll Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }
        
        private void GetItemsNextPage(bool showLoadingPanel)
        {
            // Only portion-loaded sources with a next page, and only one request at a time;
            // _pageRequested stays set until OnItemPageRead receives the page.
            if (ItemList.CurrentNode != null && UGController.DynamicallyLoadItemsInPortionMode(ItemList.CurrentNode.NodeInfo.ObjectSource) && ItemList.CurrentNode.HasNextPage && !_pageRequested)
            {
                _pageRequested = true;
                if (showLoadingPanel)
                {
                    ItemList.ShowLoadingPanel();
                }
                mPublisher.GetItemsNextPage(ItemList.CurrentNodeId, ItemList.CurrentNode.NodeInfo.ObjectSource);
            }
        }

        private void ItemList_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                //для перерисовки кнопки переключения панели оториброжения дополнительных параметров фильтрации
                filterToggleButton.Invalidate();
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "ItemList_SelectedIndexChanged Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /// <summary>
        /// Registers every descendant with the container base, except that FilterPanel's own
        /// children are not walked into.
        /// </summary>
        private void AddControls(Control.ControlCollection ctrls)
        {
            foreach (Control ctrl in ctrls)
            {
                AddSingleControl(ctrl);
                if(ctrl != FilterPanel)
                    AddControls(ctrl.Controls);
            }
        }

        private void searchForSimilarDataToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Sends the right-clicked row's item info to open the advanced search.
                mPublisher.Notify(UGCommand.ShowSpecificAdvancedSearch, _contextMenuItem.ItemInfo, "");
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "searchForSimilarDataToolStripMenuItem_Click Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        private void copySqlScriptToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Marks the row's id in the publisher before requesting its data item, so the
                // arriving item can be matched to the copy request.
                mPublisher.CopyItemPreviewToClipboard = _contextMenuItem.ItemInfo.Description.obj_id;
                mPublisher.GetDataItem(_contextMenuItem.ItemInfo.Description.obj_id,
                                       _contextMenuItem.ItemInfo.ObjectSource);
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "copySqlScriptToolStripMenuItem_Click Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        private void showSqlScriptToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Registers this workspace for the list preview before the row's preview is
                // requested.
                UGPreviewTab.AddShowListPreviewForWorkspace(WorkspaceId, true);            
                ItemList.RequestItemPreview(_contextMenuItem.ItemInfo, true);
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "showSqlScriptToolStripMenuItem_Click Error: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the menus and timer owned by components, then the base.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The 14 ms timer interval set here is replaced in the constructor. Children are added
        /// FilterPanel first and pNoItems last, which sets their starting z-order.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ItemList = new UGList();
            lNoItemsForPreview = new Label();
            pNoItems = new Panel();
            pGettingItems = new Panel();
            lGettingNodeItems = new Label();
            filterToggleButton = new TranspControl.TransparentToggleButton();
            FilterPanel = new orui_classic.src.WELVATOR.UserControls.FilterPanel();
            InjectionContextMenu = new ContextMenuStrip(components);
            removeItemToolStripMenuItem = new ToolStripMenuItem();
            filterPanelAnimationTimer = new System.Windows.Forms.Timer(components);
            SearchContextMenu = new ContextMenuStrip(components);
            copySqlScriptToolStripMenuItem = new ToolStripMenuItem();
            showSqlScriptToolStripMenuItem = new ToolStripMenuItem();
            searchForSimilarDataToolStripMenuItem = new ToolStripMenuItem();
            pNoItems.SuspendLayout();
            pGettingItems.SuspendLayout();
            InjectionContextMenu.SuspendLayout();
            SearchContextMenu.SuspendLayout();
            SuspendLayout();
            // 
            // ItemList
            // 
            ItemList.ActiveSortColumn = -1;
            ItemList.AllowColumnReorder = true;
            ItemList.AutoArrange = false;
            ItemList.BorderStyle = BorderStyle.None;
            ItemList.CheckBoxes = true;
            ItemList.CurrentNode = null;
            ItemList.Dock = DockStyle.Fill;
            ItemList.FullRowSelect = true;
            ItemList.GridLines = true;
            ItemList.HideSelection = false;
            ItemList.Location = new Point(2, 0);
            ItemList.Name = "ItemList";
            ItemList.NeedRefreshPreview = false;
            ItemList.OwnerDraw = true;
            ItemList.ShowItemToolTips = true;
            ItemList.Size = new Size(623, 263);
            ItemList.Sorting = SortOrder.Ascending;
            ItemList.TabIndex = 0;
            ItemList.UseCompatibleStateImageBehavior = false;
            ItemList.View = View.Details;
            ItemList.VirtualMode = true;
            ItemList.Scroll += ItemList_Scroll;
            ItemList.SelectedIndexChanged += ItemList_SelectedIndexChanged;
            // 
            // lNoItemsForPreview
            // 
            lNoItemsForPreview.Dock = DockStyle.Fill;
            lNoItemsForPreview.Location = new Point(0, 0);
            lNoItemsForPreview.Name = "lNoItemsForPreview";
            lNoItemsForPreview.Size = new Size(623, 263);
            lNoItemsForPreview.TabIndex = 1;
            lNoItemsForPreview.Text = "There are no items for this object";
            lNoItemsForPreview.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // pNoItems
            // 
            pNoItems.BackColor = SystemColors.Window;
            pNoItems.Controls.Add(lNoItemsForPreview);
            pNoItems.Dock = DockStyle.Fill;
            pNoItems.Location = new Point(2, 0);
            pNoItems.Name = "pNoItems";
            pNoItems.Size = new Size(623, 263);
            pNoItems.TabIndex = 2;
            // 
            // pGettingItems
            // 
            pGettingItems.BackColor = SystemColors.Window;
            pGettingItems.Controls.Add(lGettingNodeItems);
            pGettingItems.Dock = DockStyle.Fill;
            pGettingItems.Location = new Point(2, 0);
            pGettingItems.Name = "pGettingItems";
            pGettingItems.Size = new Size(623, 263);
            pGettingItems.TabIndex = 3;
            // 
            // lGettingNodeItems
            // 
            lGettingNodeItems.Dock = DockStyle.Fill;
            lGettingNodeItems.Location = new Point(0, 0);
            lGettingNodeItems.Name = "lGettingNodeItems";
            lGettingNodeItems.Size = new Size(623, 263);
            lGettingNodeItems.TabIndex = 1;
            lGettingNodeItems.Text = "Populating list...";
            lGettingNodeItems.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // filterToggleButton
            // 
            filterToggleButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            filterToggleButton.BackColor = Color.Transparent;
            filterToggleButton.BackImage = null;
            filterToggleButton.FillColor = Color.Transparent;
            filterToggleButton.ForeColor = Color.Transparent;
            filterToggleButton.GlassColor = Color.Transparent;
            filterToggleButton.GlassMode = true;
            filterToggleButton.LineWidth = 2;
            filterToggleButton.Location = new Point(600, 237);
            filterToggleButton.Name = "filterToggleButton";
            filterToggleButton.Opacity = 70;
            filterToggleButton.Size = new Size(16, 16);
            filterToggleButton.TabIndex = 2;
            filterToggleButton.TabStop = false;
            filterToggleButton.ToggleState = false;
            filterToggleButton.TranspKey = Color.White;
            filterToggleButton.StateChanged += filterToggleButton_StateChanged;
            // 
            // FilterPanel
            // 
            FilterPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            FilterPanel.BackColor = SystemColors.Control;
            FilterPanel.Location = new Point(3, 226);
            FilterPanel.Name = "FilterPanel";
            FilterPanel.Size = new Size(592, 36);
            FilterPanel.TabIndex = 2;
            FilterPanel.Visible = false;
            // 
            // InjectionContextMenu
            // 
            InjectionContextMenu.Items.AddRange(new ToolStripItem[] { removeItemToolStripMenuItem });
            InjectionContextMenu.Name = "InjectionContextMenu";
            InjectionContextMenu.Size = new Size(108, 26);
            // 
            // removeItemToolStripMenuItem
            // 
            removeItemToolStripMenuItem.Name = "removeItemToolStripMenuItem";
            removeItemToolStripMenuItem.Size = new Size(107, 22);
            removeItemToolStripMenuItem.Text = "Delete";
            removeItemToolStripMenuItem.Click += removeItemToolStripMenuItem_Click;
            // 
            // filterPanelAnimationTimer
            // 
            filterPanelAnimationTimer.Interval = 14;
            filterPanelAnimationTimer.Tick += filterPanelAnimationTimer_Tick;
            // 
            // SearchContextMenu
            // 
            SearchContextMenu.Items.AddRange(new ToolStripItem[] { copySqlScriptToolStripMenuItem, showSqlScriptToolStripMenuItem, searchForSimilarDataToolStripMenuItem });
            SearchContextMenu.Name = "SearchContextMenu";
            SearchContextMenu.Size = new Size(220, 114);
            // 
            // copySqlScriptToolStripMenuItem
            // 
            copySqlScriptToolStripMenuItem.Name = "copySqlScriptToolStripMenuItem";
            copySqlScriptToolStripMenuItem.Size = new Size(219, 22);
            copySqlScriptToolStripMenuItem.Text = "Copy sql script to clipboard";
            copySqlScriptToolStripMenuItem.Click += copySqlScriptToolStripMenuItem_Click;
            // 
            // showSqlScriptToolStripMenuItem
            // 
            showSqlScriptToolStripMenuItem.Name = "showSqlScriptToolStripMenuItem";
            showSqlScriptToolStripMenuItem.Size = new Size(219, 22);
            showSqlScriptToolStripMenuItem.Text = "Show sql script";
            showSqlScriptToolStripMenuItem.Click += showSqlScriptToolStripMenuItem_Click;
            // 
            // searchForSimilarDataToolStripMenuItem
            // 
            searchForSimilarDataToolStripMenuItem.Name = "searchForSimilarDataToolStripMenuItem";
            searchForSimilarDataToolStripMenuItem.Size = new Size(219, 22);
            searchForSimilarDataToolStripMenuItem.Text = "Search for similar data";
            searchForSimilarDataToolStripMenuItem.Click += searchForSimilarDataToolStripMenuItem_Click;
            // 
            // UGListControl
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = SystemColors.Control;
            Controls.Add(FilterPanel);
            Controls.Add(filterToggleButton);
            Controls.Add(ItemList);
            Controls.Add(pGettingItems);
            Controls.Add(pNoItems);
            Name = "UGListControl";
            Padding = new Padding(2, 0, 4, 0);
            Size = new Size(629, 263);
            pNoItems.ResumeLayout(false);
            pGettingItems.ResumeLayout(false);
            InjectionContextMenu.ResumeLayout(false);
            SearchContextMenu.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Name and list-column number of a filterable column, as collected by InitFilterComboBox.
        /// </summary>
        private struct Column
        {
            public string Name;
            public int Number;
        }

        /// <summary>Check state of a tree node, as its state image index.</summary>
        private enum ItemCheckState
        {
            Unchecked = 0,
            Checked = 1,
            CheckStateIndeterminate = 2
        }
    }
}
