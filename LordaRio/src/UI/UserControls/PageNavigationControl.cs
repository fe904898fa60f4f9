/*
 * Shows a pager toolbar (first, previous, next, last, refresh, page label and a messages-per-page
 * box) and keeps its page counters in step with the controller held in mPublisher. The controller
 * drives it through Notification: SetPublisher must come first, since most other commands and
 * every Go* method call into mPublisher. The Go* methods change _currentPageNum before asking for
 * a page, and OnItemPageRead later confirms or corrects it from the page that comes back. UI
 * changes from notifications are marshalled with Invoke or BeginInvoke. Edits to the
 * messages-per-page box are regrouped as the user types and applied on Enter or focus loss, which
 * restarts paging from page one.
 */
using System;
using System.Windows.Forms;
using LordaRio.UI.Controls;
using AsyncClient;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using System.Globalization;
using LordaRio.Resources;
using System.ComponentModel;

namespace LordaRio.UI.UserControls
{
    public partial class PageNavigationControl : UGContainer
    {
        /// <summary>
        /// Page size used to turn an item count into a page count and returned by Query; it starts
        /// at 100, takes the controller's value on SetPublisher unless that is 0, and is changed
        /// only to positive values by UpdateItemsOnPageCount.
        /// </summary>
        public int ItemsOnPage { get; set; }

        /// <summary>
        /// Set by SetPageNavigationNode and sent with every count query and page request; GoNext,
        /// GoLast, GoPrev and GoFirst dereference it for VSS_Control and Main owners, so it must be
        /// set before those run.
        /// </summary>
        UGTreeNode _activeNode;
        /// <summary>
        /// One-based page number; the Go* methods change it before the request goes out, so it
        /// holds the requested page until OnItemPageRead runs.
        /// </summary>
        uint _currentPageNum = 1;

        /// <summary>
        /// Total page count; 0 means unknown (after ResetPageNavigation or a zero item count),
        /// which makes OnItemPageRead append "+" to the page label.
        /// </summary>
        uint _pageCount;
        /// <summary>
        /// Highest page reached so far; OnItemPageRead shows it after "of ".
        /// </summary>
        uint _lastVisitedPageInd = 1;
        /// <summary>
        /// Set only by GoLast, so OnItemPageRead takes the last page's number from the returned
        /// page instead of from _currentPageNum, which GoLast set to _pageCount and may be 0.
        /// </summary>
        private bool _isLastPage = false;
        readonly ToolTip _toolTipItemsOnPage = new ToolTip();
        /// <summary>
        /// Keeps tItemsOnPage_TextChanged from running again while FormatItemsOnPage writes its own
        /// regrouped text.
        /// </summary>
        private bool _preventItemsOnPageTextChanged;

        public PageNavigationControl()
        {
            InitializeComponent();
            // Runs after InitializeComponent so the localized resource strings replace the
            // designer's texts.
            InitializeStrings();

            ContainerName = "PageNavigation";
            
            ItemsOnPage = 100;
            tPageNum.Text = "1";
            lPageNum.Text = "1";
            lPage.Text = PageNavigation .PageText;
            lNextNum.Text = string.Format("{0} 1", PageNavigation.OfText);

            tbFirst.Image = Images.FirstPage;
            tbPrev.Image = Images.PreviousPage;
            tbNext.Image = Images.NextPage;
            tbLast.Image = Images.LastPage;
            tbRefresh.Image = Images.Refresh;

            
           
            // The page box is read-only and hidden below; any focus it gets is passed straight to
            // fakeTextBox.
            tPageNum.GotFocus += tPageNum_GotFocus;
            tItemsOnPage.LostFocus += tItemsOnPage_LostFocus;
            tItemsOnPage.TextChanged += tItemsOnPage_TextChanged;
            tItemsOnPage.KeyDown += tItemsOnPage_KeyDown;
            
            tItemsOnPage.TextBox.ContextMenuStrip = new UGTextBoxContextMenu();
            tPageNum.TextBox.ContextMenuStrip = new UGTextBoxContextMenu();
            
            // The page number is shown through lPageNum instead, though both are still updated
            // together everywhere.
            tPageNum.Visible = false;
            SizeChanged += PageNavigationControl_SizeChanged;
            Disposed += PageNavigationControl_Disposed;
        }

