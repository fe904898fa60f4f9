/*
 * Hosts a tree, an item list, a preview tab and a page navigation bar in nested splitters, and
 * wires them to the shared publisher under the name given by ControlOwned. Notifications, queries
 * and page reads carry that name as toElement: an empty one reaches every workspace, and a
 * different one is ignored. Item pages read by the publisher show or hide page navigation and send
 * item counts back through the publisher, with every step run on the control's thread through
 * Invoke. SetControlOwned must give every child the same owner, since that name is how messages
 * find them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AsyncClient;
using AsyncClient.DataTypes.Full;
using Control = System.Windows.Forms.Control;
using LordaRio.ServiceClasses;
using LordaRio.UI.Controls;
using LordaRio.Resources;

namespace LordaRio.UI.UserControls
{
    public partial class UGWorkspace : UGContainer
    {
        #region [01] Public Properties
        public int Id;
        public PageNavigationControl PageNavigationControl
        {
            get { return pageNavigationControl; }
        }

        public UGPreviewTab PreviewTab
        {
            get { return ugPreviewTab; }
        }

        public SplitContainer PreviewSplitter
        {
            get { return splitPreview; }
        }

        public UGListControl ListControl
        {
            get { return ugListControl; }
        }

        public SplitContainer TreeSplitter
        {
            get { return splitTree; }
        }

        public UGTreeControl TreeControl
        {
            get { return ugTreeControl; }
        }

        private FindQuery _searchQuery;
        public FindQuery SearchQuery
        {
            get { return _searchQuery; }
            set { _searchQuery = value; }
        }


        public string LastUserSearchQueryString;
        public FindQuery LastUserSearchQuery;

        public int TotalItemsCount { get; set; }
        public int ViewedItemsCount { get; set; }

        /// <summary>
        /// ReleaseSearchEntries sets this to null when WorkspaceId is positive, so code reading it
        /// after disposal must allow for null.
        /// </summary>
        public SearchFormSettings SearchFormControlsSettings = new SearchFormSettings();

        /// <summary>Whether the tools for a connected source are on (export mode).</summary>
        public bool ToolboxEnabled { get; set; }

        /// <summary>True while the workspace shows an opened source.</summary>
        public bool IsSourceConnected
        {
            get { return TreeControl.GetRootItem() != null; }
        }

        #endregion


        #region [02] Public Methods

        public UGWorkspace()
        {
            InitializeComponent();
            // Starts at -1 before any page has been read.
            TotalItemsCount = -1;
            // Colors and DPI offsets are applied after InitializeComponent because they overwrite
            // the designer's colors, locations and sizes.
            SetColors();
            SetScalingOptions();
            // Mono lays out no hidden anchored control while its pane resizes, and the window's font
            // change then anchors the list, hidden until it has items, at the size it kept: it takes
            // its margins to the pane again when it is shown.
            Size listMargin = splitPreview.Panel1.ClientSize - ugListControl.Size;
            // The margin is measured after SetScalingOptions, so any DPI offsets are kept in it.
            // With the designer sizes at 96 DPI, Panel1 is 668 by 395 and the list is 675 by 396,
            // giving a margin of (-7, -1): each time the list is shown it becomes 7 pixels wider
            // and 1 taller than the pane.
            ugListControl.VisibleChanged += (s, e) =>
            {
                if (ugListControl.Visible) ugListControl.Size = splitPreview.Panel1.ClientSize - listMargin;
            };

            PreviewTab.GotFocus += PreviewTabOnGotFocus;
            // Tracks which child last took focus so FocusedLastControl can return to it.
            InitFocusEvents();

            // Disposed is raised from base.Dispose, so the page-read handler is removed after
            // ReleaseSearchEntries has already run.
            Disposed += UGWorkspace_Disposed;
        }

        /// <summary>
        /// Runs from Dispose, before the children are disposed. Search entries are removed only
        /// when WorkspaceId is positive, but the publisher always drops this control.
        /// </summary>
        private void ReleaseSearchEntries()
        {
            if (mPublisher == null) return;
            if (WorkspaceId > 0)
            {
                // Keys are gathered first and removed in a second pass, because standard .NET
                // collections throw InvalidOperationException when changed while a foreach
                // enumerates them.
                var keysToRemove = new List<IdSubId>();
                foreach (KeyValuePair<IdSubId, ControlOwned> entry in mPublisher.EsrSearchList)
                {
                    // An entry belongs to this workspace when its value equals its ControlOwned;
                    // entries of other workspaces stay.
                    if (entry.Value.Equals(ControlOwned)) keysToRemove.Add(entry.Key);
                }
                foreach (var key in keysToRemove)
                {
                        mPublisher.EsrSearchList.Remove(key);
                }
                SearchFormControlsSettings = null;
                
            }
            mPublisher.RemoveControls(this);
        }

        private void PreviewTabOnGotFocus(object sender, EventArgs eventArgs)
        {
            Logger.Log(LogType.Debug, "PreviewGotFocus");
        }

        private void SetColors()
        {
            BackColor = Colors.FormBackColor;
            splitTree.Panel1.BackColor = Colors.TreeBackColor;
            ugTreeControl.BackColor = Colors.TreeBackColor;
            splitPreview.Panel1.BackColor = Colors.ListBackColor;
            splitPreview.Panel2.BackColor = Colors.PreviewBackColor;
            splitTree.Panel2.BackColor = splitPreview.Panel2.BackColor;
            ugListControl.BackColor = Colors.ListBackColor;
            ugPreviewTab.BackColor = Colors.PreviewBackColor;
        }

        #endregion

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so Main and Destination always subscribe, while an
        /// owner whose enum value is above Main subscribes only once UGController.IsSqlDllInited is
        /// true. No other owner receives page events.
        /// </summary>
        protected override void InitDelegates()
        {
            if (ControlOwned == ControlOwned.Main ||
                ControlOwned == ControlOwned.Destination  ||
                ControlOwned > ControlOwned.Main && UGController.IsSqlDllInited)
            {
                mPublisher.ItemPageRead += OnItemPageRead;
            }
        }

        void UGWorkspace_Disposed(object sender, EventArgs e)
        {
            DeInitDelegates();
        }


        /// <summary>
        /// Any exception here, for instance when no publisher was set, is logged instead of thrown,
        /// so disposal goes on.
        /// </summary>
        protected void DeInitDelegates()
        {
            try
            {
                        mPublisher.ItemPageRead -= OnItemPageRead;

            }
            catch (Exception e)
            {
                Logger.Log(LogType.FileAndDebug, "UGWorkspace_DeInitDelegates Error: " + e.Message + " " + e.StackTrace);
            }
        }

       
        /// <summary>
        /// Called with each page the publisher reads; the page is handled only when toElement
        /// equals this workspace's ControlOwned name, and every call reports Done. Invoke blocks
        /// until its delegate has run on the control's thread, so the count notification is always
        /// sent before the status is set to ready.
        /// </summary>
        private QueryState OnItemPageRead(ItemPage page, String toElement)
        {
            if (toElement != ControlOwned.ToString()) return QueryState.Done;
            // An empty page hides page navigation and tells listeners there is nothing to preview.
            if (page.ItemsQnt == 0)
            {
                MethodInvoker action = delegate
                                              {
                                                  pageNavigationControl.Visible = false;
                                                  mPublisher.Notify(UGCommand.NoItemsForPreview, null,
                                                                    ControlOwned.ToString());

                                              };
                
                 Invoke(action);
            }
            else
            {
                MethodInvoker action = delegate
                                              {
                                                   // Page navigation is shown only when the source is
                                                   // not loaded dynamically in portions; in that mode
                                                   // its visibility is left as it was.
                                                   if (!UGController.DynamicallyLoadItemsInPortionMode(page.ObjectSource))
                                                   {
                                                       pageNavigationControl.Visible = true;
                                                   }
                                                  
                                                   // fire change
                                                   mPublisher.Notify(UGCommand.GotItemsForPreview, page.ItemsQnt,
                                                                     ControlOwned.ToString());
                };
                 Invoke(action);
                
            }
            // Runs for empty and non-empty pages alike, after the count notification.
            MethodInvoker readyAction = delegate
                                          {
                                              mPublisher.SetStatus(StatusMessagePriority.MP_GETITEMS,
                                                                   UGStatusBar.ReadyText);
                                          };
            Invoke(readyAction);
            return QueryState.Done;
        }

        /// <summary>
        /// A message is handled when toElement is empty or equals this workspace's ControlOwned
        /// name, for example "Main" for ControlOwned.Main; any other name returns at once. Commands
        /// not listed fall through the switch with no effect.
        /// </summary>
        public override void Notification(UGCommand command, Object obj, String toElement = "")
        {
            var wk = ControlOwned;
            if (wk.ToString() != toElement && !string.IsNullOrEmpty(toElement)) return;

            switch (command)
            {
                // Only SetPublisher is passed on to the base class.
                case UGCommand.SetPublisher:
                    {
                        base.Notification(command, obj, toElement);
                        break;
                    }
                case (UGCommand.SetSplitterInfo):
                    {
                        var splitterInfo = obj as SplitterInfo;
                        if (splitterInfo != null)
                        {
                            EmptyDel SetSlittrInfo = delegate
                            {
                                // Only the preview splitter is handled; PanelNum 1 or 2 collapses
                                // or expands that panel, and other splitters or panel numbers
                                // change nothing.
                                if (splitterInfo.Splitter == SplitterInfo.SplitterId.Preview)
                                {
                                    if (splitterInfo.PanelNum == 1)
                                    {
                                        PreviewSplitter.Panel1Collapsed = splitterInfo.Collapsed;
                                    }

                                    if (splitterInfo.PanelNum == 2)
                                    {
                                        PreviewSplitter.Panel2Collapsed = splitterInfo.Collapsed;
                                    }
                                }

                            };
                            // Runs directly when already on the control's thread, otherwise
                            // through Invoke.
                            if (InvokeRequired)
                            {
                                Invoke(SetSlittrInfo);
                            }
                            else SetSlittrInfo();
                        }
                    }
                    break;
                case UGCommand.IncreasePreviewSplitterDistance:
                    {
                        // obj must be a boxed int, and a negative value moves the splitter up.
                        // Unlike the cases around it, this one does not marshal to the control's
                        // thread.
                        var value = (int) obj;
                        PreviewSplitter.SplitterDistance += value;
                        break;
                    }
                case UGCommand.HidePageNavigation:
                    {
                        // Extends the preview splitter to the bottom of the right pane, over the
                        // space page navigation would take.
                        SetPreviewSplitterSize();
                        break;
                    }
                case UGCommand.ShowPageNavigation:
                    {
                        MethodInvoker action = () =>
                                                   {
                                                       // Leaves room for the navigation bar docked at the
                                                       // bottom: with a 745-pixel pane and the 28-pixel
                                                       // bar, the splitter gets 717.
                                                       PreviewSplitter.Height = splitTree.Panel2.Height -
                                                                                PageNavigationControl.Height;
                                                   };
                        if (InvokeRequired) Invoke(action);
                        else action();
                        break;
                    }
                case UGCommand.DisablePageNavigation:
                    {
                        MethodInvoker action = () =>
                                                   {
                                                       // Shrinks the splitter only while the bar is
                                                       // visible; a hidden bar leaves the height unchanged.
                                                       if (PageNavigationControl.Visible)
                                                       {
                                                           PreviewSplitter.Height = splitTree.Panel2.Height -
                                                                                    PageNavigationControl.Height;
                                                       }
                                                   };
                        if (InvokeRequired) Invoke(action);
                        else action();
                        break;
                    }

                // These commands are accepted but do nothing here.
                case UGCommand.ReOpenFile:
                case UGCommand.SetPageNavigationNode:
                    break;
            }
        }

        /// <summary>
        /// Answers only ListViewPanelCollapsed, returning the list pane's collapsed flag as a boxed
        /// bool; other commands, or a toElement naming another workspace, return null. Any
        /// exception is logged and also yields null.
        /// </summary>
        public override object Query(UGCommand command, Object obj, String toElement = "")
        {
            try
            {
                if (!String.IsNullOrEmpty(toElement))
                {
                    if (ControlOwned.ToString() != toElement) return null;
                }
                if (command == UGCommand.ListViewPanelCollapsed)
                    return PreviewSplitter.Panel1Collapsed;
                return null;
            }
            catch (Exception e)
            {
                Logger.Log(LogType.FileAndDebug, "UGWorkspace_Query Error: " + command + " " + e.Message + " " + e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// ControlOwned.ToString() is the address that notifications and page reads are matched
        /// against, so the workspace and each child, including the tree's NodeTree and the list's
        /// ItemList, get the same value. InitializeControlsVisibility runs last, after the
        /// navigation control has its new owner.
        /// </summary>
        public void SetControlOwned(ControlOwned ctrlOwned)
        {
            ControlOwned = ctrlOwned;
            TreeControl.ControlOwned = ControlOwned;
            TreeControl.NodeTree.ControlOwned = ControlOwned;
            ListControl.ControlOwned = ControlOwned;
            ListControl.ItemList.ControlOwned = ControlOwned;
            PreviewTab.ControlOwned = ControlOwned;
            PageNavigationControl.ControlOwned = ControlOwned;
            PageNavigationControl.InitializeControlsVisibility();
        }

        private void InfoPanel_SizeChanged(object sender, EventArgs e)
        {
            // A MaximumSize height of 0 sets no height limit, so the auto-sized label wraps its
            // text 10 pixels short of the panel width: a 968-wide panel gives a 958-pixel line.
            InfoLable.MaximumSize = new Size(InfoPanel.Size.Width - 10, 0);
        }

        /// <summary>
        /// Sets the height so the splitter reaches from its current top to the bottom of the tree
        /// splitter's right pane; with a top of 0 it fills the whole pane.
        /// </summary>
        public void SetPreviewSplitterSize()
        {
            MethodInvoker action = () =>
                                       {
                                           PreviewSplitter.Height = TreeSplitter.Panel2.Height - PreviewSplitter.Top;
                                       };
            if (InvokeRequired) Invoke(action);
            else action();
        }

        /// <summary>
        /// Adjusts the designer layout for screens not at 96 DPI; at exactly 96 neither block runs
        /// and the designer sizes stand. Above 96 the tree, list and preview are offset and
        /// enlarged by a few pixels, with a separate set of offsets at 144. Below 96 fixed offsets
        /// are used and the workspace gets a single border.
        /// </summary>
        public void SetScalingOptions()
        {
            if (Program.DpiX > 96f)
            {
                int spl11X = 2;
                int spl11Y = 4;
                int spl21X = -3;
                int spl21Y = 0;
                int spl22X = 8;
                int spl22Y = -2;
                int lvc1X = -3;
                int lvc1Y = 2;

                // At 144 DPI the tree grows by 2 by 6 instead of 2 by 4, the list moves to (-4, 1)
                // and widens by 9, and the preview tab moves to (-3, -2) and grows by 4 by 1. At
                // other DPIs above 96 the tab sits at (-2, -3) and grows by 4 by 2.
                if (Program.DpiX == 144f)
                {
                    spl11X = 2;
                    spl11Y = 6;
                    spl21X = -4;
                    spl21Y = 1;
                    spl22X = 9;
                    spl22Y = -3;
                    lvc1X = -2;
                    lvc1Y = 1;
                }

                TreeControl.Location = new Point(-1, -3);
                TreeControl.Size = new Size(TreeSplitter.Panel1.Width + spl11X, TreeSplitter.Panel1.Height + spl11Y);

                // Each pane is expanded while its child is placed, so the child is measured
                // against and fitted to a shown pane; the earlier collapsed state is then
                // restored.
                var temp11 = PreviewSplitter.Panel1Collapsed;
                PreviewSplitter.Panel1Collapsed = false;
                ListControl.Location = new Point(spl21X, spl21Y);
                ListControl.Size = new Size(PreviewSplitter.Panel1.Width + spl22X,
                                                       PreviewSplitter.Panel1.Height);
                PreviewSplitter.Panel1Collapsed = temp11;

                var temp21 = PreviewSplitter.Panel2Collapsed;
                PreviewSplitter.Panel2Collapsed = false;
                PreviewTab.Location = new Point(spl22Y, lvc1X);
                PreviewTab.Size = new Size(PreviewSplitter.Panel2.Width + 4, PreviewSplitter.Panel2.Height + lvc1Y);
                PreviewSplitter.Panel2Collapsed = temp21;
            }

            // Below 96 DPI the tree starts at (-1, -1) and grows by 1 by 2, the list sits at (-2,
            // 0) and widens by 5, and the preview tab sits at (-2, -3) and grows by 4 by 2.
            if (Program.DpiX < 96f)
            {
                BorderStyle = BorderStyle.FixedSingle;

                TreeControl.Location = new Point(-1, -1);
                TreeControl.Size = new Size(TreeSplitter.Panel1.Width + 1, TreeSplitter.Panel1.Height + 2);

                var temp11 = PreviewSplitter.Panel1Collapsed;
                PreviewSplitter.Panel1Collapsed = false;
                ListControl.Location = new Point(-2, 0);
                ListControl.Size = new Size(PreviewSplitter.Panel1.Width + 5,
                                                       PreviewSplitter.Panel1.Height);
                PreviewSplitter.Panel1Collapsed = temp11;
                
                var temp21 = PreviewSplitter.Panel2Collapsed;
                PreviewSplitter.Panel2Collapsed = false;
                PreviewTab.Location = new Point(-2, -3);
                PreviewTab.Size = new Size(PreviewSplitter.Panel2.Width + 4, PreviewSplitter.Panel2.Height + 2);
                PreviewSplitter.Panel2Collapsed = temp21;
            }

        }

        private void InitFocusEvents()
        {
            TreeControl.Enter += Control_Enter;
            ListControl.Enter += Control_Enter;
            PreviewTab.Enter += Control_Enter;
        }

        /// <summary>
        /// Null until one of the three children is first entered.
        /// </summary>
        private Control _lastFocusedControl;

        /// <summary>
        /// Records the child that received focus. For the preview tab, UGController.FocusedControl
        /// may name a control inside it, and the tab itself is kept when that returns null.
        /// </summary>
        private void Control_Enter(object sender, EventArgs e)
        {
            try
            {
                _lastFocusedControl = (Control) sender;
                if (_lastFocusedControl == PreviewTab)
                {
                    _lastFocusedControl = UGController.FocusedControl(_lastFocusedControl) ?? _lastFocusedControl;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogType.FileAndDebug,
                           "UGWorkspace_Control_Enter Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns focus to the recorded child. Before any child has been entered the field is
        /// null, and the resulting exception is logged rather than thrown.
        /// </summary>
        public void FocusedLastControl()
        {
            try
            {
                _lastFocusedControl.Focus();
            }
            catch (Exception ex)
            {
                Logger.Log(LogType.FileAndDebug,
                           "UGWorkspace_FocusedLastControl Error: " + ex.Message + " " + ex.StackTrace);
            }

        }

        /// <summary>
        /// Search form state held per workspace: the kind of search, controls keyed by string, and
        /// a tree node.
        /// </summary>
        public class SearchFormSettings
        {
            /// <summary>
            /// Values are explicit integers starting at None = 0, so a default-initialized setting
            /// reads None.
            /// </summary>
            public enum TypeOfSearch
            {
                None = 0,
                EsrMain = 1,
                SqlSimplefield = 2,
                SqlRelated = 3,
                SqlQuery = 4
            }
            public TypeOfSearch SearchType { get; set; }
            public Dictionary<string,Control> ControlsSettings { get; set; }
            public UGTreeNode SearchNode { get; set; }
        }
    }
}
