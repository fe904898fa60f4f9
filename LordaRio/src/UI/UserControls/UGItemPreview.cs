/*
 * Shows one message in a preview pane: header fields for subject, sender, date and recipients, a
 * hosted body control, an attachments grid on the right and a find panel that slides in from the
 * top. UpdateControlsPosition does the layout and ends in UpdateScrollInfo. It runs on resize, on
 * expand and collapse, when the find panel opens or closes, and when a body control is attached.
 * One outer bar, vScrollBar1, drives all three panes: it first slides HeaderPanel up out of view,
 * then hands the rest of its value to the body control, and it copies its value onto the
 * attachments grid. Skip flags stop the body, grid and outer bar from feeding scroll events back
 * to each other. Save, open, drag and close are not done here but sent to mPublisher through
 * Notify, tagged with ControlOwned so only the matching controls react.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using AsyncClient.DataTypes;
using AsyncClient.DataTypes.Full;
using Control = System.Windows.Forms.Control;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using Microsoft.API;
using Enums = AsyncClient.DataTypes.Enums;
using FileInfo = AsyncClient.DataTypes.Full.FileInfo;
using System.Text;
using AutoEllipsis;
using LordaRio.Resources;
using TAFactory.IconPack;
using SourceGrid2;
using SourceGrid2.Cells.Real;
using SourceGrid2.Cells;
using SourceGrid2.DataModels;
using SourceGrid2.VisualModels;
using orui_classic.src.WELVATOR.UserControls;
using TranspControl;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// A UGContainer whose texts are filled through the Set* methods and LoadAttachments, and whose
    /// body comes from AddBodyControl; the controller reaches it through Notification.
    /// </summary>
    public class UGItemPreview : UGContainer
    {
        private const int AnimationTimerInterval = 40;
        /// <summary>
        /// Pixels FilterPanel moves down on each animation tick. With a 34 px panel and panel1 at Y
        /// 0 it starts at -34 and moves to -22, -10 and then 2, where it is clamped, so three ticks
        /// open it.
        /// </summary>
        private const int IncrementHeightPerTick = 12;
        public const Keys HideFilterPanel = Keys.Escape;

        /// <summary>
        /// Replaced by the localized text in InitializeStrings when the constructor runs and on
        /// every ReinizializeStrings notification.
        /// </summary>
        public string ErrorTextMsg = "Error: Message body missing.";
        /// <summary>
        /// Not created by the designer: UpdateControlsPosition adds it to panel1 only after
        /// SetErrorText has given it non-empty text, places it just under the subject's old spot
        /// and then pushes the subject below it.
        /// </summary>
        private readonly TextBox tbError = new TextBox { BackColor = SystemColors.Window, BorderStyle = BorderStyle.None, 
                                                    ReadOnly = true, ForeColor = Color.Red,  TabIndex = 0};

        /// <summary>
        /// Bool value indicates max preview state
        /// </summary>
        private bool _isMaximized;

        /// <summary>
        /// Value of vertical scroll bar offset
        /// </summary>
        private readonly int _bodyPanelScrollOffset = SystemInformation.VerticalScrollBarWidth;

        /// <summary>
        /// Indicates presence of attachment of email message
        /// </summary>
        private bool _hasAttachments;  
       
        /// <summary>
        /// Actual number of attachments, provided by mdb
        /// </summary>
        private int _attachmentsCount;

        /// <summary>
        /// Default "Attachments:" text
        /// </summary>
        private string _attachmentsText = "attachment(s): ";

        /// <summary>
        /// Default attachment save text
        /// </summary>
        private string _saveText = "Save";

        /// <summary>
        /// Default save all text
        /// </summary>
        private string _saveAllText = "Save all";

        /// <summary>
        /// Flag shows we should sync parent(BodyPanel) and child(attachments) scrolls
        /// </summary>
        private bool _needPerformGridScrollEvent = true;

        // Default "None" text
        private string _noneText = "None";

        /// <summary>
        /// Focused attachment field colors
        /// </summary>
        private readonly Color _focusedAttachActiveBackColor = SystemColors.Highlight;             
        /// <summary>
        /// The Active pair is applied when the grid gets focus or the main form is activated; the
        /// Inactive pair on Leave and on main form deactivation. Only the focus colors of file rows
        /// change.
        /// </summary>
        private readonly Color _focusedAttachInactiveBackColor = SystemColors.Control;             
        private readonly Color _focusedAttachActiveForeColor = SystemColors.HighlightText;         
        private readonly Color _focusedAttachInactiveForeColor = SystemColors.MenuText;  
       
        /// <summary>
        /// Variable for DragDrop attachments
        /// </summary>
        private Point _attachMousePosition;

        /// <summary>
        /// Filled by LoadAttachments in sorted row order; FileInfo here is the AsyncClient alias
        /// from the using list, not System.IO.FileInfo. Save all sends this whole list to the
        /// controller.
        /// </summary>
        public List<FileInfo> AttachmentsList = new List<FileInfo>();

        /// <summary>
        /// File rows only; the count header cell in row 0 is left out, so SetCellsColors never
        /// recolors it.
        /// </summary>
        private readonly List<Cell> _attachmentFileCells = new List<Cell>();

        /// <summary>
        /// Contains offset from subject top to mainPanel top
        /// </summary>
        private int _originalSubjTop;

        /// <summary>
        /// Wait handle for ScrollInfoChanged event
        /// </summary>
        private readonly EventWaitHandle _preventScrollInfoChangedWaitHandle = new AutoResetEvent(false);

        /// <summary>
        /// Indicates scrollInfo change event status
        /// </summary>
        private bool _preventScrollInfoChanged;

        /// <summary>
        /// Indicates body panel scroll event skip. 
        /// </summary>
        private bool _skipBodyScrollEvent;

        /// <summary>
        /// Holds last BodyPanel vertical scrollbar visibility state
        /// </summary>
        private bool _lastSbVisibility;

        /// <summary>
        /// Indicates skipping of vertical scroll value handling in some cases.
        /// </summary>
        private bool _skipReInitAttachmentsRows;
       
        /// <summary>
        /// Set while SetBodyControlSize resizes the body, so the VisibleVScrollChanged that the
        /// resize itself may raise on a RichTextBox50W body does not start a second resize.
        /// </summary>
        private bool _skipVScrollVisibilityChangeEvent;

        /// <summary>
        /// The last query sent by SendSearchQuery; expand and collapse send it again for the header
        /// fields. Turning the toggle button off empties it.
        /// </summary>
        private string _lastFilterQuery;       

        /// <summary>
        /// CurrentViewInfo object reference
        /// </summary>
        public ObjId CurrentObjId { get; set; }

        /// <summary>
        /// Indicates that now preview content can be shown.
        /// </summary>
        public bool CanShowBody { get; set; }

        /// <summary>
        /// Tab navigation and the focus color handling use this to decide whether the attachments
        /// grid is part of the tab cycle.
        /// </summary>
        private bool HasAttachmentsPanel => (mPublisher.ShowPreviewAttachments && _hasAttachments);

        /// <summary>
        /// False when body preview is turned off in the controller or CanShowBody was cleared, even
        /// if a body control object exists.
        /// </summary>
        private bool HasBodyPanel => (mPublisher.ShowPreviewBody && CanShowBody);

        /// <summary>
        /// Actual coordinates of search toggle button, while animation runs
        /// </summary>
        private int VisibleFilterToggleButtonLocationY => FilterPanel.Location.Y +
                FilterPanel.FilterTextLocationY + (FilterPanel.FilterText.Height - filterToggleButton.Height) / 2;

        /// <summary>
        /// Controls updating of VScroll when maximum is being changed
        /// </summary>
        private bool VScrollMaxValueState
        {
            // True when the outer bar sits at or within two pixels of its bottom, since Value +
            // LargeChange + 1 >= Maximum; with Maximum 500 and LargeChange 200, any Value from 299
            // up counts. SetAttachmentsGridScrollPos uses it to pin the grid to its own end.
            get
            {
                try
                {
                    if (vScrollBar1.Visible && vScrollBar1.Value + vScrollBar1.LargeChange + 1 >= vScrollBar1.Maximum)
                    {
                        return true;
                    } 
                }
                catch (Exception ex)
                {
                    // Errors from reading the bar are logged, and the getter then reports false.
                    Log(LogType.error, "VScrollMaxValueState Error: " + ex.Message + " " + ex.StackTrace);
                }  
                return false;                
            }
        }
        #region   Controls

        /// <summary>
        /// Owner of the context menu, tooltip and animation timer made in InitializeComponent;
        /// Dispose releases it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private Button bExpand;
        private Panel panel1;
        private Label lTo;
        private Label lDate;
        private Button bCollapse;
        private TextBoxEllipsis tSubject;
        private ContextMenuStrip textboxCtxMenu;
        private ToolStripMenuItem menuCopy;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem menuSelectAll;
        private TextBoxEllipsis tFrom;
        private TextBoxEllipsis tDateValue;
        private TextBoxEllipsis tToList;
        private Panel BodyPanel;
        private Panel AttachPanel;
        private PictureBox bCloseControl;
        private Label lFrom;
        private Panel MainPanel;
        private Panel LeftScrollPanel;
        private Panel HeaderPanel;
        private Grid attachmentsGrid;
        private VScrollBar vScrollBar1;
        private Label lBcc;
        private TextBoxEllipsis tBccList;
        private Label lCc;
        private TextBoxEllipsis tCcList;

        /// <summary>
        /// Gets and sets custom or basic browser
        /// </summary>
        public IBodyControl IBodyControl;

        /// <summary>
        /// When a real body is hosted this is the same object as IBodyControl; when body preview is
        /// off, the BodyControl setter puts a plain placeholder Control here.
        /// </summary>
        public Control _bodyControl;
        
        private ToolTip buttonToolTip;
        private TransparentToggleButton filterToggleButton;
        private FilterPanel FilterPanel;
        private System.Windows.Forms.Timer filterPanelAnimationTimer;

        #endregion

        /// <summary>
        /// Attachments grid getter
        /// </summary>
        public Grid AttachmentsGrid => attachmentsGrid;

        /// <summary>
        /// Removes event handlers
        /// </summary>
        public void RemoveEventHandlers()
        {

            // Searches this control and all its children depth first for a ListView and takes the
            // mouse wheel forwarding off the first one found.
            var attachListView = GetAttachListView(this);
            if (attachListView != null)
            {
                attachListView.MouseWheel -= OnMouseWheel;
            }

            // Takes off the grid handlers added in the designer and in the constructor; Enter and
            // Leave stay attached.
            attachmentsGrid.CellGotFocus -= attachmentsGrid_CellGotFocus;
            attachmentsGrid.MouseMove -= attachmentsGrid_MouseMove;
            attachmentsGrid.DoubleClick -= attachmentsGrid_DoubleClick;
            attachmentsGrid.KeyDown -= attachmentsGrid_KeyDown;
            attachmentsGrid.VScrollPositionChanged -= attachmentsGrid_VScrollPositionChanged;
            attachmentsGrid.Resize -= attachmentsGrid_Resize;
            attachmentsGrid.MouseDown -= attachmentsGrid_MouseDown;

            // Clears the tooltips of the ellipsis text boxes and the button tooltip.
            tSubject.TextToolTip.RemoveAll();
            tFrom.TextToolTip.RemoveAll();
            tDateValue.TextToolTip.RemoveAll();
            tToList.TextToolTip.RemoveAll();
            tCcList.TextToolTip.RemoveAll();
            tBccList.TextToolTip.RemoveAll();
            buttonToolTip.RemoveAll();

            
            // IBodyControl must already be set, which happens when AddBodyControl accepts a
            // control; the handlers come from InitDelegate.
            IBodyControl.VScrollEvent -= _bodyControl_VScroll;
            IBodyControl.ScrollInfoChanged -= BodyControlScrollInfoChanged;
            IBodyControl.RemoveEventHandlers();

            // Exact type match, the same test the BodyControl setter uses when it adds this
            // handler, so the handler is removed only from a control it was added to.
            if (_bodyControl != null && _bodyControl.GetType() == typeof(RichTextBox50W))
            {
                ((RichTextBox50W)_bodyControl).VisibleVScrollChanged -= RichTextBox50W_VisibleVScrollChanged;
            }
        }

        /// <summary>
        /// Default ctor
        /// </summary>
        public UGItemPreview(UGController controller, ControlOwned co)
        {
            // Creates every child control, so it must run before any line below touches one.
            InitializeComponent();

            CanShowBody = true;
            bCloseControl.AutoSize = true;
            bCloseControl.Image = Images.CrossGrey.ToBitmap();

            // Registers this preview with the controller; mPublisher has to be set before any
            // layout pass, because UpdateScrollInfo does nothing while it is null.
            mPublisher = controller;
            mPublisher.AddOneControl(this);

            ControlOwned = co;

            InitializeStrings();

            // Clears the designer's placeholder texts such as "Message Subject" and "recipients",
            // so empty fields collapse on the first layout.
            tCcList.Text = string.Empty;
            tBccList.Text = string.Empty;
            tToList.Text = string.Empty;
            tFrom.Text = string.Empty;
            tSubject.Text = string.Empty;
            // The grid's own bar stays hidden; the outer vScrollBar1 scrolls the grid through
            // SetAttachmentsGridScrollPos.
            attachmentsGrid.VScrollHidden = true;
            attachmentsGrid.ChangeHScrollPosWhenCellFocused = false;

            filterToggleButton.SetImages(Images.SearchNormal, Images.SearchMouseEnter, Images.SearchActivate);
            
            attachmentsGrid.MouseDown += attachmentsGrid_MouseDown;
            vScrollBar1.VisibleChanged += vScrollBar1_VisibleChanged;
            FilterPanel.FilterButton.Click += FilterButtonOnClick;
            // The × closes the find panel as Escape does. Nothing is activated: the preview cannot
            // be its own active control, and Escape's attempt to make it one fails and is logged.
            FilterPanel.btCloseFilter.Click += (sender, e) => CloseAndClearFilterPanel(false);
            // Same width as _bodyPanelScrollOffset, so the body's overlap in SetBodyControlSize
            // and the outer bar are the same width.
            vScrollBar1.Width = SystemInformation.VerticalScrollBarWidth;

            // Runs after InitializeComponent, so these colors replace the designer's Window back
            // colors.
            SetColors();

            bExpand.Image = Images.Expand;
            bCollapse.Image = Images.Collapse;

            ChangeFilterVisibility(false);
            // Stretches the find panel to panel1's width; UpdateScrollInfo does this again after
            // every scroll update.
            SetFilterPanelSize();
        }

        /// <summary>
        /// Only writes a log entry when the garbage collector finalizes the control.
        /// </summary>
        ~UGItemPreview()
        {
            Logger.Log(LogType.info, "UGItemPreview disposed", false);
        }

        /// <summary>
        /// LeftScrollPanel, BodyPanel and AttachPanel are not set here and keep their designer
        /// colors.
        /// </summary>
        private void SetColors()
        {
            BackColor = Colors.PreviewHeaderBackColor;
            panel1.BackColor = Colors.PreviewHeaderBackColor;
            MainPanel.BackColor = Colors.PreviewHeaderBackColor;
            tSubject.BackColor = Colors.PreviewHeaderBackColor;
            HeaderPanel.BackColor = Colors.PreviewHeaderBackColor;
            tFrom.BackColor = tToList.BackColor = tDateValue.BackColor = tCcList.BackColor = tBccList.BackColor = Colors.PreviewHeaderBackColor;
            attachmentsGrid.BackColor = Colors.PreviewHeaderBackColor;
        }
        /// <summary>
        /// Closed panel: the button sits 10 px left of the close cross and 4 px below panel1's top;
        /// with the cross at X 619 and a 16 px button that is X 593. Open panel: it sits at the
        /// panel's right end, centered on the find text box.
        /// </summary>
        private void UpdateToggleButtonLocation()
        {
            try
            {
                var locationX = bCloseControl.Location.X - filterToggleButton.Width - 10;
                var locationY = panel1.Location.Y + 4;

                if (FilterPanel.Visible)
                {
                    locationX = FilterPanel.Width - filterToggleButton.Width - 6;
                    locationY = VisibleFilterToggleButtonLocationY;
                }

                filterToggleButton.Location = new Point(locationX, locationY);
                filterToggleButton.BringToFront();
                filterToggleButton.Invalidate();

            }
            catch (Exception ex)
            {
                Log(LogType.error, "UpdateToggleButtonLocation Error: " + ex.Message + " " + ex.StackTrace);
            }

        }
        /// <summary>
        /// Returns at once when the panel already has the requested visibility, so repeated calls
        /// do nothing.
        /// </summary>
        private void ChangeFilterVisibility(bool visible)
        {
            if (visible == FilterPanel.Visible)
            {
                return;
            }
            // Stays true, meaning the button is placed at once, except on the opening path, which
            // leaves the move to the animation ticks.
            var skipUpdateToggleButton = true;
            if (visible && !FilterPanel.Visible)
            {
                // Opening starts with the panel just above panel1's top edge, fully out of sight;
                // the timer then moves it down in steps of IncrementHeightPerTick.
                FilterPanel.Location = new Point(FilterPanel.Location.X, panel1.Location.Y - FilterPanel.Height);
                filterPanelAnimationTimer.Enabled = true;
                skipUpdateToggleButton = false;
            }
            if (!visible)
            {
                filterPanelAnimationTimer.Enabled = false;
            }
            FilterPanel.Visible = visible;
            FilterPanel.FilterText.Visible = visible;
            FilterPanel.FilterButton.Visible = visible;
            if (!visible)
            {
                // The loading circle is only hidden on close; opening leaves it to the find logic.
                FilterPanel.LoadingCircle.Visible = false;
            }
            // Visible is set before ToggleState, so a StateChanged raised by this setter reaches
            // ShowFilterPanel or CloseAndClearFilterPanel with the panel already in its new state,
            // and they return at their first check.
            filterToggleButton.ToggleState = visible;

            if (skipUpdateToggleButton)
            {
                UpdateToggleButtonLocation();
            }
        }
        /// <summary>
        /// Shows search panel
        /// </summary>
        public void ShowFilterPanel()
        {
            // A hidden preview or an already open panel is left alone.
            if (!Visible || FilterPanel.Visible)
            {
                return;
            }
            // Places the panel at panel1's origin first; ChangeFilterVisibility then lifts it
            // above the edge and starts the slide.
            SetFilterPanelLocation();
            ChangeFilterVisibility(true);
            // Moves the subject, MainPanel and close cross down by the panel height so the open
            // panel does not cover them; CloseAndClearFilterPanel moves them back by the same
            // amount.
            ShiftBasicControl(FilterPanel.Height);
            FilterPanel.BringToFront();
            FilterPanel.FilterText.Focus();
            UpdateToggleButtonLocation();
        }

        /// <summary>
        /// Moves all basic controls down or up. If visible or not visible Filter Panel.
        /// </summary>
        private void ShiftBasicControl(int height)
        {
            // A positive height moves the controls down (opening) and a negative one moves them up
            // (closing). UpdateControlsPosition then works out MainPanel's top again from the
            // subject's new position.
            tSubject.Location = new Point(tSubject.Location.X, tSubject.Location.Y + height);
            MainPanel.Location = new Point(MainPanel.Location.X, MainPanel.Location.Y + height);
            bCloseControl.Location = new Point(bCloseControl.Location.X, bCloseControl.Location.Y + height);
            UpdateControlsPosition();
        }
        private void SetFilterPanelLocation()
        {
            FilterPanel.Location = new Point(panel1.Location.X, panel1.Location.Y);
        }
        private void SetFilterPanelSize()
        {
            FilterPanel.Size = new Size(panel1.Width, FilterPanel.Height);
        }

        /// <summary>
        /// Every entry is prefixed with the ControlOwned value, so logs from several previews can
        /// be told apart.
        /// </summary>
        private void Log(LogType type, string text)
        {
            Logger.Log(type, String.Format("[UGPreviewHeader][{0}]{1}", ControlOwned, text), true);
        }
                                     
        /// <summary>
        /// The outer bar's visibility changes the attachments grid width, so the grid is sized
        /// again.
        /// </summary>
        private void vScrollBar1_VisibleChanged(object sender, EventArgs e)
        {
            SetAttachControlSize();
        }

        private void attachmentsGrid_MouseDown(object sender, MouseEventArgs e)
        {
            // Screen position at the time of the press; MouseMove starts a drag only after the
            // cursor has moved away from it.
            _attachMousePosition = Cursor.Position;
        }

        /// <summary>
        /// Loads localized texts of labels, menus and tooltips
        /// </summary>
        private void InitializeStrings()
        {
            menuCopy.Text = ProductManager.ReadResource("App/Strings/ItemPreview/MenuCopy");
            menuSelectAll.Text = ProductManager.ReadResource("App/Strings/ItemPreview/MenuSelectAll");
            // Field labels get a trailing space to keep them apart from the values; the
            // attachments count text gets one too.
            lFrom.Text = ProductManager.ReadResource("App/Strings/ItemPreview/From") + " ";
            lTo.Text = ProductManager.ReadResource("App/Strings/ItemPreview/To") + " ";
            lCc.Text = ProductManager.ReadResource("App/Strings/ItemPreview/Cc") + " ";
            lBcc.Text = ProductManager.ReadResource("App/Strings/ItemPreview/Bcc") + " ";
            lDate.Text = ProductManager.ReadResource("App/Strings/ItemPreview/Date") + " ";
            _attachmentsText = ProductManager.ReadResource("App/Strings/ItemPreview/Attachments") + " ";
            _saveText = ProductManager.ReadResource("App/Strings/ItemPreview/SaveAttachments");
            _saveAllText = ProductManager.ReadResource("App/Strings/ItemPreview/SaveAllAttachments");
            ErrorTextMsg = ProductManager.ReadResource("App/Strings/ItemPreview/Error");
            _noneText = ProductManager.ReadResource("App/Strings/ItemPreview/None");

            buttonToolTip.SetToolTip(bCloseControl, ProductManager.ReadResource("App/Strings/ItemPreview/CloseToolTip"));
            buttonToolTip.SetToolTip(bExpand, ProductManager.ReadResource("App/Strings/ItemPreview/ExpandToolTip"));
            buttonToolTip.SetToolTip(bCollapse, ProductManager.ReadResource("App/Strings/ItemPreview/CollapseToolTip"));

            // The find button tooltips show their keys, formatted from the Keys enum, for example
            // " (Ctrl + D)" and " (Escape)".
            var showToolTip = ItemsFilter.ShowSearchPanel;
            showToolTip += string.Format(" (Ctrl + {0})", Keys.D);
            var hideToolTip = ItemsFilter.HideSearchPanel;
            hideToolTip += string.Format(" ({0})", Keys.Escape);
            filterToggleButton.InitializeToolTip(showToolTip, hideToolTip);

            FilterPanel.FilterButtonText = ProductManager.ReadResource("App/Strings/UGListControl/ItemsFilter/FilterFind");
        }

        /// <summary>
        /// Arranges header fields, body and attachments panels
        /// </summary>
        private void UpdateControlsPosition()
        {
            // Pins the outer bar to the right edge; scrollBarOffset below then equals the bar's
            // width.
            vScrollBar1.Location = new Point(ClientSize.Width - vScrollBar1.Width, vScrollBar1.Location.Y);
            int leftPanelWidth;
            var scrollBarOffset = ClientSize.Width - vScrollBar1.Location.X;
            // With attachments the left pane takes three quarters of the width, for example 633 *
            // 3 / 4 = 474 in integer math. Without them it runs up to the outer bar.
            if (_hasAttachments)
            {
                leftPanelWidth = ClientSize.Width * 3 / 4;
            }
            else
            {
                leftPanelWidth = vScrollBar1.Location.X - LeftScrollPanel.Location.X;
            }

            // Must come before any height is measured, because UpdateTextBoxHeight counts wrapped
            // lines only in multiline mode.
            SetEllipsisState();
            UpdateTextBoxHeight(tSubject);

            // The error box is added only once; on later passes the subject is still placed below
            // it.
            if (!string.IsNullOrEmpty(tbError.Text))
            {
                if (!panel1.Controls.Contains(tbError))
                {
                    panel1.Controls.Add(tbError);
                    tbError.Location = new Point(tSubject.Location.X, tSubject.Location.Y + 10);
                }
                tSubject.Location = new Point(tSubject.Location.X, tbError.Location.Y + tbError.Height + 10);
                tbError.Size = new Size(Width * 9 / 10, tbError.Size.Height);
            }

            // Subject and error box take 90 % of the width, for example 569 of 633.
            tSubject.Size = new Size(Width * 9 / 10, tSubject.Size.Height);
            // Expand and collapse share one spot centered under the subject; at most one of them
            // is shown.
            bCollapse.Location = new Point(Width / 2 - bCollapse.Width / 2, tSubject.Location.Y + tSubject.Height);
            bExpand.Location = new Point(Width / 2 - bExpand.Width / 2, tSubject.Location.Y + tSubject.Height);

            // MainPanel starts below the button when one is shown, otherwise right at the button's
            // top. Button visibility is updated near the end of this method, so this reads the
            // state left by the previous call.
            MainPanel.Location = new Point(MainPanel.Location.X,
                bCollapse.Visible || bExpand.Visible ? bCollapse.Location.Y + bCollapse.Height : bCollapse.Location.Y);
            MainPanel.Size = new Size(Width, ClientSize.Height - MainPanel.Location.Y);
            LeftScrollPanel.Size = new Size(leftPanelWidth, MainPanel.Height);

            // Values start 4 px after the widest label of the non-empty From, Date and To fields;
            // with lFrom at X 3 and a widest label of 39 that gives X 46. The Cc and Bcc values
            // use the same column.
            var textLeft = lFrom.Location.X + MaxLableWidth + 4;

            lDate.Location = new Point(lDate.Location.X, lFrom.Location.Y);
            tFrom.Location = new Point(textLeft, lFrom.Location.Y);
            tFrom.Size = new Size(leftPanelWidth - tFrom.Location.X, tFrom.Size.Height);
            UpdateTextBoxHeight(tFrom);

            // Rows stack down from the sender: the Date row sits 7 px under the sender and the
            // next rows 3 px under the value above them.
            lDate.Location = new Point(lDate.Location.X, tFrom.Location.Y + tFrom.Height + 7);
            // An empty date hides its row, and the To row moves up into its place.
            if (string.IsNullOrEmpty(tDateValue.Text))
            {
                lDate.Visible = false;
                tDateValue.Visible = false;
                lTo.Location = new Point(lTo.Location.X, lDate.Location.Y);
            }
            else
            {
                lDate.Visible = true;
                tDateValue.Visible = true;
                tDateValue.Location = new Point(textLeft, lDate.Location.Y);
                tDateValue.Size = new Size(leftPanelWidth - tDateValue.Location.X, tDateValue.Size.Height);
                UpdateTextBoxHeight(tDateValue);
                lTo.Location = new Point(lTo.Location.X, tDateValue.Location.Y + tDateValue.Height + 3);
            }

            tToList.Location = new Point(textLeft, lTo.Location.Y);
            tToList.Size = new Size(leftPanelWidth - tToList.Location.X, tToList.Size.Height);
            UpdateTextBoxHeight(tToList);

            lCc.Location = new Point(lCc.Location.X, tToList.Location.Y + tToList.Height + 3);
            // Tracks the bottom of the last visible row plus 6 px; the Cc and Bcc branches push it
            // further down when shown.
            var headerHeight = tToList.Location.Y + tToList.Height + 6;
            if (string.IsNullOrEmpty(tCcList.Text))
            {
                lCc.Visible = false;
                tCcList.Visible = false;
                lBcc.Location = new Point(lBcc.Location.X, lCc.Location.Y);
            }
            else
            {
                lCc.Visible = true;
                tCcList.Visible = true;
                tCcList.Location = new Point(textLeft, lCc.Location.Y);
                tCcList.Size = new Size(leftPanelWidth - tCcList.Location.X, tCcList.Size.Height);
                UpdateTextBoxHeight(tCcList);
                lBcc.Location = new Point(lBcc.Location.X, tCcList.Location.Y + tCcList.Height + 3);
                headerHeight = tCcList.Location.Y + tCcList.Height + 6;
            }

            if (string.IsNullOrEmpty(tBccList.Text))
            {
                lBcc.Visible = false;
                tBccList.Visible = false;
            }
            else
            {
                lBcc.Visible = true;
                tBccList.Visible = true;
                tBccList.Location = new Point(textLeft, lBcc.Location.Y);
                tBccList.Size = new Size(leftPanelWidth - tBccList.Location.X, tBccList.Size.Height);
                UpdateTextBoxHeight(tBccList);
                headerHeight = tBccList.Location.Y + tBccList.Height + 6;
            }

            // The body starts 1 px above the header's bottom and fills the rest of the left pane;
            // with the header at 0, header height 101 and a 239 px pane, bodyTop is 100 and the
            // panel is 140 high.
            HeaderPanel.Size = new Size(LeftScrollPanel.Width, headerHeight);
            var bodyTop = HeaderPanel.Height + HeaderPanel.Location.Y - 1;
            BodyPanel.Size = new Size(LeftScrollPanel.Width, LeftScrollPanel.Height - bodyTop + 1);
            BodyPanel.Location = new Point(0, bodyTop);
            SetBodyControlSize();

            if (_hasAttachments)
            {
                AttachPanel.Visible = true;
                // The attachments pane gets the remaining quarter minus the outer bar width, for
                // example 633 / 4 - 17 = 141, and sits 1 px right of the left pane.
                AttachPanel.Size = new Size(ClientSize.Width / 4 - scrollBarOffset, MainPanel.Height + 1);
                AttachPanel.Location = new Point(LeftScrollPanel.Location.X + LeftScrollPanel.Width + 1, AttachPanel.Location.Y);
                SetAttachControlSize();
            }
            else
            {
                AttachPanel.Visible = false;
            }

            // && binds tighter than ||: a truncated field offers expand when collapsed, and an
            // expanded header whose fields take more than one line offers collapse; otherwise
            // neither button is shown.
            if (IsEllipsis || _isMaximized && HasMultipleLines)
            {
                if (_isMaximized)
                {
                    bCollapse.Visible = true;
                    bExpand.Visible = false;
                }
                else
                {
                    bExpand.Visible = true;
                    bCollapse.Visible = false;
                }
            }
            else
            {
                bExpand.Visible = false;
                bCollapse.Visible = false;
            }

            // One pixel taller than MainPanel, matching the AttachPanel height set above.
            vScrollBar1.Height = MainPanel.Height + 1;
            // Runs last because it reads the HeaderPanel and MainPanel sizes just set.
            UpdateScrollInfo();
            UpdateToggleButtonLocation();
        }

        /// <summary>
        /// Switches header fields between multiline and ellipsis mode
        /// </summary>
        private void SetEllipsisState()
        {
            // Expanded: every header field wraps with no ellipsis. Collapsed: one line that ends
            // with an ellipsis at a word break.
            tSubject.Multiline = _isMaximized;
            tToList.Multiline = _isMaximized;
            tFrom.Multiline = _isMaximized;
            tDateValue.Multiline = _isMaximized;
            tCcList.Multiline = _isMaximized;
            tBccList.Multiline = _isMaximized;

            var ellipsis = _isMaximized ? EllipsisFormat.None : EllipsisFormat.End | EllipsisFormat.Word;
            tSubject.AutoEllipsis = ellipsis;
            tFrom.AutoEllipsis = ellipsis;
            tDateValue.AutoEllipsis = ellipsis;
            tToList.AutoEllipsis = ellipsis;
            tCcList.AutoEllipsis = ellipsis;
            tBccList.AutoEllipsis = ellipsis;
        }

        /// <summary>
        /// Finds the first ListView among the control and its children
        /// </summary>
        private ListView GetAttachListView(Control parent)
        {
            // Depth first, and the control passed in counts too; returns null when the subtree has
            // no ListView.
            if (parent is ListView)
            {
                return (ListView)parent;
            }
            foreach (Control ctl in parent.Controls)
            {
                var found = GetAttachListView(ctl);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public AutoEllipsis.TextBoxEllipsis Subject
        {
            get => tSubject;
            set => tSubject = value;
        }    

        /// <summary>
        /// Returns Header panel control
        /// </summary>
        public Panel Header => HeaderPanel;

        /// <summary>
        /// Downloads subject info
        /// </summary>
        public void SetSubject(string subject)
        {
            // Line breaks become spaces so the subject stays one line of text; "Re:\r\nHi" becomes
            // "Re:  Hi". A null subject throws here.
            tSubject.Text = subject.Replace('\n', ' ').Replace('\r', ' ');
            UpdateTextBoxHeight(tSubject);
        }

        /// <summary>
        /// Set sender's info
        /// </summary>
        public void SetFrom(string from)
        {
            // Unlike the other setters, the height is left to the next UpdateControlsPosition.
            tFrom.Text = from;
        }

        /// <summary>
        /// Set recipients
        /// </summary>
        public void SetTo(string to)
        {
            tToList.Text = to;
            UpdateTextBoxHeight(tToList);
        }

        /// <summary>
        /// Set cc
        /// </summary>
        public void SetCc(string cc)
        {
            tCcList.Text = cc;
            UpdateTextBoxHeight(tCcList);
        }

        /// <summary>
        /// Set bcc
        /// </summary>
        public void SetBcc(string bcc)
        {
            tBccList.Text = bcc;
            UpdateTextBoxHeight(tBccList);
        }

        private void UpdateTextBoxHeight(TextBoxBase tb)
        {
            if (tb == null)
            {
                return;
            }
            // A single-line box always counts as one line; a multiline box counts its wrapped
            // lines through the line index of its last character.
            var linesCount = 1;
            if (tb.Multiline)
            {
                linesCount = tb.GetLineFromCharIndex(tb.TextLength) + 1;
            }
            var borderHeight = tb.Bounds.Height - tb.ClientSize.Height;
            // Height of a single space in the box's font, times the line count, plus border and 2
            // px; a 15 px line, three lines and no border give 47.
            var newHeight = (TextRenderer.MeasureText(" ", tb.Font).Height * linesCount) + borderHeight + 2;
            tb.Height = (newHeight);
        }

        /// <summary>
        /// Downloads date sent info
        /// </summary>
        public void SetDate(string date)
        {
            try
            {
                // Parsed with the current culture; an unparsable string ends in the catch below,
                // which shows the raw text.
                var sentDate = DateTime.Parse(date, CultureInfo.CurrentCulture);
                // Rounds to the nearest minute: 10:15:29 becomes 10:15:00 and 10:15:42 becomes
                // 10:16:00.
                sentDate = sentDate.Second < 30 ? sentDate.AddSeconds(-sentDate.Second) : sentDate.AddSeconds(60 - sentDate.Second);

                // For GMT display the parsed time is converted to UTC; a value parsed with no
                // offset is treated as local time by ToUniversalTime.
                if (mPublisher.TimeZone == UGController.TimeZones.Gmt)
                {
                    sentDate = sentDate.ToUniversalTime();
                }
                // Local display uses the culture's long date and long time patterns followed by
                // the literal UTC and the offset, for example "UTC+02:00".
                var dateTimeStringFormat =
                    $"{CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern} {CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern} UTCzzz";
                if (mPublisher.TimeZone == UGController.TimeZones.Gmt)
                {
                    // GMT display uses the RFC 1123 pattern with "ddd" widened to "dddd", so the
                    // full weekday name is shown.
                    dateTimeStringFormat = CultureInfo.CurrentCulture.DateTimeFormat.RFC1123Pattern.Replace("ddd", "dddd");
                }
                tDateValue.Text = sentDate.ToString(dateTimeStringFormat);
            }
            catch (Exception ex)
            {
                Log(LogType.error, "SetDate Error: " + ex.Message + " " + ex.StackTrace);
                tDateValue.Text = date;
            }
            
        }

        /// <summary>
        /// Sets none sate to sent label
        /// </summary>
        public void SetNoneDate()
        {
            try
            {
                // Shows the localized "None" text, which also makes UpdateControlsPosition keep
                // the Date row visible.
                tDateValue.Text = _noneText;
            }
            catch (Exception ex)
            {
                Log(LogType.error, "SetNoneDate Error: " + ex.Message + " " + ex.StackTrace);
            }
            
        }

        /// <summary>
        /// Loads attachment file(s) info for email message
        /// </summary>
        public void LoadAttachments(DataInfo data)
        {
            try
            {
                // Only the first Attachments view that has files is used; the break at the end of
                // the block ends the search.
                _hasAttachments = false;
                if (mPublisher.ShowPreviewAttachments)
                {
                    foreach (var view in data.Views)
                    {
                        if (view.Type == Enums.ViewMode.Attachments)
                        {
                            if (view.Files.Count > 0)
                            {
                                _hasAttachments = true;
                                // One row per file plus the count header in row 0; three files
                                // give four rows.
                                var row = view.Files.Count + 1;
                                attachmentsGrid.Redim(row, 1);

                                var attachGridModel = new SourceGrid2.VisualModels.Common(false)
                                {
                                    Border = RectangleBorder.NoBorder,
                                    BackColor = attachmentsGrid.BackColor
                                };

                                // Count shown with group separators in the current culture, for
                                // example 1,200 in an English locale.
                                var filesCount = string.Format(CultureInfo.CurrentCulture, "{0:N0}", view.Files.Count);
                                var mainCell = new SourceGrid2.Cells.Real.Cell(filesCount + " " + _attachmentsText, null, attachGridModel);
                                attachmentsGrid[0, 0] = mainCell;
                                mainCell.RowSpan = 1; 

                                var headerVisualModel = new SourceGrid2.VisualModels.Common(false)
                                {
                                    Border = RectangleBorder.NoBorder,
                                    ForeColor = SystemColors.ControlDarkDark,
                                    FocusForeColor = SystemColors.ControlDarkDark,
                                    SelectionBorder = RectangleBorder.NoBorder,
                                    BackColor = attachmentsGrid.BackColor,
                                    FocusBorder = RectangleBorder.NoBorder
                                };
                                // The count header keeps its normal back color when focused, so it
                                // never looks selected.
                                headerVisualModel.FocusBackColor = headerVisualModel.BackColor;
                                mainCell.VisualModel = headerVisualModel;

                                int i = 1;
                                // Any OLE attachment in the list disables Save all for every row.
                                bool hasEmbeddedMessage =false;
                                foreach (var file in view.Files)
                                {
                                    if (IsOleAttach(file))
                                    {
                                        hasEmbeddedMessage = true;
                                        break;
                                    }
                                }                               
                                // One Save all item is shared by every row's context menu, so its
                                // Enabled state applies to all of them.
                                var menuSaveAll = new MenuItem(_saveAllText)
                                {
                                    Enabled = !hasEmbeddedMessage,
                                    Shortcut = Shortcut.CtrlShiftA
                                };

                                menuSaveAll.Click += menuSaveAll_Click;
                                // Sorted in place before rows are built, so grid rows and
                                // AttachmentsList share the same order.
                                view.Files.Sort(CompareAttachments);
                                foreach (var file in view.Files)
                                {
                                    var ctx = new MenuCollection();

                                    // The Save handler saves the grid selection, not the file
                                    // named in the Tag.
                                    var menuSave = new MenuItem(_saveText) {Tag = file.Name, Shortcut = Shortcut.CtrlShiftS};
                                    menuSave.Click += menuSave_Click;
                                    ctx.Add(menuSave);
                                    ctx.Add(menuSaveAll);

                                    // UpdateScrollInfo uses this count to size the grid's padding
                                    // rows.
                                    _attachmentsCount++;
                                    AttachmentsList.Add(file);
                                    var fileName = file.Name;
                                    var size = new StringBuilder();
                                    // The shell turns the byte count into a short human-readable
                                    // size with a unit, written into the builder.
                                    Win32.StrFormatByteSize(file.Size, size, 100);
                                    // Label rules: ordinary files show "name, size"; embedded
                                    // messages show the name with a localized note and no size;
                                    // OLE attachments show one fixed localized name.
                                    if (IsEmbeddedAttach(file))
                                    {
                                        var embeddedDescr =
                                            ProductManager.ReadResource("App/Strings/ItemPreview/EmbeddedMessageString");

                                        fileName = $"{fileName} ({embeddedDescr})";
                                    }
                                    if (IsEmbeddedAttach(file) || IsOleAttach(file))
                                    {
                                        size.Remove(0, size.Length);
                                    }

                                    var s = fileName;
                                    if (!IsEmbeddedAttach(file) && !IsOleAttach(file))
                                    {
                                        s = $"{fileName}, {size}";
                                    }
                                    if (IsOleAttach(file))
                                    {
                                        s = ProductManager.ReadResource("App/Strings/ItemPreview/OleAttachName");
                                    }
                                    // The Tag holds the FileInfo; save, open and drag find files
                                    // through this Tag, and the tagless header cell is skipped.
                                    var cell = new SourceGrid2.Cells.Real.Cell(s, null, attachGridModel)
                                    {
                                        Tag = file,
                                        ToolTipText = s
                                    };
                                    
                                    attachmentsGrid[i, 0] = cell;
                                    _attachmentFileCells.Add(cell);
                                    cell.RowSpan = 1;
                                    cell.ContextMenuItems = ctx;

                                    // A fresh visual model for each file cell, so SetCellsColors
                                    // can change focus colors cell by cell without touching the
                                    // header's model.
                                    var visualModel = new SourceGrid2.VisualModels.Common(false)
                                    {
                                        BackColor = attachmentsGrid.BackColor,
                                        FocusBackColor = SystemColors.Highlight,
                                        Border = RectangleBorder.NoBorder,
                                        SelectionBorder = RectangleBorder.NoBorder,
                                        FocusBorder = RectangleBorder.NoBorder
                                    };

                                    // Only ordinary files of icon kind File get the shell icon for
                                    // their extension; the icon handle is destroyed once the
                                    // bitmap has been copied from it.
                                    if (!IsOleAttach(file) && !IsEmbeddedAttach(file) && file.Icon == Enums.Icon.File)
                                    {                                                                                
                                        using (var icon = IconHelper.GetAssociatedFileIcon(file.Name, IconFlags.Icon, true))
                                        {                                            
                                            visualModel.Image = icon.ToBitmap();
                                            IconHelper.DestroyIcon(icon.Handle);
                                        }
                                    }

                                    cell.VisualModel = visualModel;
                                    i++;
                                }

                                // Rows are at least 20 px high; the single column is stretched to
                                // the grid width, now and after later resizes.
                                attachmentsGrid.AutoSizeMinHeight = 20;
                                attachmentsGrid.AutoSizeAll();
                                attachmentsGrid.AutoStretchColumnsToFitWidth = true;
                                attachmentsGrid.StretchColumnsToFitWidth();
                                attachmentsGrid.ContextMenuStyle = ContextMenuStyle.CellContextMenu;

                                if (attachmentsGrid.VScrollBar != null)
                                {
                                    attachmentsGrid.VScrollBar.Visible = false;
                                }

                                break;
                            }
                        }
                    }
                }
                // With no attachments the To field widens to the client width minus two bar
                // widths.
                if (!_hasAttachments)
                {
                    tToList.Width = ClientSize.Width - tToList.Left - SystemInformation.VerticalScrollBarWidth * 2;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.error, "LoadAttachments Error: " + ex.Message + " " + ex.StackTrace);
            }  
        }

        public static bool IsEmbeddedAttach(FileInfo fileInfo)
        {
            if (fileInfo == null) return false;

            // Counted as embedded when it has no size, AType 1 and no body; a null argument gives
            // false.
            return fileInfo.Size == 0 && fileInfo.AType == 1 && fileInfo.Body == null;
        }

        public static bool IsOleAttach(FileInfo fileInfo)
        {
            if (fileInfo == null) return false;

            // Same test as IsEmbeddedAttach but with AType 2.
            return fileInfo.Size == 0 && fileInfo.AType == 2 && fileInfo.Body == null;
        }

        private void OnMouseWheel(object sender, MouseEventArgs e)
        {
            // The parent must be a TabPage; any other parent makes this cast throw.
            var scrollParent = (TabPage)Parent;
            var direction = GetScrollDirection(e.Delta);
            switch (direction)
            {
                case ScrollDirection.Up:   // UP SCROLL
                    // One line message per wheel notch of 120 times the system lines per notch: a
                    // delta of -240 with 3 lines sends 6. A delta under 120 sends none.
                    for (int i = 0; i < Math.Abs(e.Delta / 120) * SystemInformation.MouseWheelScrollLines; i++)
                    {
                        Win32.SendMessage(scrollParent.Handle, Win32.WM_VSCROLL, 0, 0);
                    }
                    break;
                case ScrollDirection.Down:  // DOWN SCROLL
                    for (int i = 0; i < Math.Abs(e.Delta / 120) * SystemInformation.MouseWheelScrollLines; i++)
                    {
                        Win32.SendMessage(scrollParent.Handle, Win32.WM_VSCROLL, Win32.SB_LINEDOWN, 0);
                    }
                    break;
            }
        }

        private void bExpand_Click(object sender, EventArgs e)
        {
            try
            {
                // The flag must be set before the layout, because SetEllipsisState reads it to
                // switch the fields to multiline.
                _isMaximized = true;
                UpdateControlsPosition();
                UpdateScrollInfo();

                // Back to the top so the expanded header is in view; SetEmptyFocus moves focus off
                // the expand button that has just been hidden.
                vScrollBar1.Value = 0;
                SetEmptyFocus();
                UpdateSearchResultInExpandedHeader();

                // Space left under the subject and the collapse button; when negative, the
                // controller is asked to grow the pane by that amount plus 2. With Height 277,
                // subject bottom 300 and a 16 px button it sends -41.
                var subjectOffset = Height - (tSubject.Location.Y + tSubject.Height + bCollapse.Height);
                if (subjectOffset < 0)
                {
                    mPublisher.Notify(UGCommand.IncreasePreviewSplitterDistance, subjectOffset - 2);
                }
            }
            catch (Exception ex)
            {
                mPublisher.Log(LogType.error, "bExpand_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
           

        }

        private void bCollapse_Click(object sender, EventArgs e)
        {
            try
            {
                // Same steps as expand: the layout turns ellipsis back on before the scroll
                // position is reset.
                _isMaximized = false;
                UpdateControlsPosition();
                UpdateScrollInfo();

                vScrollBar1.Value = 0;
                SetEmptyFocus();
                UpdateSearchResultInExpandedHeader();

            }
            catch (Exception ex)
            {
                Log(LogType.error, "bCollapse_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void UpdateSearchResultInExpandedHeader()
        {
            // Runs only while the find panel is open and a query was sent; the query is sent again
            // because the fields have just been rebuilt in the other mode.
            if (FilterPanel.Visible && !string.IsNullOrEmpty(_lastFilterQuery))
            {
                var query = new FindQuery
                {
                    FindIn = new List<ObjId> { CurrentObjId },
                    FindFields =
                       new List<FindField> { new FindField { FieldName = "HaveWords", FindString = _lastFilterQuery } }
                };
                // Lists only the header fields, From, To, Sent, Bcc and Cc; subject, body and
                // attachment names are left out, unlike SendSearchQuery.
                var found = new HighlightedWords();
                found.FoundInFrom.Add(_lastFilterQuery);
                found.FoundInTo.Add(_lastFilterQuery);
                found.FoundInSent.Add(_lastFilterQuery);
                found.FoundInBcc.Add(_lastFilterQuery);
                found.FoundInCc.Add(_lastFilterQuery);
                found.ResultsFoundIn = 992;

                mPublisher.OnGotFilteredWords(query, found, ControlOwned.ToString());
            }
        }

        private void SetEmptyFocus()
        {
            // Tries the From, Date and To labels in that order and falls back to the body control
            // when none is visible.
            if (lFrom.Visible)
            {
                lFrom.Focus();
            } 
            else if ( lDate.Visible)
            {
                lDate.Focus();
            } 
            else if (lTo.Visible)
            {
                lTo.Focus();
            }
            else
            {
                _bodyControl.Focus();
            }
        }

        /// <summary>
        /// Gets itemHeader
        /// </summary>
        /// <param name="parent">starting control</param>
        /// <returns>itemHeader or null</returns>
        public static UGItemPreview GetPreviewHeader(Control parent)
        {            
            // Same depth-first search as GetAttachListView, but for a preview; returns null when
            // none is found.
            if (parent is UGItemPreview)
            {
                return (UGItemPreview)parent;
            }
            foreach (var ctl in parent.Controls)
            {
                var found = GetPreviewHeader((Control)ctl);
                if (found != null)
                {
                    return found;
                }
            }
            return null;  
        }

        private void menuCopy_Click(object sender, EventArgs e)
        {
            var item = sender as ToolStripItem;
            if (item == null) return;

            var strip = item.Owner as ContextMenuStrip;
            if (strip == null) return;

            // Copies only the selection of the text box the menu was opened on; an empty selection
            // leaves the clipboard as it was.
            if (strip.SourceControl is TextBox)
            {
                var textBoxControl = strip.SourceControl as TextBox;
                if (!string.IsNullOrEmpty(textBoxControl.SelectedText))
                {
                    Clipboard.SetText(textBoxControl.SelectedText);
                }
            }
            else if (strip.SourceControl is RichTextBox)
            {
                var textBoxControl = strip.SourceControl as RichTextBox;
                if (!string.IsNullOrEmpty(textBoxControl.SelectedText))
                {
                    Clipboard.SetText(textBoxControl.SelectedText);
                }
            }
        }

        private void menuSelectAll_Click(object sender, EventArgs e)
        {
            var item = sender as ToolStripItem;
            if (item == null) return;

            var strip = item.Owner as ContextMenuStrip;
            if (strip == null) return;

            // The header fields are rich text boxes, so both kinds of text box are taken.
            var textBoxControl = strip.SourceControl as TextBoxBase;
            if (textBoxControl == null) return;

            // Select gives the box focus first, so the selection shows.
            textBoxControl.Select();
            textBoxControl.SelectAll();
            return;
        }

        private void menuSave_Click(object sender, EventArgs e)
        {
            try
            {
                SaveSelectedAttachments();
            }
            catch (Exception ex)
            {
                Log(LogType.error, "menuSave_Click Error: " + ex.Message + " " + ex.StackTrace);
            } 
        }

        private void SaveSelectedAttachments()
        {
            var attachToSave = new List<FileInfo>();
            // Collects the FileInfo Tags of the selected cells; tagless cells such as the count
            // header are skipped, and nothing is sent when no file is selected.
            if (attachmentsGrid.Selection != null && attachmentsGrid.Selection.SelectedRows.Length != 0)
            {
                foreach (ICellVirtual cellVirtual in attachmentsGrid.Selection.GetCells())
                {
                    var cell = (ICell)cellVirtual;
                    if (cell != null && cell.Tag != null)
                    {
                        var attach = cell.Tag as FileInfo;
                        if (attach != null)
                        {
                            attachToSave.Add(attach);
                        }
                    }
                }
                if (attachToSave.Count > 0)
                {
                   mPublisher.Notify(UGCommand.SaveAttachments, attachToSave, ControlOwned.ToString());
                }
            }
        }

        private void menuSaveAll_Click(object sender, EventArgs e)
        {
            try
            {
               // Sends every loaded attachment, whatever the selection.
               mPublisher.Notify(UGCommand.SaveAttachments, AttachmentsList, ControlOwned.ToString());
            }
            catch (Exception ex)
            {
                Log(LogType.error, "menuSaveAll_Click Error: " + ex.Message + " " + ex.StackTrace);
            }       
        }
        
        public void AddBodyControl(Control ctrl)
        {
            // Exact type test: only UGWebBrowser and RichTextBox50W are accepted, and any other
            // control is ignored without a message.
            if (ctrl.GetType() == typeof(UGWebBrowser) || ctrl.GetType() == typeof(RichTextBox50W))
            {
                BodyControl = ctrl;
                InitDelegate();
            };
        }

        private void UGPreviewHeader_SizeChanged(object sender, EventArgs e)
        {
            UpdateControlsPosition();
            // Each box is at least one font height plus 4 px, so an empty field keeps one line of
            // space.
            tSubject.MinimumSize = new Size(0, tSubject.Font.Height + 4);
            tFrom.MinimumSize = new Size(0, tFrom.Font.Height + 4);
            tToList.MinimumSize = new Size(0, tToList.Font.Height + 4);
            tDateValue.MinimumSize = new Size(0, tDateValue.Font.Height + 4);
        }
        private bool IsEllipsis
        {
            get {
                // True when at least one header field is cutting its text off with an ellipsis.
                if (tSubject.IsEllipsis || tFrom.IsEllipsis || tDateValue.IsEllipsis || tToList.IsEllipsis || tCcList.IsEllipsis
                || tBccList.IsEllipsis)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }            
        }

        private bool HasMultipleLines
        {
            get
            {
                // Sends the same window message to each of the six header fields and reports true
                // when any result is above 1.
                if ((int)Win32.SendMessage(tSubject.Handle,0x00ba, 0, 0) > 1 || (int)Win32.SendMessage(tFrom.Handle, 0x00ba, 0, 0) > 1 ||
                    (int)Win32.SendMessage(tDateValue.Handle, 0x00ba, 0, 0) > 1 ||(int)Win32.SendMessage(tToList.Handle, 0x00ba, 0, 0) > 1 ||
                    (int)Win32.SendMessage(tCcList.Handle, 0x00ba, 0, 0) > 1 || (int)Win32.SendMessage(tBccList.Handle, 0x00ba, 0, 0) > 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }            
        }

        private int MaxLableWidth
        {
            get
            {
                // Only the From, Date and To labels of non-empty fields count; with all three
                // empty the width is 0.
                var sizeList = new List<int>();

                if (!string.IsNullOrEmpty(tFrom.Text))
                {
                    sizeList.Add(lFrom.Width);
                }
                if (!string.IsNullOrEmpty(tDateValue.Text))
                {
                    sizeList.Add(lDate.Width);
                }
                if (!string.IsNullOrEmpty(tToList.Text))
                {
                    sizeList.Add(lTo.Width);
                }
                return GetMaxValue(sizeList);
            }
        }

        private int GetMaxValue(List<int> array)
        {
            // Starts at 0, so an empty list or one with only negative values gives 0.
            var maximum = 0;
            for (var x = 0; x < array.Count; x++)
            {
                if (array[x] > maximum)
                {
                    maximum = array[x];
                }
            }
            return maximum;
        }

        public string BodyPanelName
        {
            get { return BodyPanel.Name;}
        }

        private void bCloseControl_Click(object sender, EventArgs e)
        {
            try
            {
                mPublisher.Log(LogType.debug, "[UGPreview] Close Click");
                // The close itself is left to the controller; the preview only sends the request.
                mPublisher.Notify(UGCommand.ClosePreview, null, ControlOwned.ToString());
            }
            catch (Exception ex)
            {
                Log(LogType.error, "bCloseControl_Click Error: " + ex.Message + " " + ex.StackTrace);
            }

        }

        private void bCloseControl_MouseEnter(object sender, EventArgs e)
        {
            try
            {
                // Hovering shows the black cross, and leaving brings back the grey one set in the
                // constructor.
                bCloseControl.Image = Images.CrossBlack.ToBitmap();
            }
            catch (Exception ex)
            {
                Log(LogType.error, "bCloseControl_MouseEnter Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void bCloseControl_MouseLeave(object sender, EventArgs e)
        {
            try
            {
                bCloseControl.Image = Images.CrossGrey.ToBitmap();
            }
            catch (Exception ex)
            {
                Log(LogType.error, "bCloseControl_MouseLeave Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Gets and sets custom or basic browser, depends on Settings.ShowHtmlMsg
        /// </summary>
        private Control BodyControl
        {
            set
            {                
                // Only when body preview is allowed is the control hosted: pinned to the top left,
                // sized, and made the only child of BodyPanel.
                if (mPublisher.ShowPreviewBody && CanShowBody)
                {
                    _bodyControl = value;
                    _bodyControl.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                    IBodyControl = _bodyControl as IBodyControl;
                    SetBodyControlSize();
                    _bodyControl.TabIndex = 0;
                    _bodyControl.TabStop = true;
                    BodyPanel.Controls.Clear();
                    BodyPanel.Controls.Add(_bodyControl);
                    if (_bodyControl.GetType() == typeof(RichTextBox50W))
                    {
                        ((RichTextBox50W)_bodyControl).VisibleVScrollChanged += RichTextBox50W_VisibleVScrollChanged; 
                    }
                }
                else
                {
                    // When the body is hidden, a placeholder Control and a zero-height
                    // RichTextBox50W are used; the RichTextBox50W is not added to any panel, so
                    // both fields are non-null in either branch.
                    _bodyControl = new Control { TabStop = false };
                    IBodyControl = new RichTextBox50W { Height = 0 };
                }
            }
        }

        /// <summary>
        /// Sets focus on bodyControl
        /// </summary>
        public void FocusBodyControl()
        {
            // Does nothing when body preview is off, so focus is not sent to the placeholder.
            if (_bodyControl != null && mPublisher.ShowPreviewBody && CanShowBody)
            {
                _bodyControl.Focus();
            }
        }
        /// <summary>
        /// Sets delegates to Browser onScroll function
        /// </summary>
        private void InitDelegate()
        {
            // Subscribes first so the scroll update and layout below already see body events.
            IBodyControl.VScrollEvent += _bodyControl_VScroll;
            IBodyControl.ScrollInfoChanged += BodyControlScrollInfoChanged;
            UpdateScrollInfo();
            UpdateControlsPosition();
        }

        /// <summary>
        /// Resets delegate to Browser onScroll function
        /// </summary>
        public void ReInitDelegate()
        {                                     
            // Only detaches the two handlers that InitDelegate added; nothing here adds them back.
            IBodyControl.VScrollEvent -= _bodyControl_VScroll;
            IBodyControl.ScrollInfoChanged -= BodyControlScrollInfoChanged;
        }

        /// <summary>
        /// Chrominum based control need's additional update
        /// </summary>
        private void BodyControlScrollInfoChanged(object sender, EventArgs e)
        {
            // While SetBodyControlSize is resizing, waits up to 500 ms for the handle it sets
            // afterwards. An AutoResetEvent that was set with no waiter stays signaled, so the
            // next wait returns at once.
            if (_preventScrollInfoChanged)
            {
                _preventScrollInfoChangedWaitHandle.WaitOne(500);
            }
            UpdateScrollInfo();
            _bodyControl.Invalidate();
        }

        /// <summary>
        /// MainPanel scroll handler
        /// </summary>
        private void _bodyControl_VScroll(object sender, EventArgs e)
        {
            // A user scroll in the body moves the outer bar. A scroll started by
            // SetBodyControlScrollPos is skipped once and the flag is cleared.
            if (!_skipBodyScrollEvent)
            {
                SetMainScrollPos(ScrollControl.Left);
            }
            else
            {
                _skipBodyScrollEvent = false;
            }
        }

        private void SetBodyControlSize(bool vScrollVisibility = false)
        {
            if (_bodyControl != null)
            {
                // Blocks RichTextBox50W_VisibleVScrollChanged for the length of the resize.
                _skipVScrollVisibilityChangeEvent = true;
                // Pinned to the top left: a later resize of the panel must not move the body.
                _bodyControl.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                _bodyControl.Location = new Point(0, 0);
                // The body keeps at least 1 px of height. Under an expanded header taller than the
                // pane the panel has none; a body of no height that is wider than the auto-scrolling
                // panel gives the panel's own vertical bar the range 0..-1, and its next layout,
                // which puts that bar back to 0, then fails.
                var bodyHeight = Math.Max(BodyPanel.Height, 1);

                // While the body shows its own vertical bar, it is made wider than BodyPanel by
                // the bar width, so that bar falls outside the panel; a 472 px panel with a 17 px
                // offset gives 489.
                if (IBodyControl.VerticalScrollBarVisible | vScrollVisibility)
                {
                    var offSet = _bodyPanelScrollOffset;
                    if (_bodyControl.GetType() == typeof(UGWebBrowser) && Program.DpiX > 96)
                    {
                        // HTML scrollbar doesn't use theme properly in big dpi 
                        offSet = 17;
                    }
                    // Raised around the resize so BodyControlScrollInfoChanged waits until the new
                    // size is in place.
                    _preventScrollInfoChanged = true;
                    _bodyControl.Size = new Size(BodyPanel.Width + offSet, bodyHeight);
                    _preventScrollInfoChanged = false;
                    _preventScrollInfoChangedWaitHandle.Set();
                }
                else
                {                    
                    // If fitting the body to the panel width makes its bar appear, the method runs
                    // once more with the wide size.
                    _bodyControl.Size = new Size(BodyPanel.Width, bodyHeight);
                    if (IBodyControl.VerticalScrollBarVisible)
                    {
                        SetBodyControlSize(true);
                    }
                }
                _skipVScrollVisibilityChangeEvent = false;
            }
        }

        private void RichTextBox50W_VisibleVScrollChanged(object sender, EventArgs e)
        {
            // Changes caused by a resize in progress are ignored; only changes from the body's own
            // content cause a new size.
            if (_skipVScrollVisibilityChangeEvent)
            {
                return;
            }
            _skipVScrollVisibilityChangeEvent = true;
            SetBodyControlSize();   
            _skipVScrollVisibilityChangeEvent = false;
        }

        /// <summary>
        /// Offset for vertical scroll on AttachmentsGrid
        /// </summary>
        private void SetAttachControlSize()
        {
            // Without attachments the grid keeps its size. When the outer bar is visible the grid
            // is one bar width wider than AttachPanel, and the panel clips that strip.
            if (_hasAttachments)
            {
                attachmentsGrid.Location = new Point(0, 0);
                var width = vScrollBar1.Visible ? AttachPanel.Width + SystemInformation.VerticalScrollBarWidth : AttachPanel.Width;
                attachmentsGrid.Size = new Size(width, AttachPanel.Height - 1);
            }
        }

        /// <summary>
        /// Gets the small change delta for basic brwoser
        /// </summary>
        private int SmallChange => _bodyControl.Font.Height;

        /// <summary>
        /// Sets actual size to BodyPanel
        /// </summary>
        private void SetPanelSize(int width)
        {
            // Keeps the height and sets the width, then runs the body sizing again so the body's
            // bar overlap is updated.
            BodyPanel.Size = new Size(width, BodyPanel.Height);
            SetBodyControlSize();         
        }

        /// <summary>
        /// Checks visibility of vertical scrollbar, if changed - resizes body panel
        /// </summary>    
        private bool CheckPanelResize()
        {
            // Compares the body's bar visibility with the last value seen; on a change it resizes
            // the panel, stores the new state and returns true so the caller reads the scroll info
            // again.
            if (IBodyControl.VerticalScrollBarVisible && !_lastSbVisibility)
            {
                SetPanelSize(BodyPanel.Width);
                _lastSbVisibility = true;
                return true;
            }

            if (!IBodyControl.VerticalScrollBarVisible && _lastSbVisibility)
            {
                SetPanelSize(BodyPanel.Width);
                _lastSbVisibility = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Updates scroll info for MainPanel
        /// </summary>
        private void UpdateScrollInfo()
        {
            // Nothing can be decided before the controller is set in the constructor.
            if (mPublisher == null) return;
            try
            {
                // With no attachments pane and no body, and the header not expanded, there is
                // nothing to scroll and the outer bar is hidden.
                if (!mPublisher.ShowPreviewAttachments || !_hasAttachments)
                {
                    if (!mPublisher.ShowPreviewBody && !_isMaximized)
                    {
                        vScrollBar1.Visible = false;
                        return;
                    }
                }
                var si = new Win32.SCROLLINFO();
                // When the body is shown but gives no scroll info, the bar is left exactly as it
                // is.
                if (!mPublisher.ShowPreviewBody || IBodyControl.GetScrollInfo(ref si))
                {
                    // A panel resize can change the body's range, so the info is read again.
                    if (CheckPanelResize() && mPublisher.ShowPreviewBody)
                    {
                        IBodyControl.GetScrollInfo(ref si);
                    }
                    if (!mPublisher.ShowPreviewBody || !IBodyControl.VerticalScrollBarVisible)
                    {
                        // The bar is hidden when nothing overflows: the body has no bar, the
                        // header is at the top, the grid has no bar of its own and the header is
                        // not expanded.
                        if (HeaderPanel.Location.Y == 0)
                        {
                            if (!_hasAttachments || attachmentsGrid.VScrollBar == null || !mPublisher.ShowPreviewAttachments)
                            {
                                if (!_isMaximized)
                                {
                                    vScrollBar1.Visible = false;
                                    return;
                                }
                            }
                        }
                    }
                    vScrollBar1.Visible = true;
                    if (_hasAttachments)
                    {
                        // Right after an outer bar scroll the grid rows are not rebuilt; the flag
                        // set in vScrollBar1_ValueChanged is cleared instead.
                        if (!_skipReInitAttachmentsRows)
                        {
                            var smallRowHeight = attachmentsGrid.Rows.Grid.AutoSizeMinHeight;
                            // Pads the grid with blank rows until rows times the minimum row
                            // height reach both the body's range and the grid's client height.
                            // With 3 files, 20 px rows and nMax 400 the count starts at 5 and ends
                            // at 20.
                            var allRowCunt = _attachmentsCount + 2;

                            if (IBodyControl.VerticalScrollBarVisible && allRowCunt * smallRowHeight < si.nMax)
                            {
                                do
                                {
                                    allRowCunt++;
                                }
                                while ((allRowCunt) * smallRowHeight < si.nMax
                                       || (allRowCunt) * smallRowHeight < attachmentsGrid.ClientSize.Height);
                                attachmentsGrid.Redim(allRowCunt, attachmentsGrid.ColumnsCount);

                                if (attachmentsGrid.VScrollBar != null)
                                {
                                    attachmentsGrid.VScrollBar.Visible = false;
                                }
                            }
                        }
                        else
                        {
                            _skipReInitAttachmentsRows = false;
                        }
                    }

                    vScrollBar1.Minimum = 0;
                    // The grid's bar sets the range unless the body has a bar and the body's range
                    // plus the header height is larger, or the grid has no bar. For example nMax
                    // 800 with a 101 px header gives a Maximum of 901.
                    var needAttachemtsScrollBar = (attachmentsGrid.VScrollBar == null ||
                                               (si.nMax + HeaderPanel.Height) >
                                               attachmentsGrid.VScrollBar.Maximum) &&
                                               IBodyControl.VerticalScrollBarVisible;
                    vScrollBar1.Maximum = attachmentsGrid.VScrollBar != null
                        ? needAttachemtsScrollBar ? si.nMax + HeaderPanel.Height : attachmentsGrid.VScrollBar.Maximum
                        : si.nMax + HeaderPanel.Height;
                    vScrollBar1.SmallChange = SmallChange;
                    // One page is the body's page plus the part of the header still in view,
                    // limited to MainPanel's height; a 140 px page, a 101 px header at Y -50 and a
                    // 242 px MainPanel give 191. A negative result falls back to MainPanel's
                    // height.
                    var largeChange = Math.Min((int)si.nPage + HeaderPanel.Height + HeaderPanel.Location.Y, MainPanel.Height);
                     
                    if (largeChange < 0)
                    {
                        largeChange = MainPanel.Height;
                    }

                    // The larger of this page and the grid bar's page is used.
                    vScrollBar1.LargeChange = attachmentsGrid.VScrollBar == null || largeChange > attachmentsGrid.VScrollBar.LargeChange
                        ? largeChange : attachmentsGrid.VScrollBar.LargeChange;
                    // When one page covers the whole range and MainPanel is tall enough, the bar
                    // is hidden again.
                    if (vScrollBar1.LargeChange == vScrollBar1.Maximum && MainPanel.Height >= vScrollBar1.Maximum)
                    {
                        vScrollBar1.Visible = false;
                    }

                    if (attachmentsGrid.VScrollBar != null && attachmentsGrid.VScrollBar.Visible)
                    {
                        attachmentsGrid.VScrollBar.Visible = false;
                    }
                    // Refits the find panel to panel1's width after each scroll update.
                    SetFilterPanelSize();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.error, "UpdateScrollInfo Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        private enum ScrollControl
        {
            Left,
            Right
        }

        /// <summary>
        /// Sets scrolling on HeaderPanel and on AttachmentsGrid
        /// BodyPanel scroll calls UpdateScrollInfo()
        /// </summary>    
        private void SetMainScrollPos(ScrollControl scrollControl)
        {
            if (scrollControl == ScrollControl.Left)
            {
                // Left means the body moved: the outer value is the body position plus the hidden
                // part of the header. With the header at -101 and the body at 200 this gives 301,
                // which vScrollBar1_ValueChanged maps back to body position 200. A value outside
                // the bar's range throws.
                vScrollBar1.Value = IBodyControl.VerticalPosition - HeaderPanel.Location.Y;
            }
            else
            {
                // Right means the grid moved: the outer bar copies the grid bar's value.
                vScrollBar1.Value = attachmentsGrid.VScrollBar.Value;
            }
        }

        /// <summary>
        /// MainPanel scroll handler
        /// </summary>
        private void vScrollBar1_ValueChanged(object sender, EventArgs e)
        {
            // Makes the next UpdateScrollInfo skip rebuilding the grid rows.
            _skipReInitAttachmentsRows = true;
            // Below the header height the header slides up and the body stays at its top; from
            // there on the header is out of view and the rest goes to the body. With a 101 px
            // header, value 40 puts the header at -40 and the panel at 61, and value 250 hides the
            // header and scrolls the body to 149.
            if (vScrollBar1.Value < HeaderPanel.Height)
            {
                // header with subject, from, to, date fields is visible
                BodyPanel.Invalidate();
                HeaderPanel.Location = new Point(HeaderPanel.Location.X, -vScrollBar1.Value);
                BodyPanel.Location = new Point(BodyPanel.Location.X, HeaderPanel.Height - vScrollBar1.Value);
                BodyPanel.Size = new Size(BodyPanel.Width, LeftScrollPanel.Height - HeaderPanel.Height - HeaderPanel.Location.Y + 1);
                SetBodyControlScrollPos(0);
            }
            else
            {
                // header is invisible
                HeaderPanel.Location = new Point(HeaderPanel.Location.X, -HeaderPanel.Height);
                BodyPanel.Location = new Point(BodyPanel.Location.X, 0);
                BodyPanel.Size = new Size(BodyPanel.Width, LeftScrollPanel.Height + 1);
                SetBodyControlScrollPos(vScrollBar1.Value - HeaderPanel.Height);
            }
            // The grid follows the outer bar, and the body is sized again because the panel height
            // has just changed.
            SetAttachmentsGridScrollPos();
            SetBodyControlSize();
            _bodyControl.Invalidate();
            filterToggleButton.Invalidate();

        }

        // Sets the vertical scroll position of the body control.
        private void SetBodyControlScrollPos(int value)
        {
            // Marks the body scroll event that this assignment raises, so _bodyControl_VScroll
            // does not send it back to the outer bar.
            _skipBodyScrollEvent = true;
            IBodyControl.VerticalPosition = value;
        }

        private void SetAttachmentsGridScrollPos()
        {
            try
            {
                if (attachmentsGrid.VScrollBar != null)
                {
                    // Turned off around the assignment so the grid's position event does not call
                    // SetMainScrollPos again.
                    _needPerformGridScrollEvent = false;
                    // Normally the grid copies the outer value; when the outer bar is at its
                    // bottom and the grid's last position, Maximum minus LargeChange, is larger,
                    // the grid jumps to that last position.
                    var step = attachmentsGrid.VScrollBar.Maximum - attachmentsGrid.VScrollBar.LargeChange;
                    attachmentsGrid.VScrollBar.Value = VScrollMaxValueState && step > vScrollBar1.Value ?
                       step : vScrollBar1.Value;

                    _needPerformGridScrollEvent = true;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.error, "SetListGridScrollPos Error: " + ex.Message + " " + ex.StackTrace);
            }          
        }

        private void attachmentsGrid_VScrollPositionChanged(object sender, ScrollPositionChangedEventArgs e)
        {
            // Position changes made by SetAttachmentsGridScrollPos are ignored; only user scrolls
            // in the grid move the outer bar.
            if (!_needPerformGridScrollEvent)
            {
                return;
            }
            SetMainScrollPos(ScrollControl.Right);
        }

        public VScrollBar VerticalScrollBar
        {
            get { return vScrollBar1; }
        }

        private void attachmentsGrid_Resize(object sender, EventArgs e)
        {
            // The grid may show its own bar again after a resize, so it is hidden each time.
            if (attachmentsGrid.VScrollBar != null)
            {
                attachmentsGrid.VScrollBar.Visible = false;
            }
        }

        private void attachmentsGrid_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // Only a left double-click whose event object is exactly MouseEventArgs, over a
                // cell whose Tag is a FileInfo with non-empty text, opens the attachment.
                if (e.GetType() == typeof(MouseEventArgs) && ((MouseEventArgs)e).Button == MouseButtons.Left)
                {
                    var grid = (Grid)sender;
                    if (grid.MouseCell != null && grid.MouseCell.Tag != null && grid.MouseCell.Tag.GetType() == typeof(FileInfo))
                    {
                        if (!string.IsNullOrEmpty(grid.MouseCell.Tag.ToString()))
                        {
                            mPublisher.Notify(UGCommand.OpenAttachment, grid.MouseCell.Tag, ControlOwned.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.error, "attachmentsGrid_DoubleClick Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void attachmentsGrid_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Return)
                {
                    var cell = attachmentsGrid.FocusCell;
                    // A focus cell with a null Tag throws here; the catch only logs it.
                    if (cell != null && cell.Tag.GetType() == typeof(FileInfo))
                    {
                        if (!string.IsNullOrEmpty(cell.Tag.ToString()))
                        {
                            mPublisher.Notify(UGCommand.OpenAttachment, cell.Tag, ControlOwned.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.error, "attachmentsGrid_KeyDown Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private static int CompareAttachments(FileInfo x, FileInfo y)
        {
            // A null name on either side compares as equal; all other pairs are ordered by
            // NodeSorter.
            if (x.Name == null)
            {
                return 0;
            }
            if (y.Name == null)
            {
                return 0;
            }
            return NodeSorter.Compare(x.Name, y.Name);

        }

        private void attachmentsGrid_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // A drag starts only with the left button held and the cursor moved since the
                // press recorded in attachmentsGrid_MouseDown.
                if (e.Button != MouseButtons.Left || _attachMousePosition == Cursor.Position)
                {
                    return;
                }
                Position position = attachmentsGrid.PositionAtPoint(new Point(e.X, e.Y));
                // Dragging from an unselected row replaces the selection with that row, so what is
                // dragged matches what is under the pointer.
                if (!attachmentsGrid.Selection.Contains(position))
                {
                    attachmentsGrid.SetFocusCell(null);
                    attachmentsGrid.Selection.Clear();
                    attachmentsGrid.Selection.Add(position);
                }
                var attachToDragaDrop = new List<FileInfo>();
                if (attachmentsGrid.Selection != null && attachmentsGrid.Selection.SelectedRows.Length != 0)
                {
                    foreach (ICellVirtual cellVirtual in attachmentsGrid.Selection.GetCells())
                    {
                        var cell = (ICell)cellVirtual;
                        if (cell != null && cell.Tag != null)
                        {
                            var attach = cell.Tag as FileInfo;
                            if (attach != null)
                            {
                                attachToDragaDrop.Add(attach);
                            }
                        }
                    }
                }

                if (attachToDragaDrop.Count > 0)
                {
                    // Tagged file cells in the selection go to the controller, which does the drag
                    // itself; nothing is sent when none are found.
                    mPublisher.Notify(UGCommand.DoDragDropAttachments, attachToDragaDrop, ControlOwned.ToString());
                }
            }
            catch (Exception ex)
            {
                Log(LogType.error, "attachmentsGrid_MouseMove Error: " + ex.Message + " " + ex.StackTrace);
            }  
           
        }

        private void attachmentsGrid_CellGotFocus(object sender, PositionCancelEventArgs e)
        {
            try
            {
                var cell = (ICell)e.Cell;
                // Tagless cells such as the count header refuse focus; if no cell has focus, focus
                // goes to the first file row instead.
                if (cell != null && cell.Tag == null)
                {
                    e.Cancel = true;
                    if (attachmentsGrid.FocusCell == null)
                    {
                        attachmentsGrid.SetFocusCell(new Position(1, 0));
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.error, "attachmentsGrid_CellGotFocus Error: " + ex.Message + " " + ex.StackTrace);
            }           
        }

        public override void Notification(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                // An empty toElement is a broadcast; any other value must match this preview's
                // ControlOwned.
                if (ControlOwned.ToString() != toElement && !string.IsNullOrEmpty(toElement))
                {
                    return;
                }
                switch (command)
                {
                    case UGCommand.SaveSelectedAttachments:
                        SaveSelectedAttachments();
                        break;
                    case UGCommand.SaveAllAttachments:
                        // Save all from the controller is ignored while the preview is hidden or
                        // has no attachments.
                        if (Visible)
                        {
                            if (AttachmentsList.Count > 0)
                            {
                                mPublisher.Notify(UGCommand.SaveAttachments, AttachmentsList, ControlOwned.ToString());
                            }
                        }
                        break;
                    case UGCommand.MainFormActivated:
                        // Focus colors are switched only when a body is shown; on activation, only
                        // if the grid holds focus.
                        if (HasBodyPanel && attachmentsGrid.ContainsFocus)
                        {
                            SetFocusedAttachGridColors();
                        }
                        break;
                    case UGCommand.MainFormDeactivate:
                        if (HasBodyPanel)
                        {
                            SetUnfocusedAttachGridColors();
                        }
                        break;
                    case UGCommand.ReinizializeStrings:
                        // Strings are reloaded first because label widths change the layout.
                        InitializeStrings();
                        UpdateControlsPosition();
                        break;
                    default:
                        base.Notification(command, obj, toElement);
                        break;

                }
            }
            catch (Exception ex)
            {
                Log(LogType.error, "Notification Error: " + command + " " + ex.Message + " " + ex.StackTrace);
            }          
        }

        public void SetErrorText(string text)
        {
            // Shown on the next layout pass, when UpdateControlsPosition adds the box and moves
            // the subject below it.
            tbError.Text = text;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            try
            {
                // Escape is taken even when the find panel is already closed, unless closing
                // throws.
                if (keyData == Keys.Escape)
                {
                    CloseAndClearFilterPanel();
                    return true;
                }
                // Shift+Tab from the first header field hands focus back to the item list; the
                // exact key match leaves other combinations alone.
                if (keyData == (Keys.Shift | Keys.Tab))
                {
                    Control control = FirstHeaderControl();
                    if (control != null && control.Focused)
                    {
                        mPublisher.Notify(UGCommand.FocusItemList, null, ControlOwned.ToString());
                        return true;
                    }
                }
                if (keyData == Keys.Tab)
                {
                    var control = LastHeaderControl();
                    // Tab leaves the preview for the tree from the last header field when there is
                    // neither body nor attachments, from the body when there are no attachments,
                    // and from the focused grid.
                    if (control != null && control.Focused && !HasBodyPanel && !HasAttachmentsPanel
                        || ((HasBodyPanel && _bodyControl.Focused && !HasAttachmentsPanel)
                        || (HasAttachmentsPanel && UGController.ControlIsFocused(attachmentsGrid))))
                    {
                        mPublisher.SelectTreeAfterTab(ControlOwned);
                        return true;
                    }
                    else if (HasBodyPanel && _bodyControl.Focused)
                    {
                        // Tab from the body goes to the grid, focusing the first file row when
                        // nothing is focused or selected.
                        if (HasAttachmentsPanel)
                        {
                            if (attachmentsGrid.FocusCell == null && attachmentsGrid.Selection.Count == 0)
                            {
                                attachmentsGrid.SetFocusCell(new Position(1, 0));
                            }

                            attachmentsGrid.SetFocusOnCells();
                        }
                        else
                        {
                            mPublisher.SelectTreeAfterTab(ControlOwned);
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.error, "ProcessCmdKey Error: " + ex.Message + " " + ex.StackTrace);
            } 

            return base.ProcessCmdKey(ref msg, keyData);
        }

        

        private Control FirstHeaderControl()
        {
            try
            {
                // Order of precedence: a visible error box, the subject, the expand or collapse
                // button, then the non-label header control with the lowest TabIndex.
                if (!string.IsNullOrEmpty(tbError.Text) && tbError.Visible)
                {
                    return tbError;
                }
                if (tSubject.Visible)
                {
                    return tSubject;
                }
                if (bExpand.Visible)
                {
                    return bExpand;
                }
                if (bCollapse.Visible)
                {
                    return bCollapse;
                }
                Control firstControl = null;
                // Starts at int.MaxValue so any visible non-label control has a lower TabIndex.
                var num = 2147483647;
                foreach (Control control in HeaderPanel.Controls)
                {
                    if (control.GetType() != typeof(Label) && control.TabIndex < num && control.Visible)
                    {
                        firstControl = control;
                        num = control.TabIndex;
                    }
                }
                return firstControl;
            }
            catch (Exception ex)
            {
                Log(LogType.error, "LastHeaderControl Error: " + ex.Message + " " + ex.StackTrace);
            }
            return null;
           
        }

        
        private Control LastHeaderControl()
        {
            try
            {
                Control lastControl = null;
                var num = -1;
                foreach (Control control in HeaderPanel.Controls)
                {
                    // Picks the visible non-label with the highest TabIndex; with the designer
                    // indexes this is tBccList when shown, otherwise tCcList, then tToList.
                    if (control.GetType() != typeof(Label) && control.TabIndex > num && control.Visible)
                    {
                        lastControl = control;
                        num = control.TabIndex;
                    }
                }
                return lastControl;
            }
            catch (Exception ex)
            {
                Log(LogType.error, "LastHeaderControl Error: " + ex.Message + " " + ex.StackTrace);
            }
            return null;    
            
        }

        private void attachmentsGrid_Leave(object sender, EventArgs e)
        {
            try
            {
                SetUnfocusedAttachGridColors();
            }
            catch (Exception ex)
            {
                Log(LogType.error, "attachmentsGrid_Leave Error: " + ex.Message + " " + ex.StackTrace);
            } 
        }

        private void attachmentsGrid_Enter(object sender, EventArgs e)
        {
            try
            {
                SetFocusedAttachGridColors();
            }
            catch (Exception ex)
            {
                Log(LogType.error, "attachmentsGrid_Enter Error: " + ex.Message + " " + ex.StackTrace);
            } 
        }

        private void SetFocusedAttachGridColors()
        {
            try
            {
                SetCellsColors(_focusedAttachActiveBackColor, _focusedAttachActiveForeColor);
                attachmentsGrid.InvalidateCells();
            }
            catch (Exception ex)
            {
                Log(LogType.error, "SetFocusedAttachGridColors Error: " + ex.Message + " " + ex.StackTrace);
            } 
        }

        private void SetUnfocusedAttachGridColors()
        {
            try
            {
                SetCellsColors(_focusedAttachInactiveBackColor, _focusedAttachInactiveForeColor);
                attachmentsGrid.InvalidateCells();
            }
            catch (Exception ex)
            {
                Log(LogType.error, "SetUnfocusedAttachGridColors Error: " + ex.Message + " " + ex.StackTrace);
            } 
        }

        private void SetCellsColors(Color backColor, Color foreColor)
        {
            foreach (var cell in _attachmentFileCells)
            {
                // Only the focus colors change, and each file cell has its own visual model, so
                // the header and other previews keep theirs.
                cell.VisualModel.FocusBackColor = backColor;
                cell.VisualModel.FocusForeColor = foreColor;
            }
        }

        private void filterToggleButton_StateChanged(object sender, EventArgs e)
        {
            try
            {
                // The toggle's new state decides the action; turning it off also forgets the last
                // query, so expand and collapse stop sending it again.
                if (filterToggleButton.ToggleState)
                {
                    ShowFilterPanel();
                }
                else
                {
                    CloseAndClearFilterPanel();
                    _lastFilterQuery = string.Empty;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.error, "filterToggleButton_StateChanged Error: " + ex.Message + " " + ex.StackTrace);
            }      

        }

        public void CloseAndClearFilterPanel(bool activate = true)
        {
            // The basic controls were shifted only when the panel opened, so a closed panel
            // leaves them where they are.
            if (!FilterPanel.Visible)
            {
                return;
            }
            // Order: hide the panel, move the basic controls back up, send an empty query so
            // existing highlights are cleared, then empty the text box and put the toggle button
            // back.
            ChangeFilterVisibility(false);
            ShiftBasicControl(-FilterPanel.Height);
            SendSearchQuery(string.Empty);
            FilterPanel.FilterText.Text = string.Empty;
            UpdateToggleButtonLocation();                
            if (activate)
            {
                ActiveControl = this;
            }
        }
       
        private void filterPanelAnimationTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                var filterPanelYEnd = panel1.Location.Y + 2;

                // Moves the panel down by one step, never past 2 px below panel1's top.
                var y = Math.Min(FilterPanel.Location.Y + IncrementHeightPerTick, panel1.Location.Y + 2);
                FilterPanel.Location = new Point(FilterPanel.Location.X, y);
                FilterPanel.Invalidate();

                // The toggle button only moves down, following the panel until it reaches the text
                // box row.
                if (VisibleFilterToggleButtonLocationY > filterToggleButton.Location.Y)
                {
                    filterToggleButton.Location = new Point(filterToggleButton.Location.X, VisibleFilterToggleButtonLocationY);
                }
                filterToggleButton.Invalidate();

                // Stops once the panel reaches its end position.
                if (y == filterPanelYEnd)
                {
                    filterPanelAnimationTimer.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.error, "filterPanelAnimationTimer_Tick Error: " + ex.Message + " " + ex.StackTrace);
            }        
        }

        private void FilterButtonOnClick(object sender, EventArgs eventArgs)
        {
            var query = FilterPanel.FilterText.Text;
            // An empty find box sends nothing.
            if (!string.IsNullOrEmpty(query))
            {
                SendSearchQuery(query);
            }
        }

        private void SendSearchQuery(string query)
        {
            // Asks for the query in the current object only, through the HaveWords field.
            var request = new FindQuery
            {
                FindIn = new List<ObjId> { CurrentObjId },
                FindFields =
                    new List<FindField> { new FindField { FieldName = "HaveWords", FindString = query } }
            };
            // Lists the query for every area: sender, recipients, subject, attachment names, body
            // and date, so all matches can be highlighted.
            var found = new HighlightedWords();
            found.FoundInFrom.Add(query);
            found.FoundInTo.Add(query);
            found.FoundInSubject.Add(query);
            found.FoundInAttachName.Add(query);
            found.FoundInBody.Add(query);
            found.FoundInSent.Add(query);
            found.FoundInBcc.Add(query);
            found.FoundInCc.Add(query);
            found.ResultsFoundIn = 1015;

            mPublisher.OnGotFilteredWords(request, found, ControlOwned.ToString());
            // Stored even when empty, as CloseAndClearFilterPanel sends it.
            _lastFilterQuery = query;

        }

        protected override void Dispose(bool disposing)
        {
            // Releases the components container, which owns the context menu, tooltip and timer,
            // then the base control's resources.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the control tree: panel1 holds the find panel, buttons, subject and MainPanel;
        /// MainPanel holds LeftScrollPanel (header and body), the outer bar and AttachPanel with
        /// the grid. Positions and sizes set here are only starting values; UpdateControlsPosition
        /// replaces most of them on the first resize.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(UGItemPreview));
            bExpand = new Button();
            panel1 = new Panel();
            FilterPanel = new FilterPanel();
            bCollapse = new Button();
            bCloseControl = new PictureBox();
            filterToggleButton = new TransparentToggleButton();
            tSubject = new TextBoxEllipsis();
            textboxCtxMenu = new ContextMenuStrip(components);
            menuCopy = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            menuSelectAll = new ToolStripMenuItem();
            MainPanel = new Panel();
            LeftScrollPanel = new Panel();
            HeaderPanel = new Panel();
            lBcc = new Label();
            tBccList = new TextBoxEllipsis();
            lCc = new Label();
            tCcList = new TextBoxEllipsis();
            lFrom = new Label();
            lTo = new Label();
            tDateValue = new TextBoxEllipsis();
            tToList = new TextBoxEllipsis();
            lDate = new Label();
            tFrom = new TextBoxEllipsis();
            BodyPanel = new Panel();
            vScrollBar1 = new VScrollBar();
            AttachPanel = new Panel();
            attachmentsGrid = new Grid();
            buttonToolTip = new ToolTip(components);
            filterPanelAnimationTimer = new System.Windows.Forms.Timer(components);
            panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)bCloseControl).BeginInit();
            textboxCtxMenu.SuspendLayout();
            MainPanel.SuspendLayout();
            LeftScrollPanel.SuspendLayout();
            HeaderPanel.SuspendLayout();
            AttachPanel.SuspendLayout();
            SuspendLayout();
            // 
            // bExpand
            // 
            bExpand.BackColor = SystemColors.Window;
            bExpand.FlatAppearance.BorderSize = 0;
            bExpand.FlatStyle = FlatStyle.Flat;
            bExpand.Image = (Image)resources.GetObject("bExpand.Image");
            bExpand.Location = new Point(289, 16);
            bExpand.Name = "bExpand";
            bExpand.Size = new Size(16, 16);
            bExpand.TabIndex = 2;
            bExpand.UseVisualStyleBackColor = false;
            bExpand.Click += bExpand_Click;
            // 
            // panel1
            // 
            panel1.Controls.Add(FilterPanel);
            panel1.Controls.Add(bCollapse);
            panel1.Controls.Add(bExpand);
            panel1.Controls.Add(bCloseControl);
            panel1.Controls.Add(filterToggleButton);
            panel1.Controls.Add(tSubject);
            panel1.Controls.Add(MainPanel);
            panel1.Dock = DockStyle.Fill;
            panel1.Location = new Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new Size(633, 277);
            panel1.TabIndex = 0;
            // 
            // FilterPanel
            // 
            FilterPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            FilterPanel.BackColor = SystemColors.Control;
            FilterPanel.ClickButtonWhenEnterPressed = true;
            FilterPanel.ColumnsBoxVisible = false;
            FilterPanel.DrawBorder = orui_classic.src.WELVATOR.UserControls.FilterPanel.DrawBorderType.Bottom;
            FilterPanel.FilterButtonText = "Find";
            FilterPanel.Location = new Point(0, -34);
            FilterPanel.Name = "FilterPanel";
            FilterPanel.SelectFilteredItemsBoxVisible = false;
            FilterPanel.Size = new Size(630, 34);
            FilterPanel.TabIndex = 3;
            FilterPanel.Visible = false;
            // 
            // bCollapse
            // 
            bCollapse.BackColor = SystemColors.Window;
            bCollapse.FlatAppearance.BorderSize = 0;
            bCollapse.FlatStyle = FlatStyle.Flat;
            bCollapse.Image = (Image)resources.GetObject("bCollapse.Image");
            bCollapse.Location = new Point(291, 16);
            bCollapse.Name = "bCollapse";
            bCollapse.Size = new Size(16, 16);
            bCollapse.TabIndex = 3;
            bCollapse.UseVisualStyleBackColor = false;
            bCollapse.Click += bCollapse_Click;
            // 
            // bCloseControl
            // 
            bCloseControl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bCloseControl.Location = new Point(619, 6);
            bCloseControl.Name = "bCloseControl";
            bCloseControl.Size = new Size(10, 10);
            bCloseControl.TabIndex = 20;
            bCloseControl.TabStop = false;
            bCloseControl.Click += bCloseControl_Click;
            bCloseControl.MouseEnter += bCloseControl_MouseEnter;
            bCloseControl.MouseLeave += bCloseControl_MouseLeave;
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
            filterToggleButton.Location = new Point(590, 8);
            filterToggleButton.Name = "filterToggleButton";
            filterToggleButton.Opacity = 70;
            filterToggleButton.Size = new Size(16, 16);
            filterToggleButton.TabIndex = 3;
            filterToggleButton.TabStop = false;
            filterToggleButton.ToggleState = false;
            filterToggleButton.TranspKey = Color.White;
            filterToggleButton.StateChanged += filterToggleButton_StateChanged;
            // 
            // tSubject
            // 
            tSubject.AutoEllipsis = EllipsisFormat.End | EllipsisFormat.Word;
            tSubject.BackColor = SystemColors.Window;
            tSubject.BorderStyle = BorderStyle.None;
            tSubject.ContextMenuStrip = textboxCtxMenu;
            tSubject.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 204);
            tSubject.Location = new Point(3, 2);
            tSubject.MinimumSize = new Size(0, 18);
            tSubject.Name = "tSubject";
            tSubject.ReadOnly = true;
            tSubject.ScrollBars = RichTextBoxScrollBars.None;
            tSubject.ShowToolTipWhenMaximized = false;
            tSubject.Size = new Size(579, 18);
            tSubject.TabIndex = 1;
            tSubject.Text = "Message Subject";
            // 
            // textboxCtxMenu
            // 
            textboxCtxMenu.Items.AddRange(new ToolStripItem[] { menuCopy, toolStripSeparator1, menuSelectAll });
            textboxCtxMenu.Name = "textboxCtxMenu";
            textboxCtxMenu.Size = new Size(123, 54);
            // 
            // menuCopy
            // 
            menuCopy.Name = "menuCopy";
            menuCopy.Size = new Size(122, 22);
            menuCopy.Text = "Copy";
            menuCopy.Click += menuCopy_Click;
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(119, 6);
            // 
            // menuSelectAll
            // 
            menuSelectAll.Name = "menuSelectAll";
            menuSelectAll.Size = new Size(122, 22);
            menuSelectAll.Text = "Select All";
            menuSelectAll.Click += menuSelectAll_Click;
            // 
            // MainPanel
            // 
            MainPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            MainPanel.AutoScroll = true;
            MainPanel.Controls.Add(LeftScrollPanel);
            MainPanel.Controls.Add(vScrollBar1);
            MainPanel.Controls.Add(AttachPanel);
            MainPanel.Location = new Point(0, 34);
            MainPanel.Name = "MainPanel";
            MainPanel.Size = new Size(635, 242);
            MainPanel.TabIndex = 4;
            // 
            // LeftScrollPanel
            // 
            LeftScrollPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            LeftScrollPanel.BackColor = SystemColors.Window;
            LeftScrollPanel.Controls.Add(HeaderPanel);
            LeftScrollPanel.Controls.Add(BodyPanel);
            LeftScrollPanel.Location = new Point(0, 0);
            LeftScrollPanel.Name = "LeftScrollPanel";
            LeftScrollPanel.Size = new Size(474, 239);
            LeftScrollPanel.TabIndex = 0;
            // 
            // HeaderPanel
            // 
            HeaderPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            HeaderPanel.BackColor = SystemColors.Window;
            HeaderPanel.Controls.Add(lBcc);
            HeaderPanel.Controls.Add(tBccList);
            HeaderPanel.Controls.Add(lCc);
            HeaderPanel.Controls.Add(tCcList);
            HeaderPanel.Controls.Add(lFrom);
            HeaderPanel.Controls.Add(lTo);
            HeaderPanel.Controls.Add(tDateValue);
            HeaderPanel.Controls.Add(tToList);
            HeaderPanel.Controls.Add(lDate);
            HeaderPanel.Controls.Add(tFrom);
            HeaderPanel.Location = new Point(0, 0);
            HeaderPanel.Name = "HeaderPanel";
            HeaderPanel.Size = new Size(474, 101);
            HeaderPanel.TabIndex = 0;
            // 
            // lBcc
            // 
            lBcc.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lBcc.AutoSize = true;
            lBcc.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
            lBcc.ForeColor = SystemColors.ControlDarkDark;
            lBcc.Location = new Point(3, 77);
            lBcc.Name = "lBcc";
            lBcc.Size = new Size(33, 15);
            lBcc.TabIndex = 8;
            lBcc.Text = "Bcc: ";
            // 
            // tBccList
            // 
            tBccList.AutoEllipsis = EllipsisFormat.End | EllipsisFormat.Word;
            tBccList.BackColor = SystemColors.Window;
            tBccList.BorderStyle = BorderStyle.None;
            tBccList.ContextMenuStrip = textboxCtxMenu;
            tBccList.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
            tBccList.Location = new Point(42, 77);
            tBccList.MinimumSize = new Size(0, 16);
            tBccList.Name = "tBccList";
            tBccList.ReadOnly = true;
            tBccList.ScrollBars = RichTextBoxScrollBars.None;
            tBccList.ShowToolTipWhenMaximized = false;
            tBccList.Size = new Size(420, 16);
            tBccList.TabIndex = 9;
            tBccList.Text = "recipients";
            // 
            // lCc
            // 
            lCc.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lCc.AutoSize = true;
            lCc.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
            lCc.ForeColor = SystemColors.ControlDarkDark;
            lCc.Location = new Point(3, 60);
            lCc.Name = "lCc";
            lCc.Size = new Size(27, 15);
            lCc.TabIndex = 6;
            lCc.Text = "Cc: ";
            // 
            // tCcList
            // 
            tCcList.AutoEllipsis = EllipsisFormat.End | EllipsisFormat.Word;
            tCcList.BackColor = SystemColors.Window;
            tCcList.BorderStyle = BorderStyle.None;
            tCcList.ContextMenuStrip = textboxCtxMenu;
            tCcList.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
            tCcList.Location = new Point(42, 60);
            tCcList.MinimumSize = new Size(0, 16);
            tCcList.Name = "tCcList";
            tCcList.ReadOnly = true;
            tCcList.ScrollBars = RichTextBoxScrollBars.None;
            tCcList.ShowToolTipWhenMaximized = false;
            tCcList.Size = new Size(420, 16);
            tCcList.TabIndex = 7;
            tCcList.Text = "recipients";
            // 
            // lFrom
            // 
            lFrom.AutoSize = true;
            lFrom.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
            lFrom.ForeColor = SystemColors.ControlDarkDark;
            lFrom.Location = new Point(3, 4);
            lFrom.Name = "lFrom";
            lFrom.Size = new Size(39, 15);
            lFrom.TabIndex = 0;
            lFrom.Text = "From:";
            // 
            // lTo
            // 
            lTo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lTo.AutoSize = true;
            lTo.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
            lTo.ForeColor = SystemColors.ControlDarkDark;
            lTo.Location = new Point(3, 43);
            lTo.Name = "lTo";
            lTo.Size = new Size(27, 15);
            lTo.TabIndex = 4;
            lTo.Text = "To: ";
            // 
            // tDateValue
            // 
            tDateValue.AutoEllipsis = EllipsisFormat.End | EllipsisFormat.Word;
            tDateValue.BackColor = SystemColors.Window;
            tDateValue.BorderStyle = BorderStyle.None;
            tDateValue.ContextMenuStrip = textboxCtxMenu;
            tDateValue.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
            tDateValue.Location = new Point(42, 26);
            tDateValue.MinimumSize = new Size(0, 16);
            tDateValue.Name = "tDateValue";
            tDateValue.ReadOnly = true;
            tDateValue.ScrollBars = RichTextBoxScrollBars.None;
            tDateValue.ShowToolTipWhenMaximized = false;
            tDateValue.Size = new Size(221, 16);
            tDateValue.TabIndex = 3;
            tDateValue.Text = "date";
            // 
            // tToList
            // 
            tToList.AutoEllipsis = EllipsisFormat.End | EllipsisFormat.Word;
            tToList.BackColor = SystemColors.Window;
            tToList.BorderStyle = BorderStyle.None;
            tToList.ContextMenuStrip = textboxCtxMenu;
            tToList.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
            tToList.Location = new Point(42, 43);
            tToList.MinimumSize = new Size(0, 16);
            tToList.Name = "tToList";
            tToList.ReadOnly = true;
            tToList.ScrollBars = RichTextBoxScrollBars.None;
            tToList.ShowToolTipWhenMaximized = false;
            tToList.Size = new Size(420, 16);
            tToList.TabIndex = 5;
            tToList.Text = "recipients";
            // 
            // lDate
            // 
            lDate.AutoSize = true;
            lDate.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
            lDate.ForeColor = SystemColors.ControlDarkDark;
            lDate.Location = new Point(3, 25);
            lDate.Name = "lDate";
            lDate.Size = new Size(36, 15);
            lDate.TabIndex = 2;
            lDate.Text = "Date:";
            // 
            // tFrom
            // 
            tFrom.AutoEllipsis = EllipsisFormat.End | EllipsisFormat.Word;
            tFrom.BackColor = SystemColors.Window;
            tFrom.BorderStyle = BorderStyle.None;
            tFrom.ContextMenuStrip = textboxCtxMenu;
            tFrom.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 204);
            tFrom.Location = new Point(42, 4);
            tFrom.MinimumSize = new Size(0, 18);
            tFrom.Name = "tFrom";
            tFrom.ReadOnly = true;
            tFrom.ScrollBars = RichTextBoxScrollBars.None;
            tFrom.ShowToolTipWhenMaximized = false;
            tFrom.Size = new Size(254, 18);
            tFrom.TabIndex = 1;
            tFrom.Text = "Sender";
            // 
            // BodyPanel
            // 
            BodyPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            BodyPanel.AutoScroll = true;
            BodyPanel.Location = new Point(2, 97);
            BodyPanel.Name = "BodyPanel";
            BodyPanel.Size = new Size(472, 175);
            BodyPanel.TabIndex = 1;
            // 
            // vScrollBar1
            // 
            vScrollBar1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            vScrollBar1.Location = new Point(616, 0);
            vScrollBar1.Name = "vScrollBar1";
            vScrollBar1.Size = new Size(17, 239);
            vScrollBar1.TabIndex = 26;
            vScrollBar1.ValueChanged += vScrollBar1_ValueChanged;
            // 
            // AttachPanel
            // 
            AttachPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            AttachPanel.Controls.Add(attachmentsGrid);
            AttachPanel.Location = new Point(476, 1);
            AttachPanel.Name = "AttachPanel";
            AttachPanel.Size = new Size(145, 238);
            AttachPanel.TabIndex = 1;
            // 
            // attachmentsGrid
            // 
            attachmentsGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            attachmentsGrid.AutoSizeMinHeight = 10;
            attachmentsGrid.AutoSizeMinWidth = 10;
            attachmentsGrid.AutoStretchColumnsToFitWidth = false;
            attachmentsGrid.AutoStretchRowsToFitHeight = false;
            attachmentsGrid.ContextMenuStyle = ContextMenuStyle.None;
            attachmentsGrid.CustomSort = false;
            attachmentsGrid.FocusStyle = FocusStyle.None;
            attachmentsGrid.GridToolTipActive = true;
            attachmentsGrid.Location = new Point(4, -1);
            attachmentsGrid.Name = "attachmentsGrid";
            attachmentsGrid.Size = new Size(141, 271);
            attachmentsGrid.SpecialKeys = GridSpecialKeys.Ctrl_C | GridSpecialKeys.Arrows | GridSpecialKeys.Enter;
            attachmentsGrid.TabIndex = 0;
            attachmentsGrid.TabStop = true;
            attachmentsGrid.VScrollHidden = false;
            attachmentsGrid.CellGotFocus += attachmentsGrid_CellGotFocus;
            attachmentsGrid.MouseMove += attachmentsGrid_MouseMove;
            attachmentsGrid.DoubleClick += attachmentsGrid_DoubleClick;
            attachmentsGrid.KeyDown += attachmentsGrid_KeyDown;
            attachmentsGrid.VScrollPositionChanged += attachmentsGrid_VScrollPositionChanged;
            attachmentsGrid.Enter += attachmentsGrid_Enter;
            attachmentsGrid.Leave += attachmentsGrid_Leave;
            attachmentsGrid.Resize += attachmentsGrid_Resize;
            // 
            // filterPanelAnimationTimer
            // 
            filterPanelAnimationTimer.Interval = 14;
            filterPanelAnimationTimer.Tick += filterPanelAnimationTimer_Tick;
            // 
            // UGItemPreview
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = SystemColors.Window;
            Controls.Add(panel1);
            Name = "UGItemPreview";
            Size = new Size(633, 277);
            SizeChanged += UGPreviewHeader_SizeChanged;
            panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)bCloseControl).EndInit();
            textboxCtxMenu.ResumeLayout(false);
            MainPanel.ResumeLayout(false);
            LeftScrollPanel.ResumeLayout(false);
            HeaderPanel.ResumeLayout(false);
            HeaderPanel.PerformLayout();
            AttachPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