        void PageNavigationControl_SizeChanged(object sender, EventArgs e)
        {
            // Only when Program.ScaleFactor is not 1.0 is panel1 widened by hand to the control's
            // width; otherwise its designer anchor alone applies.
            if (Program.ScaleFactor != 1.0F)
            {
                panel1.Width = Width;
            }
        }

        /// <summary>
        /// Makes Backspace and Delete next to a group separator take the separator and a digit
        /// together; the handler only widens the selection and lets the box perform the deletion.
        /// Example with "," as separator: text "1,000", caret at 2, Backspace sees ',' at index 1,
        /// selects indexes 0 and 1 and removes "1,"; caret at 1, Delete sees ',' at index 1,
        /// selects two characters and leaves "100".
        /// </summary>
        void tItemsOnPage_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.KeyCode != Keys.Back) && (e.KeyCode != Keys.Delete))
                return;
            var selectionLength = tItemsOnPage.SelectionLength;
            var selectionIndex =  tItemsOnPage.SelectionStart;
            
            // Requires the caret past index 1 so that selectionIndex - 2 is never negative.
            if(e.KeyCode == Keys.Back && selectionIndex > 1)
            {
                if (tItemsOnPage.Text[selectionIndex - 1].ToString() ==
                    CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator)
                {
                    tItemsOnPage.SelectionStart = selectionIndex - 2;
                    tItemsOnPage.SelectionLength = selectionLength == 0 ? 2 : selectionLength + 1;
                }
            }
                
            // Requires a character at the caret position, so Delete at the end of the text is left
            // alone.
            if (e.KeyCode == Keys.Delete && selectionIndex > 0 && tItemsOnPage.Text.Length > selectionIndex)
            {
                if (tItemsOnPage.Text[selectionIndex].ToString() ==
                    CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator)
                {
                    tItemsOnPage.SelectionLength = selectionLength == 0 ? 2 : selectionLength;
                }
            }
        }

        void tItemsOnPage_TextChanged(object sender, EventArgs e)
        {
            if (_preventItemsOnPageTextChanged)
                return;
            FormatItemsOnPage();
        }

        /// <summary>
        /// Parses the box after trimming the separator's first character from both ends, allowing
        /// group separators, and rewrites it in N0 form; unparsable, overflowing or non-positive
        /// text leaves val at 0 and the text untouched. If regrouping lengthened the text, the
        /// caret moves right by one so it stays after the typed digit. Example: "100" becomes
        /// "1000" with caret 4, is rewritten as "1,000" of length 5, and the caret goes to 5.
        /// </summary>
        private void FormatItemsOnPage()
        {
            int val;
            int.TryParse(tItemsOnPage.Text.Trim(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator[0]),
                NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out val);
            if (val <= 0)
                return;
            var selectionIndex = tItemsOnPage.SelectionStart;
            var oldFormattedLength = tItemsOnPage.Text.Length;
            
            // The flag is cleared right after the assignment, so only the TextChanged raised by
            // this write is skipped.
            _preventItemsOnPageTextChanged = true;
            tItemsOnPage.Text = val.ToString("N0", CultureInfo.CurrentCulture);
            _preventItemsOnPageTextChanged = false;
            var newFormattedLength = tItemsOnPage.Text.Length;
            if (newFormattedLength - oldFormattedLength >= 1 && selectionIndex > 0)
            {
                selectionIndex++;
            }
            tItemsOnPage.SelectionStart = selectionIndex;
        }

        /// <summary>
        /// Called from the constructor and again on ResetPageNavigation, so a reset also restores
        /// the label and tooltip texts.
        /// </summary>
        private void InitializeStrings()
        {
            lPage.Text = PageNavigation.PageText;
            tbFirst.Text = PageNavigation.BtnFirstTooltip;
            tbPrev.Text = PageNavigation.BtnPrevTooltip;
            tbNext.Text = PageNavigation.BtnNextTooltip;
            tbLast.Text = PageNavigation.BtnLastTooltip;
            tbRefresh.Text = PageNavigation.BtnRefreshTooltip;
            lItemsOnPage.Text = PageNavigation.MessagesPerPageText;
        }

        /// <summary>
        /// Leaving the box applies the value the same way Enter does.
        /// </summary>
        void tItemsOnPage_LostFocus(object sender, EventArgs e)
        {
            UpdateItemsOnPageCount();
        }

        void tPageNum_GotFocus(object sender, EventArgs e)
        {
            fakeTextBox.Focus();
        }

        /// <summary>
        /// Subscribes OnItemPageRead only for VSS_Control, Main and Destination owners, or any
        /// positive owner once UGController.IsSqlDllInited is set; other owners get no page results
        /// and rely on UpdateButtons and notifications for their labels. Runs from SetPublisher,
        /// after mPublisher is assigned.
        /// </summary>
        protected override void InitDelegates()
        {
            if (ControlOwned == ControlOwned.VSS_Control ||
                ControlOwned == ControlOwned.Main ||
                ControlOwned == ControlOwned.Destination ||
                (ControlOwned > 0 &&
                 UGController.IsSqlDllInited))
                mPublisher.ItemPageRead += OnItemPageRead;
        }

        void PageNavigationControl_Disposed(object sender, EventArgs e)
        {
            DeInitDelegates();
        }

        /// <summary>
        /// Runs when the control is disposed; if SetPublisher never arrived, mPublisher is null and
        /// the resulting exception is logged instead of thrown.
        /// </summary>
        protected void DeInitDelegates()
        {
            try
            {
                mPublisher.ItemPageRead -= OnItemPageRead;
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "DeInitDelegates Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Handles a page result from the controller; results addressed to another owner are
        /// ignored, and QueryState.NothingDone is returned in every path. Example: GoLast with an
        /// unknown total sets _currentPageNum to 0; the page returns with HaveNext false, HavePrev
        /// true and PageNum 7, so _pageCount and _currentPageNum become 7 and the label reads "of
        /// 7".
        /// </summary>
        QueryState OnItemPageRead(ItemPage page, string toElement)
        {
            try
            {
                if (toElement != ControlOwned.ToString())
                {
                    return QueryState.NothingDone;
                }

                MethodInvoker method = () =>
                {
                    if (page != null)
                    {
                        // Outside portion mode for the page's source, the control is re-enabled
                        // here (the Go* methods disable it for VSS_Control and Main) and the
                        // buttons follow HaveNext and HavePrev; in portion mode both stay as they
                        // were.
                        if (UGController.DynamicallyLoadItemsInPortionMode(page.ObjectSource) == false)
                        {
                            Enabled = true;

                            tbNext.Enabled = tbLast.Enabled = page.HaveNext;
                            tbPrev.Enabled = tbFirst.Enabled = page.HavePrev;
                        }
                        tPageNum.Text = _currentPageNum.ToString(CultureInfo.CurrentCulture);

                        lPageNum.Text = _currentPageNum.ToString(CultureInfo.CurrentCulture);
                        if (_currentPageNum > _lastVisitedPageInd)
                        {
                            _lastVisitedPageInd = _currentPageNum;

                        }
                        if ((!page.HaveNext) && (page.HavePrev))
                        {

                            // When the end was reached by GoLast the page's own number is trusted;
                            // when reached step by step, the current page number is already right
                            // and becomes the total, e.g. GoNext arriving at page 5 sets
                            // _pageCount to 5.
                            if (_isLastPage)
                            {
                                _pageCount = page.PageNum;
                                _currentPageNum = _pageCount;
                            }
                            else
                            {
                                _pageCount = _currentPageNum;
                            }
                            _lastVisitedPageInd = _currentPageNum;
                            tPageNum.Text = _currentPageNum.ToString(CultureInfo.CurrentCulture);
                            lPageNum.Text = _currentPageNum.ToString(CultureInfo.CurrentCulture);
                        }
                        else if ((!page.HaveNext) && (!page.HavePrev))
                        {
                            // A page with neither neighbour means a single page, so every counter
                            // returns to 1.
                            _pageCount = 1;
                            _currentPageNum = 1;
                            _lastVisitedPageInd = 1;
                            tPageNum.Text = _currentPageNum.ToString(CultureInfo.CurrentCulture);
                            lPageNum.Text = _currentPageNum.ToString(CultureInfo.CurrentCulture);
                        }

                        lNextNum.Text = "of " + _lastVisitedPageInd.ToString(CultureInfo.CurrentCulture);
                        // A zero total marks the count as open, e.g. "of 3+" after reaching page 3
                        // of an unknown total.
                        if (_pageCount == 0)
                            lNextNum.Text += "+";
                    }
                    // The status update runs even when page is null.
                    mPublisher.SetStatus(StatusMessagePriority.MP_GETITEMS, UGStatusBar.StGetItemsText, -1, -4, false, ControlOwned);
                };
                
                // Invoke blocks until the UI thread has run the update; exceptions from it reach
                // the catch below and are logged.
                Invoke(method);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OnItemPageRead Error: " + ex.Message + " " + ex.StackTrace);
            }

            return QueryState.NothingDone;
        }

        /// <summary>
        /// An empty toElement is treated as a broadcast; otherwise the command is handled only when
        /// it names this control's owner.
        /// </summary>
        public override void Notification(UGCommand command, object obj, string toElement = "")
        {
            if (!string.IsNullOrEmpty(toElement))
            {
                if (ControlOwned.ToString() != toElement)
                {
                    return ;
                }
            }
            
            switch (command)
            {
                case UGCommand.SetPublisher:
                    // Only the first publisher is accepted; later SetPublisher commands are
                    // ignored.
                    if (mPublisher == null)
                    {
                        mPublisher = (UGController)obj;
                        InitDelegates();
                        if (ControlOwned > 0)
                        {
                            MethodInvoker method = () =>
                            {
                                tItemsOnPage.Visible = lItemsOnPage.Visible = true;
                                // A controller page size of 0 keeps the current value.
                                ItemsOnPage = mPublisher.ItemsOnPage == 0 ? ItemsOnPage : mPublisher.ItemsOnPage;
                                tItemsOnPage.Text = ItemsOnPage.ToString("N0", CultureInfo.CurrentCulture);
                            };
                            if (InvokeRequired)
                                Invoke(method);
                            else
                                method();
                        }
                    }
                    break;
                case UGCommand.SetPageNavigationNode:
                    _activeNode = (UGTreeNode)(obj);
                    break;
                case UGCommand.ShowPageNavigation:
                    {
                        MethodInvoker method = () =>
                        {
                            BringToFront();
                            Visible = true;
                        };
                        Invoke(method);
                        break;
                    }
                case UGCommand.HidePageNavigation:
                    {
                        MethodInvoker method = () =>
                        {
                            Visible = false;
                        };
                        Invoke(method);
                        break;
                    }
                case UGCommand.DisablePageNavigation:
                    {
                        MethodInvoker method = () =>
                        {
                            EnableNavigation(false);
                            tItemsOnPage.Enabled = false;
                        };
                        Invoke(method);
                        break;
                    }
                // Resets to page 1 of an unknown total (_pageCount 0) and rewrites every label on
                // the UI thread.
                case UGCommand.ResetPageNavigation:
                    {
                        MethodInvoker method = () =>
                        { 
                        _pageCount = 0;
                        _lastVisitedPageInd = 1;
                        _currentPageNum = 1;
                        InitializeStrings();
                        lNextNum.Text = string.Format("{0} {1}", PageNavigation.OfText, _lastVisitedPageInd.ToString("N0", CultureInfo.CurrentCulture));
                        tPageNum.Text = _currentPageNum.ToString("N0", CultureInfo.CurrentCulture);
                        lPageNum.Text = _currentPageNum.ToString("N0", CultureInfo.CurrentCulture);
                        };
                        Invoke(method);
                        break;
                    }
                case UGCommand.BringToFrontPageNavigationControl:
                    BringToFront();
                    break;

                // Asks the controller for the item count and enables navigation only when the
                // items exceed one page, e.g. 250 items at 100 per page; UpdateButtons then
                // disables the pairs that don't apply to the current page. BeginInvoke returns at
                // once, unlike the other cases here. A null count leaves everything unchanged.
                case UGCommand.ListFillCompleted:
                    {
                        var itemCountResult = mPublisher.Request(UGCommand.GetSearchItemsCountForNode,
                            _activeNode, ControlOwned.ToString());
                        if (itemCountResult == null)
                            break;
                        var itemCount = (int) itemCountResult;
                        MethodInvoker resultInvoker = () =>
                        { 
                            EnableNavigation(itemCount > ItemsOnPage);
                            tItemsOnPage.Enabled = true;
                            UpdateButtons();
                        };
                        BeginInvoke(resultInvoker);
                        
                        break;
                    }
                case UGCommand.GetItemsFirstPage:
                case UGCommand.UpdatePageNavigation:
                {
                    var itemCountResult = mPublisher.Request(UGCommand.GetSearchItemsCountForNode,
                        _activeNode, ControlOwned.ToString());
                    if (itemCountResult == null)
                        break;
                    var itemCount = (int) itemCountResult;

                    // Rounds up: 250 items at 100 per page gives 3 pages, and 0 items gives 0, the
                    // unknown-total marker.
                    _pageCount = (uint) Math.Ceiling((double) itemCount/ItemsOnPage);
                    lPage.Text = PageNavigation.PageText;
                    lNextNum.Text = string.Format("{0} {1}", PageNavigation.OfText, _pageCount.ToString("N0", CultureInfo.CurrentCulture));
                    // The count has just been reread, so no refresh is pending.
                    tbRefresh.Enabled = false;
                    break;
                }
                case UGCommand.EnablePageRefresh:
                    
                    // obj must be a bool. Trimming first keeps repeated notifications from
                    // stacking stars; disabling here leaves any star in place, and RefreshList
                    // removes it.
                    var enable = (bool)obj;
                    
                    tbRefresh.Enabled = enable;
                    if (enable)
                    {
                        lNextNum.Text = lNextNum.Text.TrimEnd('*');
                        lNextNum.Text += "*";
                    }
                    break;
                default:
                    // Forwards without toElement, so the base handler sees the command as
                    // unaddressed.
                    base.Notification(command, obj);
                    break;
            }
        }

        /// <summary>
        /// Covers the four page buttons and the page box, but not the refresh button or the
        /// messages-per-page box.
        /// </summary>
        private void EnableNavigation(bool enable)
        {
            tbFirst.Enabled = enable;
            tbPrev.Enabled = enable;
            tbNext.Enabled = enable;
            tbLast.Enabled = enable;
            tPageNum.Enabled = enable;
        }

        private void tbNext_Click(object sender, EventArgs e)
        {
            GoNext();
        }

        /// <summary>
        /// Returns without effect when the Next button is disabled or the control is hidden, so
        /// calls from outside the button click follow the same gating.
        /// </summary>
        public void GoNext()
        {
            if (!tbNext.Enabled || !Visible)
            {
                return;
            }
            Log(LogType.Trace, String.Format("GoNext currentPage={0}", _currentPageNum));
            // While a refresh is pending, the controller is first sent UpdatePageNavigation for
            // this owner, the command this control's Notification answers by recomputing
            // _pageCount.
            if (tbRefresh.Enabled)
            {
                mPublisher.Notify(UGCommand.UpdatePageNavigation, null, ControlOwned.ToString());
            }
            _isLastPage = false;
            _currentPageNum++;
            mPublisher.Notify(UGCommand.ClearList, null, ControlOwned.ToString());
            // VSS_Control and Main owners call the controller's paging method directly and disable
            // the whole control until OnItemPageRead re-enables it. Other owners refresh the page
            // labels, disable all navigation until ListFillCompleted, and send GetItemsPage with
            // the one-based page number.
            if (ControlOwned == ControlOwned.VSS_Control || ControlOwned == ControlOwned.Main)
            {
                Enabled = false;
                mPublisher.GetItemsNextPage(_activeNode.NodeInfo.Description.obj_id, _activeNode.NodeInfo.ObjectSource);
            }
            else
            {
                tItemsOnPage.Enabled = false;
                UpdateButtons();
                mPublisher.Notify(UGCommand.ClearRequestedItems, ControlOwned);
                EnableNavigation(false);
                mPublisher.Notify(UGCommand.GetItemsPage,
                    new NotifyArgs(WorkspaceId, new PageRequestStruct((int)_currentPageNum, _activeNode)));
            }
        }

        private void tbLast_Click(object sender, EventArgs e)
        {
            GoLast();
        }

        /// <summary>
        /// Same flow as GoNext, except the target is _pageCount, which is 0 when the total is
        /// unknown; _isLastPage lets OnItemPageRead replace it with the real page number.
        /// </summary>
        public void GoLast()
        {
            if (!tbLast.Enabled || !Visible)
            {
                return;
            }
            Log(LogType.Trace,string.Format("GoLast currentPage={0}", _currentPageNum));
            if (tbRefresh.Enabled)
            {
                mPublisher.Notify(UGCommand.UpdatePageNavigation, null, ControlOwned.ToString());
            }
            _isLastPage = true;
            _currentPageNum = _pageCount;
            mPublisher.Notify(UGCommand.ClearList, null, ControlOwned.ToString());
            if (ControlOwned == ControlOwned.VSS_Control || ControlOwned == ControlOwned.Main)
            {
                Enabled = false;

                mPublisher.GetItemsLastPage(_activeNode.NodeInfo.Description.obj_id);
            }
            else
            {
                tItemsOnPage.Enabled = false;
                UpdateButtons();
                mPublisher.Notify(UGCommand.ClearRequestedItems, ControlOwned);
                EnableNavigation(false);
                mPublisher.Notify(UGCommand.GetItemsPage,
                    new NotifyArgs(WorkspaceId, new PageRequestStruct((int)_currentPageNum, _activeNode)));
            }
        }

        private void tbPrev_Click(object sender, EventArgs e)
        {
            GoPrev();
        }

        /// <summary>
        /// Same flow as GoNext, moving one page back; the Previous button is disabled on page 1 by
        /// UpdateButtons and OnItemPageRead, so the guard stops a decrement below 1 through this
        /// path.
        /// </summary>
        public void GoPrev()
        {
            if (!tbPrev.Enabled || !Visible)
            {
                return;
            }
            Log(LogType.Trace,string.Format("GoPrev currentPage={0}", _currentPageNum));
            if (tbRefresh.Enabled)
            {
                mPublisher.Notify(UGCommand.UpdatePageNavigation, null, ControlOwned.ToString());
            }
            _isLastPage = false;
            _currentPageNum--;
            mPublisher.Notify(UGCommand.ClearList, null, ControlOwned.ToString());
            if (ControlOwned == ControlOwned.VSS_Control || ControlOwned == ControlOwned.Main)
            {
                Enabled = false;
                mPublisher.GetItemsPrevPage(_activeNode.NodeInfo.Description.obj_id);
            }
            else
            {
                tItemsOnPage.Enabled = false;
                UpdateButtons();
                mPublisher.Notify(UGCommand.ClearRequestedItems, ControlOwned);
                EnableNavigation(false);
                tItemsOnPage.Enabled = false;
                mPublisher.Notify(UGCommand.GetItemsPage,
                    new NotifyArgs(WorkspaceId, new PageRequestStruct((int)_currentPageNum, _activeNode)));
            }
        }

        private void tbFirst_Click(object sender, EventArgs e)
        {
            GoFirst();
        }

        /// <summary>
        /// Same flow as GoNext, always targeting page 1.
        /// </summary>
        public void GoFirst()
        {
            if (!tbFirst.Enabled || !Visible)
            {
                return;
            }
            Log(LogType.Trace, string.Format("GoFirst currentPage={0}", _currentPageNum));
            if (tbRefresh.Enabled)
            {
                mPublisher.Notify(UGCommand.UpdatePageNavigation, null, ControlOwned.ToString());
            }
            _isLastPage = false;
            _currentPageNum = 1;
            mPublisher.Notify(UGCommand.ClearList, null, ControlOwned.ToString());
            if (ControlOwned == ControlOwned.VSS_Control || ControlOwned == ControlOwned.Main)
            {
                Enabled = false;
                mPublisher.GetItemsFirstPage(_activeNode.NodeInfo.Description.obj_id, _activeNode.NodeInfo.ObjectSource);
            }
            else
            {
                tItemsOnPage.Enabled = false;
                UpdateButtons();
                mPublisher.Notify(UGCommand.ClearRequestedItems, ControlOwned);
                EnableNavigation(false);
                tItemsOnPage.Enabled = false;
                mPublisher.Notify(UGCommand.GetItemsPage,
                    new NotifyArgs(WorkspaceId, new PageRequestStruct((int)_currentPageNum, _activeNode)));
            }
        }

        /// <summary>
        /// Uses the same owner addressing as Notification. GetItemsCountOnPage expects NotifyArgs
        /// and answers only for this control's workspace; another argument type throws, which is
        /// logged and yields null. GetCurrentNavigationControlPage returns the page number as a
        /// boxed uint.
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
                    case UGCommand.GetItemsCountOnPage:
                        if (((NotifyArgs) obj).WorkspaceId == WorkspaceId)
                            return ItemsOnPage;
                        break;
                    case UGCommand.GetCurrentNavigationControlPage:
                        return _currentPageNum;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "Query Error: " + command.ToString() + " " + ex.Message + " " + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Later checks override earlier ones, so equality disables win over the enables. Example:
        /// on page 3 of 3, Next and Last end disabled and First and Previous enabled; with
        /// _pageCount 0 on page 1, only First and Previous change, to disabled, and Next and Last
        /// keep their previous state.
        /// </summary>
        private void UpdateButtons()
        {
            tPageNum.Text = _currentPageNum.ToString("N0", CultureInfo.CurrentCulture);
            lPageNum.Text = _currentPageNum.ToString("N0", CultureInfo.CurrentCulture);

            if (_currentPageNum < _pageCount)
            {
                tbNext.Enabled = tbLast.Enabled = true;
            }
            if (_currentPageNum > 1)
            {
                tbPrev.Enabled = tbFirst.Enabled = true;
            }
            if (_currentPageNum == _pageCount)
            {
                tbNext.Enabled = tbLast.Enabled = false;
            }
            if (_currentPageNum == 1)
            {
                tbPrev.Enabled = tbFirst.Enabled = false;
            }
        }

        private void tItemsOnPage_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Only Enter applies the value.
            if (e.KeyChar != '\r') return;
            UpdateItemsOnPageCount();
        }

        /// <summary>
        /// Parses as ulong, so negative, unparsable or overflowing text gives 0 and the box falls
        /// back to the current page size. A value above the controller's MaxMessagesOnPage shows a
        /// three-second tooltip and is clamped to that maximum. An unchanged value stops here;
        /// otherwise the size is stored locally and on the controller, and the list is cleared,
        /// paging reset and the first page requested, in that order. Example: maximum 1000, typed
        /// "5,000", current 100: the size becomes 1000 and paging restarts.
        /// </summary>
        private void UpdateItemsOnPageCount()
        {
            ulong val;
            ulong.TryParse(tItemsOnPage.Text, NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out val);
            if (val > 0)
            {
                if (val > (ulong)mPublisher.MaxMessagesOnPage)
                {
                    tItemsOnPage.Text = ItemsOnPage.ToString("N0", CultureInfo.CurrentCulture);
                    _toolTipItemsOnPage.Show(string.Format(PageNavigation.MaxItemsOnPageTooltipMask, mPublisher.MaxMessagesOnPage), tItemsOnPage.TextBox, 3000);
                    val = (uint)mPublisher.MaxMessagesOnPage;
                }

                if (ItemsOnPage == (long)val)
                    return;

                ItemsOnPage = (int)val;
                tItemsOnPage.Text = ItemsOnPage.ToString("N0", CultureInfo.CurrentCulture);
                mPublisher.ItemsOnPage = ItemsOnPage;
                mPublisher.Notify(UGCommand.ClearList, null, ControlOwned.ToString());
                mPublisher.Notify(UGCommand.ResetPageNavigation, null, ControlOwned.ToString());
                mPublisher.Notify(UGCommand.GetItemsFirstPage, new NotifyArgs(WorkspaceId, _activeNode),
                    ControlOwned.ToString());
            }
            else
            {
                tItemsOnPage.Text = ItemsOnPage.ToString("N0", CultureInfo.CurrentCulture);
            }
        }

        private void tbRefresh_Click(object sender, EventArgs e)
        {
            RefreshList();
        }

        /// <summary>
        /// Runs the same clear, reset and first-page sequence as a page-size change, but builds the
        /// NotifyArgs from the owner's numeric value, then clears the pending-refresh star.
        /// </summary>
        public void RefreshList()
        {
            if (!tbRefresh.Enabled || !Visible)
            {
                return;
            }
            mPublisher.Notify(UGCommand.ClearList, null, ControlOwned.ToString());
            mPublisher.Notify(UGCommand.ResetPageNavigation, null, ControlOwned.ToString());
            mPublisher.Notify(UGCommand.GetItemsFirstPage, new NotifyArgs((int)ControlOwned, _activeNode),
                ControlOwned.ToString());
             tbRefresh.Enabled = false;
            lNextNum.Text = lNextNum.Text.TrimEnd('*');
        }

        /// <summary>
        /// Does nothing while the control is hidden.
        /// </summary>
        public void SetItemsOnPageFocus()
        {
            if (!Visible)
                return;
            tItemsOnPage.Focus();
        }

        
        private void Log(LogType type, string text)
        {
            // Prefixes each entry with the owner so logs from several pagers can be told apart.
            Logger.Log(type, String.Format("[PageNavigation][{0}]{1}", ControlOwned, text));
        }

        public void InitializeControlsVisibility()
        {
            // Only owners at or below 0 lose the refresh and page-size controls; for positive
            // owners SetPublisher shows the page-size box and label.
            if (ControlOwned <= 0)
            {
                tbRefresh.Enabled = tbRefresh.Visible = false;
                tItemsOnPage.Enabled = tItemsOnPage.Visible = false;
                lItemsOnPage.Enabled = lItemsOnPage.Visible = false;
            }
        }

        /// <summary>
        /// Payload of the GetItemsPage notification, pairing the one-based requested page with the
        /// node it belongs to.
        /// </summary>
        public struct PageRequestStruct
        {
            public readonly int PageNumber;
            public readonly UGTreeNode Node;

            public PageRequestStruct(int pageNumber, UGTreeNode node)
            {
                PageNumber = pageNumber;
                Node = node;
            }
        }
    }
}
