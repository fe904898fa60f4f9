/*
 * Shows a modal dialog where the user picks search locations (ready drives, volumes without a
 * drive letter, and added folders) and file-type filters, runs a FileSearcher over them, and
 * returns the chosen result. Execute resets the result properties, loads localized strings and
 * filters, and shows the dialog; the Load handler then fills the location list, optionally
 * restoring a saved selection. FileSearcher events update the results list, progress bar and
 * status. Opening a result stores it in SelectedFile or SelectedFileStream and hides the form,
 * which ends the modal call. Choosing to restart for admin rights saves the checked volumes and
 * sets NeedAdminRights instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using Microsoft.API;
using orui_classic.src.WELVATOR.UserControls.FileDlgExtenders;
using Win32Types;
using ZetaLongPaths;
using Control = AsyncClient.DataTypes.Full.Control;
using Clipboard = System.Windows.Forms.Clipboard;
using ColumnHeader = System.Windows.Forms.ColumnHeader;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using FileInfo = System.IO.FileInfo;
using Icon = System.Drawing.Icon;
using Label = System.Windows.Forms.Label;
using Path = System.IO.Path;
using UnauthorizedAccessException = System.UnauthorizedAccessException;
using UserForm = AsyncClient.DataTypes.Full.UserForm;
using Win32 = Microsoft.API.Win32;

namespace LordaRio.UI.UserForms
{
    public partial class SearchFilesForm : Form
    {
        /// <summary>
        /// Volume names of every drive that DriveInfo reports, ready or not. LoadUnmountedDrives
        /// skips these names so that only volumes without a drive letter are added as unmounted
        /// entries.
        /// </summary>
        private readonly List<string> _volumes = new List<string>();
        /// <summary>
        /// Filters passed to FileSearcher.StartSearch. Checked application checkboxes add their
        /// FilterDescription here, and AddCustomFilter keeps at most one custom entry. The start
        /// button stays disabled while this list is empty.
        /// </summary>
        private readonly List<FilterDescription> _searchFilters = new List<FilterDescription>();
        /// <summary>
        /// Slots 0 and 1 hold the images added in the constructor and are addressed through
        /// DriveIcons; each location added by AddLocationToList appends its shell icon after them.
        /// </summary>
        private readonly ImageList _imageList;
        /// <summary>
        /// Volume names restored by LoadSelectedDrives; LoadDrives and LoadUnmountedDrives check an
        /// entry when its volume name is in this list.
        /// </summary>
        private List<string> _selectedDrivesList = new List<string>();
        private readonly UGController _controller;
        private readonly FileSearcher _fileSearcher;
        /// <summary>
        /// Set only when a result that is a file on disk is opened; the caller reads it after
        /// Execute returns.
        /// </summary>
        public ZlpFileInfo SelectedFile { get; private set; }
        public string SelectedMhdFileName { get; private set; }
        /// <summary>
        /// Set together with SelectedMhdFileName when the opened result is an Mhd.MhdNode rather
        /// than a file on disk.
        /// </summary>
        public MhdStream SelectedFileStream { get; private set; }
        /// <summary>
        /// Folder chosen in the logs dialog when the file is opened with logs; empty otherwise.
        /// </summary>
        public string LogFilesPath { get; private set; }
        /// <summary>
        /// Becomes true when the user accepts the admin prompt in ShowAdminRoleDialog; the
        /// selection has been saved and the form closed by then.
        /// </summary>
        public bool NeedAdminRights { get; private set; }
        /// <summary>
        /// When true, the Load handler restores the saved volume selection and turns on the
        /// unmounted-drive checkbox.
        /// </summary>
        private readonly bool _needLoadSelectedDrives;

        /// <summary>
        /// Wires the designer controls to handlers that the designer does not attach, creates the
        /// image list and the FileSearcher, and sets up owner drawing of the results list. Nothing
        /// is loaded here; location and filter content is filled by Execute and the Load handler.
        /// </summary>
        public SearchFilesForm(UGController controller, Icon icon, bool loadSelectedDrives)
        {
            InitializeComponent();
            bOpenFile.Click += BOpenFileOnClick;
            Closing += OnClosing;
            lvFoundFiles.MouseDoubleClick += LvFoundFilesOnMouseDoubleClick;
            lvFoundFiles.SelectedIndexChanged += LvFoundFilesOnSelectedIndexChanged;
            lvFoundFiles.VisibleItemsCollectionChanged += lvFoundFiles_VisibleItemsCollectionChanged;
            bExit.Click += BExitOnClick;
            cbFilter.SelectedIndexChanged += CbFilterOnSelectedIndexChanged;
            tCustomMatch.TextChanged += TCustomMatchOnTextChanged;
            cbIncludeUnmounted.CheckedChanged += CbIncludeUnmountedOnCheckedChanged;
            tCustomMatch.ContextMenuStrip = UGController.TextBoxMenu;
            
            // Clears the designer placeholder status text so nothing shows until a search starts.
            lStatus.Text = "";
            _needLoadSelectedDrives = loadSelectedDrives;
            
            // The order of these two Add calls must match DriveIcons: Drive at index 0 and
            // DriveNeedAdmin at index 1.
            _imageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
            _imageList.Images.Add(Images.Drive);
            _imageList.Images.Add(Images.DriveNeedAdmin);
            lvDrives.LargeImageList = _imageList;
            lvDrives.SmallImageList = _imageList;

            _controller = controller;

            // Hiding the checkbox leaves its Checked value as it is; the Load handler can still
            // set it to true when restoring a saved selection.
            if (!_controller.EnableUnmountedDrivesSearch)
            {
                cbIncludeUnmounted.Visible = false;
            }

            Icon = icon;

            SetColors();
            // FileSearcher raises the events below while a search runs; every handler routes its
            // UI work through CommonUtils.InvokeIfRequired.
            _fileSearcher = new FileSearcher();
            _fileSearcher.ItemFound += FileSearcherOnItemFound;
            _fileSearcher.ProgressChanged += FileSearcherOnProgressChanged;
            _fileSearcher.ProgressMaximumChanged += FileSearcherOnProgressMaximumChanged;
            _fileSearcher.SearchCompleted += FileSearcherOnSearchCompleted;
            _fileSearcher.SearchStarted += FileSearcherOnSearchStarted;
            CheckOpenButtonState();
            // OwnerDraw makes the list raise the three Draw events attached below; without them
            // rows would not be painted.
            lvFoundFiles.OwnerDraw = true;
            lvFoundFiles.DrawSubItem += LvFoundFilesOnDrawSubItem;
            lvFoundFiles.DrawColumnHeader += LvFoundFilesOnDrawColumnHeader;
            lvFoundFiles.DrawItem += lvFoundFiles_DrawItem;
            lvFoundFiles.MouseMove += lvFoundFiles_MouseMove;
            SetDrivesColumnWidth();
            // Hands columnFile and its designer width to the list's own automatic column sizing.
            lvFoundFiles.InitializeColumnAutoSize(columnFile, columnFile.Width);

            UpdateClientSize();
        }


        /// <summary>
        /// Widens the form when fewer than 200 pixels separate the open button from the start
        /// button. Example: bOpenFile.Right 78 and bStartSearch.Left 250 give 278 &gt; 250, so the
        /// width grows by 28. The new client width is the form's outer Width plus that shortfall.
        /// </summary>
        private void UpdateClientSize()
        {
            if (bOpenFile.Right + 200 > bStartSearch.Left)
            {
                ClientSize = new Size(this.Width + (bOpenFile.Right + 200 - bStartSearch.Left), this.Height);
            }
        }
        
        /// <summary>
        /// Entry point for callers. Result properties are reset first so values from an earlier use
        /// of the same form do not leak through. Strings and filters are rebuilt on every call, and
        /// ShowDialog blocks until the form is closed or hidden.
        /// </summary>
        public void Execute(IWin32Window owner)
        {
            NeedAdminRights = false;
            SelectedFile = null;
            SelectedFileStream = null;
            SelectedMhdFileName = null;
            LogFilesPath = string.Empty;
            InitializeStrings();
            InitializeFilter();
            ShowDialog(owner);
        }

        /// <summary>
        /// Invalidates the row under the pointer so the owner-drawn row is repainted as the mouse
        /// moves over it.
        /// </summary>
        private void lvFoundFiles_MouseMove(object sender, MouseEventArgs e)
        {
            ListViewItem item = lvFoundFiles.GetItemAt(e.X, e.Y);
            if (item != null)
            {
                lvFoundFiles.Invalidate(item.Bounds);
            }
        }

        // Отрисовка не нужна
        private void lvFoundFiles_DrawItem(object sender, DrawListViewItemEventArgs e) {
        }

        /// <summary>
        /// Headers use the default system drawing; only rows are custom painted.
        /// </summary>
        private void LvFoundFilesOnDrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// Paints each cell with selection colours chosen by focus: Highlight while the list has
        /// focus, ControlDark when it has no focus and HideSelection is false (as the designer sets
        /// it). Drawing errors are logged rather than thrown, so painting goes on.
        /// </summary>
        private void LvFoundFilesOnDrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            try
            {
                Color backgroundColor = lvFoundFiles.BackColor;
                Color textColor = lvFoundFiles.ForeColor;

                if (e.Item.Selected)
                {
                    // Если ListView в фокусе, то отображаем синий цвет
                    if (lvFoundFiles.Focused)
                    {
                        backgroundColor = SystemColors.Highlight;
                        textColor = SystemColors.HighlightText;
                    }
                    // Если ListView не имеет фокуса, но выделение видимо
                    else if (!lvFoundFiles.HideSelection)
                    {
                        backgroundColor = SystemColors.ControlDark;
                        textColor = SystemColors.HighlightText;
                    }
                }

                // Column 0 fills the whole row's bounds with the background colour, so the other
                // columns only draw text over it. The first column also uses path ellipsis, which
                // shortens long paths in their middle rather than only at the end.
                if (e.ColumnIndex == 0)
                {
                    e.DrawBackground();
                    e.Graphics.FillRectangle(new SolidBrush(backgroundColor), e.Item.Bounds);
                    TextRenderer.DrawText(e.Graphics,  e.SubItem.Text, lvFoundFiles.Font,  e.Bounds, textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.PathEllipsis | TextFormatFlags.VerticalCenter);
                }
                else
                {
                    TextRenderer.DrawText(e.Graphics, e.SubItem.Text, lvFoundFiles.Font, e.Bounds, textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "LvFoundFilesOnDrawSubItem Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Adds or removes the unmounted-volume entries in the location list to match the checkbox
        /// state.
        /// </summary>
        private void CbIncludeUnmountedOnCheckedChanged(object sender, EventArgs eventArgs)
        {
            if (cbIncludeUnmounted.Checked)
            {
                LoadUnmountedDrives();
            }
            else
            {
                RemoveUnmountedDrives();
            }
        }

        /// <summary>
        /// Rebuilds the custom filter on every keystroke, so the custom filter always reflects the
        /// current text.
        /// </summary>
        private void TCustomMatchOnTextChanged(object sender, EventArgs eventArgs)
        {
            AddCustomFilter(tCustomMatch.Text);
        }

        /// <summary>
        /// Replaces the custom filter in both _searchFilters and the filter combo with one built
        /// from the semicolon-separated masks. If the old custom entry was selected in the combo,
        /// the new one is selected in its place. Empty text drops the filter and selects index 0.
        /// Example: "*.edb;*.ost" becomes a filter with two masks; a trailing semicolon adds an
        /// empty mask string.
        /// </summary>
        private void AddCustomFilter(string maskString)
        {
            // Remove existing custom filters
            _searchFilters.RemoveAll(f => f.IsCustom);
            
            // Remove custom filter from combobox
            bool isSelectedCustomFilter = false;
            // Stops after the first custom item, since this method adds at most one custom item to
            // the combo.
            for (int i = 0; i < cbFilter.Items.Count; i++)
            {
                var filterDescription = (FilterDescription) cbFilter.Items[i];
                if (filterDescription.IsCustom)
                {
                    if (cbFilter.SelectedIndex == i)
                    {
                        isSelectedCustomFilter = true;
                    }
                    cbFilter.Items.Remove(filterDescription);
                    break;
                }
            }

            // Return to All type if custom selected
            if (string.IsNullOrEmpty(maskString))
            {
                if (isSelectedCustomFilter)
                {
                    cbFilter.SelectedIndex = 0;
                }
                CheckStartButtonState();
                return;
            }

            var description = GetString("CustomFilterText");
            var masks = maskString.Split(';');
            var filter = new FilterDescription(description, masks)
            {
                IsCustom = true
            };
            // Because the custom filter is added to _searchFilters, the start button can become
            // enabled even when every application checkbox is cleared.
            _searchFilters.Add(filter);
            CheckStartButtonState();
            cbFilter.Items.Add(filter);
            if (isSelectedCustomFilter)
            {
                cbFilter.SelectedItem = filter;
            }
        }
        
        /// <summary>
        /// Starting needs at least one filter and at least one checked location; this is called
        /// whenever either of those can change.
        /// </summary>
        private void CheckStartButtonState()
        {
            bStartSearch.Enabled = _searchFilters.Count > 0 && HasCheckedLocation();
        }
        
        /// <summary>
        /// Filters only the displayed results; it does not change which files the searcher looks
        /// for. An IsEmpty description shows every found item.
        /// </summary>
        private void CbFilterOnSelectedIndexChanged(object sender, EventArgs eventArgs)
        {
            try
            {
                var filter = (FilterDescription) cbFilter.SelectedItem;
                if (filter.IsEmpty)
                {
                    lvFoundFiles.Items.ClearFilter();
                }
                else
                {
                    lvFoundFiles.Items.SetFilter(filter);
                }
            }
            catch (Exception e)
            {
                Log(LogType.Error, "CbFilterOnSelectedIndexChanged Error: " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// bExit is also the form's CancelButton, so Escape goes through here as well. The break
        /// flag is set before closing so a search in progress stops.
        /// </summary>
        private void BExitOnClick(object sender, EventArgs eventArgs)
        {
            try
            {
                if (_fileSearcher != null)
                {
                    _fileSearcher.SetBreakFlag(true);
                }
                Close();
            }
            catch (Exception e)
            {
                Log(LogType.Error, "BExitOnClick Error: " + e.Message + " " + e.StackTrace);
            }
        }
        
        private void LvFoundFilesOnSelectedIndexChanged(object sender, EventArgs eventArgs)
        {
            try
            {
                CheckOpenButtonState();
            }
            catch (Exception e)
            {
                Log(LogType.Error, "LvFoundFilesOnSelectedIndexChanged Error: " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Only a left double-click opens the file; other buttons are ignored.
        /// </summary>
        private void LvFoundFilesOnMouseDoubleClick(object sender, MouseEventArgs mouseEventArgs)
        {
            try
            {
                if (mouseEventArgs.Button == MouseButtons.Left)
                {
                    OpenSelectedFile();
                }
            }
            catch (Exception e)
            {
                Log(LogType.Error, "LvFoundFilesOnMouseDoubleClick Error: " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Covers every way of closing, including the title-bar button and the admin-prompt close,
        /// so the searcher is always told to stop.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs cancelEventArgs)
        {
            try
            {
                if (_fileSearcher != null)
                {
                    _fileSearcher.SetBreakFlag(true);
                }
            }
            catch (Exception e)
            {
                Log(LogType.Error, "OnClosing Error: " + e.Message + " " + e.StackTrace);
            }
        }
        
        private void BOpenFileOnClick(object sender, EventArgs eventArgs)
        {
            try
            {
                OpenSelectedFile();
            }
            catch (Exception e)
            {
                Log(LogType.Error, "BOpenFileOnClick Error: " + e.Message + " " + e.StackTrace);
            }
        }
        
        /// <summary>
        /// Opens the first selected result. With openWithLogs, a logs folder is asked for first,
        /// and cancelling it aborts the open. A file that no longer exists is removed from the list
        /// instead of being returned. Hide ends the ShowDialog call begun in Execute, so the caller
        /// reads the result properties right after. Tags are matched with GetType, so only exact
        /// ZlpFileInfo and Mhd.MhdNode types are handled.
        /// </summary>
        private void OpenSelectedFile(bool openWithLogs = false)
        {
            try
            {
                if (lvFoundFiles.SelectedItems.Count == 0)
                {
                    return;
                }
                var selectedItem = lvFoundFiles.SelectedItems[0];
                if (selectedItem.Tag == null)
                {
                    return;
                }
                if (openWithLogs)
                {
                    //If open with logs - select advanced folder
                    var folder = GetFileDirectoryFromListViewItem(selectedItem);
                    // The dialog starts in the file's directory, or in the Documents folder for
                    // Mhd nodes (see GetFileDirectoryFromListViewItem).
                    LogFilesPath = CustomOpenFileDialog.SelectLogsFolderDialog(folder, Handle);
                    if (string.IsNullOrEmpty(LogFilesPath))
                    {
                        return;
                    }
                }
                if (selectedItem.Tag.GetType() == typeof(ZlpFileInfo))
                {
                    var info = (ZlpFileInfo)selectedItem.Tag;
                    if (ZlpIOHelper.FileExists(info.FullName))
                    {
                        // Stops the search before hiding, since the form is leaving the modal loop
                        // with a result.
                        _fileSearcher.SetBreakFlag(true);
                        SelectedFile = info;
                        Hide();
                    }
                    else
                    {
                        // Clears any logs folder just chosen so a stale path is not returned with
                        // a file that could not be opened.
                        LogFilesPath = string.Empty;
                        selectedItem.Remove();
                        CheckOpenButtonState();
                    }
                }
                else if (selectedItem.Tag.GetType() == typeof(Mhd.MhdNode))
                {
                    var node = (Mhd.MhdNode)selectedItem.Tag;
                    _fileSearcher.SetBreakFlag(true);
                    SelectedFileStream = new MhdStream(node);
                    SelectedMhdFileName = node.name;
                    Hide();
                }
            }
            catch (Exception e)
            {
                Log(LogType.Error, "OpenSelectedFile Error: " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Get file name from list view item.
        /// This function only work for files not for logs folders.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private string GetFileNameFromListViewItem(ListViewItem item)
        {
            if (item.Tag.GetType() == typeof(ZlpFileInfo))
            {
                return ((ZlpFileInfo)item.Tag).Name;
            }
            else if (item.Tag is Mhd.MhdNode)
            {
                return ((Mhd.MhdNode)item.Tag).name;
            }
            return "";
        }

        /// <summary>
        /// Get file directory from listViewItem
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private string GetFileDirectoryFromListViewItem(ListViewItem item)
        {
            // Only results on disk have a directory; any other tag falls back to the user's
            // Documents folder.
            if (item.Tag.GetType() == typeof(ZlpFileInfo))
            {
                return ((ZlpFileInfo)item.Tag).DirectoryName;
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// The open button needs a selected row and permission from the controller.
        /// </summary>
        private void CheckOpenButtonState()
        {
            try
            {
                bOpenFile.Enabled = HasSelectedFiles() && _controller.IsFileOpenEnabled();
            }
            catch (Exception e)
            {
                Log(LogType.Error, "CheckOpenButtonState Error: " + e.Message + " " + e.StackTrace);
            }
        }

        private bool HasSelectedFiles()
        {
            if (lvFoundFiles.SelectedItems.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each new search clears the results list before items arrive.
        /// </summary>
        private void FileSearcherOnSearchStarted(object sender, EventArgs eventArgs)
        {
            MethodInvoker action = delegate
            {
                lStatus.Text = GetString("SearchInProgressStatus");
                lvFoundFiles.Items.Clear();
            };
            CommonUtils.InvokeIfRequired(this, action);
        }

        /// <summary>
        /// Restores the UI that bStartSearch_Click changed when the search started: the application
        /// panel is enabled again, the button text changes to a "search again" wording, and the
        /// status shows the number of items found or a "not found" message.
        /// </summary>
        private void FileSearcherOnSearchCompleted(object sender, EventArgs eventArgs)
        {
            MethodInvoker action = delegate
            {
                bool isFilesFound = _fileSearcher.FoundItems.Count > 0;
                bStartSearch.Text = isFilesFound ? GetString("ClearListAndSearchText") : GetString("SearchAgainBtnText");
                tlpApps.Enabled = true;
                Text = GetString("SearchEdbFormTitle");
                lStatus.Text = isFilesFound ? string.Format("{0} {1}", GetString("SearchCompleteStatus"), string.Format(GetString("FoundFilesMask"), _fileSearcher.FoundItems.Count)) : string.Format("{0} {1}", GetString("SearchCompleteStatus"), GetString("ResultsNotFoundStatus"));
            };
            CommonUtils.InvokeIfRequired(this, action);
        }

        private void FileSearcherOnProgressMaximumChanged(int value)
        {
            MethodInvoker action = () => pbSearchProgress.Maximum = value;
            CommonUtils.InvokeIfRequired(this, action);
        }

        private void FileSearcherOnProgressChanged(int value)
        {
            // Clamps the value to the current maximum so the progress bar does not go past it.
            // Example: Maximum 100 and value 120 set Value to 100.
            MethodInvoker action = () => pbSearchProgress.Value = pbSearchProgress.Maximum > value ? value : pbSearchProgress.Maximum;
            CommonUtils.InvokeIfRequired(this, action);
        }

        private void FileSearcherOnItemFound(FoundListViewItem item)
        {
            // Items are added in the order the searcher reports them; the owner-drawn list paints
            // them as they arrive.
            MethodInvoker action = () => lvFoundFiles.Items.Add(item);
            CommonUtils.InvokeIfRequired(this, action);
        }
        
        private void SetColors()
        {
            BackColor = Colors.FormBackColor;
            bStartSearch.BackColor = Colors.ButtonBackColor;
            bAddFolder.BackColor = Colors.ButtonBackColor;
        }

        /// <summary>
        /// Every message from this form carries the "[SearchFilesForm]" prefix so its entries can
        /// be told apart in the shared log.
        /// </summary>
        private void Log(LogType type, string text)
        {
            Logger.Log(type, String.Format("[SearchFilesForm]{0}", text), false);
        }

        private void InitializeStrings()
        {
            Text = GetString("SearchEdbFormTitle");
            lSelectSource.Text = GetString("SelectSourceLabel");
            bAddFolder.Text = GetString("AddLocationButton");
            cbIncludeUnmounted.Text = GetString("IncludeUnmountedText");
            
            lFileTypes.Text = GetString("FileTypesLabel");
            lCustomMatch.Text = GetString("CustomMatchLabel");
            // The cue example changes with the loaded product libraries, so the hint matches the
            // file types that can be searched.
            tCustomMatch.Cue = UGController.UseEsrDlls || UGController.UseOlrDlls ? GetString("CustomMatchCue") : GetString("CustomMatchCueForSql");

            lFilter.Text = GetString("FilterLabel");

            lFoundFiles.Text = GetString("FoundFilesLabel");
            columnFile.Text = GetString("Columns/File");
            columnSize.Text = GetString("Columns/Size");
            columnDateCreated.Text = GetString("Columns/DateCreated");
            columnDateModified.Text = GetString("Columns/DateModified");
            columnType.Text = GetString("Columns/Type");
            
            removeItemToolStripMenuItem.Text = GetString("DeleteFolder");
            copyVolumeToolStripMenuItem.Text = GetString("CopyVolume");
            
            bOpenFile.Text = GetString("OpenFileButton");
            bExit.Text = GetString("ExitButton");
            bStartSearch.Text = GetString("StartSearchButton");
            openFileLocationToolStripMenuItem.Text = GetString("OpenFileLocation");
            openFileToolStripMenuItem.Text = GetString("Open");
            openWithLogsToolStripMenuItem.Text = GetString("OpenWithLogs");
        }
        
        /// <summary>
        /// Rebuilds the filter combo and the application checkbox panel from resource strings.
        /// Filter text comes from "Filter" when either ESR or OLR libraries are enabled and from
        /// "FilterSql" when SQL libraries are, joined by '|'. Example: only SQL gives "|X", and
        /// trimming leaves "X".
        /// </summary>
        private void InitializeFilter()
        {
            _searchFilters.Clear();
            cbFilter.Items.Clear();

            string filterString = "";
            if (UGController.UseEsrDlls || UGController.UseOlrDlls)
            {
                filterString = GetString("Filter");
            }
            if (UGController.UseDrSqlDlls)
            {
                filterString += String.Format("|{0}", GetString("FilterSql"));
            }
            filterString = filterString.Trim('|');

            lFilter.Text = GetString("FilterLabel");
            List<FilterDescription> filterModifiers = FilterDescription.CreateFromString(filterString);
            tlpApps.RowStyles.Clear();
            tlpApps.Controls.Clear();
            tlpApps.RowCount = 1;
            // Every description goes into the combo, but only non-empty ones get a checkbox. The
            // handler is attached before Checked is set to true, so that change adds each filter
            // to _searchFilters; in the other order the list would stay empty.
            foreach (FilterDescription modifier in filterModifiers)
            {
                cbFilter.Items.Add(modifier);
                if (!modifier.IsEmpty)
                {
                    tlpApps.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    var checkbox = new CheckBox
                    {
                        Text = modifier.DisplayText,
                        AutoSize = true,
                        Tag = modifier
                    };
                    checkbox.CheckedChanged += AppCheckboxCheckedChanged;
                    checkbox.Checked = true;
                    tlpApps.Controls.Add(checkbox, 0, tlpApps.RowCount - 1);
                    tlpApps.SetColumnSpan(checkbox, 2);
                    tlpApps.RowCount++;
                }
            }
            // The last row takes the remaining height and holds the custom match label and text
            // box, which were removed by Controls.Clear above.
            tlpApps.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f));
            tlpApps.Controls.Add(lCustomMatch, 0, tlpApps.RowCount - 1);
            tlpApps.Controls.Add(tCustomMatch, 1, tlpApps.RowCount - 1);
            // Selecting index 0 raises CbFilterOnSelectedIndexChanged, which applies that entry's
            // view filter to the results list.
            cbFilter.SelectedIndex = 0;
        }
        
        /// <summary>
        /// Adds or removes the checkbox's filter. Tag is set when the checkbox is created, and the
        /// method returns early for a checkbox without a tag.
        /// </summary>
        private void AppCheckboxCheckedChanged(object sender, EventArgs e)
        {
            var appCheckbox = (CheckBox) sender;
            if (appCheckbox.Tag == null)
            {
                return;
            }

            var filter = (FilterDescription) appCheckbox.Tag;
            if (appCheckbox.Checked)
            {
                _searchFilters.Add(filter);
            }
            else
            {
                _searchFilters.Remove(filter);
            }

            CheckStartButtonState();
        }
        
         /// <summary>
         /// Example: "FilterLabel" reads the resource
         /// "App/Strings/SearchForEdbsWizard/FilterLabel".
         /// </summary>
         private string GetString(string path)
        {
            return ProductManager.ReadResource(string.Format("App/Strings/SearchForEdbsWizard/{0}", path));
        }

        /// <summary>
        /// Any failure while checking the Windows identity counts as not admin. The result picks
        /// the unmounted-drive icon and decides whether the admin prompt is shown.
        /// </summary>
        private bool IsUserAdmin()
        {
            try
            {
                var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
       
        
        /// <summary>
        /// Add volumes to listview
        /// </summary>
        private void LoadDrives()
        {
            // If enumerating drives fails, the method logs and returns with nothing added, so the
            // list may contain only saved folders.
            List<DriveInfo> drives = new List<DriveInfo>();
            try
            {
                drives.AddRange(DriveInfo.GetDrives());
            } catch (System.IO.IOException ex)
            {
                Log(LogType.Error, "LoadDrives failed with IOException. " + ex.Message);
                return;
            }
            catch (UnauthorizedAccessException ext)
            {
                Log(LogType.Error, "LoadDrives failed with UnauthorizedAccessException. " + ext.Message);
                return;
            }
            
            foreach (DriveInfo drive in drives)
            {
                // Ready drives are listed and recorded in _volumes. Drives that are not ready are
                // only recorded, which keeps their volumes out of the unmounted list as well.
                if (drive.IsReady)
                {
                    var item = AddLocationToList(drive.Name, drive, SearchLocationType.Drive);
                    string volume = Microsoft.API.Win32.GetVolumeNameFromPath(drive.Name); // Something like "\\?\Volume{9380c9ea-32e4-11e5-88e9-98443079208c}\"
                    if (!string.IsNullOrEmpty(volume))
                    {
                        if (!_volumes.Contains(volume))
                        {
                            _volumes.Add(volume);
                        }

                        // Restores the check mark by volume name, matching what SaveSelectedDrives
                        // stored.
                        if (_needLoadSelectedDrives)
                        {
                            if (_selectedDrivesList.Contains(volume))
                            {
                                item.Checked = true;
                            }
                        }
                    }
                }
                else
                {
                    string volume = Microsoft.API.Win32.GetVolumeNameFromPath(drive.Name); // Something like "\\?\Volume{9380c9ea-32e4-11e5-88e9-98443079208c}\"
                    if (!string.IsNullOrEmpty(volume) && !_volumes.Contains(volume))
                    {
                        _volumes.Add(volume);
                    }
                }
            }

            // Selects the first entry when nothing is selected, so the list opens with a row
            // highlighted.
            if (lvDrives.Items.Count > 0)
            {
                if (lvDrives.SelectedItems.Count == 0)
                {
                    lvDrives.Items[0].Selected = true;
                }
            }
        }

        /// <summary>
        /// Lists volumes from Win32.GetVolumesList that have no ready or not-ready drive letter. It
        /// returns silently when "mhdll.dll" is not found through that relative path. Without admin
        /// rights the entries get the NeedsAdmin icon, and starting a search on them triggers the
        /// admin prompt.
        /// </summary>
        private void LoadUnmountedDrives()
        {
            if (!ZlpIOHelper.FileExists("mhdll.dll"))
            {
                return;
            }
            bool isUserAdmin = IsUserAdmin();
           
            // Load unmounted drives
            int index = 1;
            foreach (string unmountedVolume in Win32.GetVolumesList())
            {
                if (!_volumes.Contains(unmountedVolume))
                {
                    // Check duplicates. Mounted drives also can be listed in GetVolumesList method
                    bool isDuplicate = false;
                    // Only string tags are compared, so this finds earlier unmounted entries and
                    // folders whose path equals the volume name, ignoring case.
                    foreach (var curItem in lvDrives.Items)
                    {
                        var curSearchListViewItem = curItem as SearchListViewItem;
                        string curTag = (curSearchListViewItem != null ? curSearchListViewItem.Tag : null) as string;
                        if (curTag != null && string.Equals(curTag, unmountedVolume, StringComparison.OrdinalIgnoreCase))
                        {
                            isDuplicate = true;
                            break;
                        }
                    }
                    if (!isDuplicate)
                    {
                        int imageIndex = (int)DriveIcons.Normal;
                        if (!isUserAdmin)
                        {
                            imageIndex = (int) DriveIcons.NeedsAdmin;
                        }
                        // Drops the "\\?\" prefix and any trailing backslash for display; the full
                        // volume name stays in Tag.
                        string caption = unmountedVolume.Replace(@"\\?\", "").TrimEnd('\\');
                        var item = new SearchListViewItem(string.Format("{0} {1} ({2})", GetString("UnmountedDisk"), index, caption), imageIndex)
                        {
                            Type = SearchLocationType.UnmountedDrive,
                            Tag = unmountedVolume
                        };
                        if (_needLoadSelectedDrives)
                        {
                            if (_selectedDrivesList.Contains(unmountedVolume))
                            {
                                item.Checked = true;
                            }
                        }
                        lvDrives.Items.Add(item);
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Collects the entries first and removes them afterwards, because the collection cannot
        /// change while it is being enumerated.
        /// </summary>
        private void RemoveUnmountedDrives()
        {
            List<SearchListViewItem> itemsToRemove = new List<SearchListViewItem>();
            foreach (SearchListViewItem item in lvDrives.Items)
            {
                if (item.Type == SearchLocationType.UnmountedDrive)
                {
                    itemsToRemove.Add(item);
                }
            }

            foreach (SearchListViewItem item in itemsToRemove)
            {
                lvDrives.Items.Remove(item);
            }
        }

        /// <summary>
        /// Adds persisted folders that are not already covered by a listed folder or drive root. A
        /// folder that fails to load is logged and skipped without stopping the rest.
        /// </summary>
        private void LoadSavedDirectories()
        {
            List<String> savedDirsList = GetSavedDirectories();
            foreach(var path in savedDirsList){
                if (!IsDirectoryInList(path))
                {
                    try
                    {
                        AddLocationToList(path, path, SearchLocationType.Folder);
                    }
                    catch (Exception ex)
                    {
                        Log(LogType.Error, "LoadSavedDirectories Error: " + ex.Message + " " + ex.StackTrace);
                    }
                }
            }
        }

        /// <summary>
        /// The order matters. The saved selection must be loaded before LoadDrives reads it.
        /// _volumes is cleared and rebuilt by LoadDrives before LoadUnmountedDrives uses it to
        /// exclude lettered volumes. Checking the box last raises CheckedChanged, which loads
        /// unmounted entries only if they were not loaded above, since setting an already checked
        /// box raises no event.
        /// </summary>
        private void SearchEdbForm_Load(object sender, EventArgs e)
        {
            try
            {
                lvDrives.Items.Clear();
                if (_needLoadSelectedDrives)
                {
                    LoadSelectedDrives();
                }
                _volumes.Clear();
                LoadDrives();
                if (cbIncludeUnmounted.Checked)
                {
                    LoadUnmountedDrives();
                }
                LoadSavedDirectories();
                if (_needLoadSelectedDrives)
                {
                    cbIncludeUnmounted.Checked = true;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "SearchEdbForm_Load Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns the existing item when a drive with the same name (ignoring case) is already
        /// listed. Folders are not deduplicated here; callers check IsDirectoryInList first. The
        /// shell icon is cloned before its native handle is destroyed, and the new item's image
        /// index is the last slot in _imageList.
        /// </summary>
        private SearchListViewItem AddLocationToList(string path, object tag, SearchLocationType type)
        {
            // Check duplicates
            foreach (var cur in lvDrives.Items)
            {
                var curItem = cur as SearchListViewItem;
                var curTag = curItem != null ? curItem.Tag : null;
                if (curTag != null)
                {
                    var curDriveInfoTag = curTag as System.IO.DriveInfo;
                    if (curDriveInfoTag != null && string.Equals(curDriveInfoTag.Name, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return (SearchListViewItem)cur;
                    }
                }
            }

            var psfi = new SHFILEINFO();
            SHGetFileInfoFlags flags = SHGetFileInfoFlags.SHGFI_DISPLAYNAME | SHGetFileInfoFlags.SHGFI_ICON | SHGetFileInfoFlags.SHGFI_SMALLICON;
            Win32.SHGetFileInfo(path, 0, ref psfi, (uint) Marshal.SizeOf(psfi), flags);
            Icon icon = System.Drawing.Icon.FromHandle(psfi.hIcon).Clone() as Icon;
            NativeMethods.DestroyIcon(psfi.hIcon);
            _imageList.Images.Add(icon.ToBitmap());
            
            string displayName = psfi.szDisplayName;
            // Folders show their full path rather than the shell display name, so folders with the
            // same name stay distinguishable.
            if (type == SearchLocationType.Folder)
            {
                displayName = path;
            }
            var item = new SearchListViewItem(displayName, _imageList.Images.Count - 1)
            {
                Type = type,
                Tag = tag
            };
            lvDrives.Items.Add(item);
            return item;
        }

        private void lvDrives_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            CheckStartButtonState();
        }

        private bool HasCheckedLocation()
        {
            foreach (ListViewItem item in lvDrives.Items)
            {
                if (item != null && item.Checked)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Toggles between starting and cancelling, since the same button shows "Cancel" while
        /// searching; it is also the form's AcceptButton. Checked items are split by type into the
        /// three lists that StartSearch takes. Selecting any unmounted volume without admin rights
        /// shows the prompt and does not start the search, whatever the answer.
        /// </summary>
        private void bStartSearch_Click(object sender, EventArgs e)
        {
            try
            {
                if (_fileSearcher.IsSearching)
                {
                    _fileSearcher.CancelSearch();
                }
                else
                {
                    if (!HasCheckedLocation())
                    {
                        return;
                    }
                    List<DriveInfo> selectedDrives = new List<DriveInfo>();
                    List<string> selectedUnmountedDrives = new List<string>();
                    List<string> selectedFolders = new List<string>();
                    foreach (SearchListViewItem item in lvDrives.Items)
                    {
                        if (item.Checked && item.Tag != null)
                        {
                            if (item.Type == SearchLocationType.Drive)
                            {
                                selectedDrives.Add((DriveInfo) item.Tag);
                            }
                            else if (item.Type == SearchLocationType.UnmountedDrive)
                            {
                                selectedUnmountedDrives.Add((string) item.Tag);
                            }
                            else if (item.Type == SearchLocationType.Folder)
                            {
                                selectedFolders.Add((string) item.Tag);
                            }
                        }
                    }
                    
                    if (selectedDrives.Count > 0 || selectedUnmountedDrives.Count > 0 || selectedFolders.Count > 0)
                    {
                        if (selectedUnmountedDrives.Count > 0)
                        {
                            if (ShowAdminRoleDialog())
                            {
                                return;
                            }
                        }
                        // The application panel is disabled during the search so the filter set
                        // cannot change; FileSearcherOnSearchCompleted enables it again.
                        bStartSearch.Text = GetString("CancelSearchButton");
                        tlpApps.Enabled = false;
                        _fileSearcher.StartSearch(selectedDrives, selectedUnmountedDrives, selectedFolders,
                            _searchFilters);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "bNext_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Lets outside code set the open button from its own flag instead of the controller's
        /// IsFileOpenEnabled; a selection is still required.
        /// </summary>
        public void SetOpenButtonState(bool state)
        {
            try 
            {
                bOpenFile.Enabled = HasSelectedFiles() & state;
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "SetOpenButtonState Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        
         /// <summary>
        /// Check if admin request is needed
        /// </summary>
        /// <returns>true if admin request dialog is shown</returns>
        private bool ShowAdminRoleDialog()
        {
            try
            {
                if (IsUserAdmin())
                {
                    return false;
                }

                // Builds a two-button prompt. When ReturnValue is 2, the checked locations are
                // saved, NeedAdminRights is set and the form closes so the caller can act on it.
                // The method returns true whenever the prompt was shown and false when the user is
                // already admin or on error.
                UserForm taskForm = new UserForm();
                string title = string.Format("{0}", GetString("RestartApplicationMsgCaption"));
                taskForm.Controls = new List<Control>
                {
                    new Control() { Type = ControlType.Label, Text = GetString("RequestAdminRole") },
                    new Control() { Type = ControlType.Button, Text = Buttons.No, DefaultButton = false },
                    new Control() { Type = ControlType.Button, Text = Buttons.Yes, DefaultButton = true }
                };
                var messageWindow = new UGYesNoForm(taskForm, Icon, title, SystemIcons.Question, false, "")
                {
                    AutoScaleMode = AutoScaleMode.Font
                };
                messageWindow.ShowDialog(this);
                if (messageWindow.ReturnValue == 2)
                {
                    SaveSelectedDrives();
                    NeedAdminRights = true;
                    Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "ShowAdminRoleDialog Error: " + ex.Message + " " + ex.StackTrace);
            }
            return false;
        }
        
        /// <summary>
        /// Stores checked locations as volume names: a DriveInfo tag is converted with
        /// Win32.GetVolumeNameFromPath, while string tags (unmounted volumes and folder paths) are
        /// stored as they are. Nothing is written when no item is checked.
        /// </summary>
        private void SaveSelectedDrives()
        {
            try
            {
                if (lvDrives.CheckedItems.Count > 0)
                {
                    List<string> volumes = new List<string>();
                    foreach (ListViewItem item in lvDrives.CheckedItems)
                    {
                        if (item.Tag != null)
                        {
                            string volume = string.Empty;
                            if (item.Tag.GetType() == typeof(DriveInfo))
                            {
                               volume = Microsoft.API.Win32.GetVolumeNameFromPath(((DriveInfo) item.Tag).Name);
                            }
                            else if (item.Tag.GetType() == typeof(string))
                            {
                                volume = (string) item.Tag;
                            }
                            if (!string.IsNullOrEmpty(volume))
                            {
                                volumes.Add(volume);
                            }
                        }
                    }
                    XmlManager.SaveSelectedDrives(volumes);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "SaveSelectedDrives Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// On failure the previous list is kept, which starts out empty, so no items get checked.
        /// </summary>
        private void LoadSelectedDrives()
        {
            try
            {
                _selectedDrivesList = XmlManager.GetSavedDrives();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "LoadSelectedDrives Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// A folder already listed, or matching a listed drive root, is ignored. Otherwise it is
        /// shown, remembered as the last added directory and persisted for later sessions.
        /// </summary>
        private void bAddFolder_Click(object sender, EventArgs e)
        {
            try
            {
                string path = ShowAddFolderDialog();
                if (!string.IsNullOrEmpty(path) && !IsDirectoryInList(path))
                {
                    ProductManager.LastAddedDirectory = path;
                    AddLocationToList(path, path, SearchLocationType.Folder);
                    SaveAddedDirectory(path);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "bAddFolder_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private string ShowAddFolderDialog()
        {
            // OpenFileDialog does not allow to select drive (c:\), so using this extra crutch
            UGFolderBrowser dlg = new UGFolderBrowser();
            string msg = Resources.FolderBrowser.SelectFolder;
            string hint = ProductManager.ReadResource("App/Strings/OpenFileDialog/AddFolderSearchText");
            return dlg.SelectFolder(msg, Environment.GetFolderPath(Environment.SpecialFolder.MyComputer), Handle, hint, UGController.PstEncodings.None, false);
        }

        /// <summary>
        /// Writes the path only when no saved entry resolves to the same full path, ignoring case.
        /// Saved entries that cannot be parsed are skipped instead of stopping the check.
        /// </summary>
        private void SaveAddedDirectory(string path)
        {
            try
            {
                var addedDi = new DirectoryInfo(path);
                foreach (string item in XmlManager.GetSavedDirectories())
                {
                    try
                    {
                        var di = new DirectoryInfo(item);
                        if (CompareDirectoryInfo(addedDi, di))
                        {
                            // Directory with the same path has been added earlier - do not save
                            return;
                        }
                    }
                    catch
                    { }
                }

                XmlManager.SaveAddedDirectory(path);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "SaveAddedDirectory Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns an empty list if reading fails, so callers can always enumerate the result.
        /// </summary>
        private List<string> GetSavedDirectories()
        {
            List<string> result = new List<string>();
            try
            {
                result = XmlManager.GetSavedDirectories();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "GetSavedDirectories Error: " + ex.Message + " " + ex.StackTrace);
            }
            return result;
        }

        private void RemoveSavedDir(string path)
        {
            try
            {
                XmlManager.RemoveSavedDir(path);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "RemoveSavedDir Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Compares full paths with case ignored against folder entries and drive roots; unmounted
        /// entries are skipped. Example: "c:\data" matches a listed "C:\Data", and "C:\" matches
        /// the C: drive. Any error yields false, which lets the path be added.
        /// </summary>
        private bool IsDirectoryInList(string path)
        {
            try
            {
                var pathDirectoryInfo = new DirectoryInfo(path);
                foreach (SearchListViewItem item in lvDrives.Items)
                {
                    if (item.Type == SearchLocationType.Folder)
                    {
                        var di = new DirectoryInfo((string)item.Tag);
                        if (CompareDirectoryInfo(di, pathDirectoryInfo)) 
                        {
                            return true;
                        }
                    }
                    else if (item.Type == SearchLocationType.Drive)
                    {
                        if (CompareDirectoryInfo((DriveInfo)item.Tag, pathDirectoryInfo)) 
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "IsDirectoryInList Error: " + ex.Message + " " + ex.StackTrace);
            }
            return false;
        }
        
        /// <summary>
        /// Normalises both paths with Path.GetFullPath before the case-insensitive comparison; any
        /// exception counts as "not equal".
        /// </summary>
        private bool CompareDirectoryInfo(DirectoryInfo di1, DirectoryInfo di2)
        {
            try
            {
                string path1 = Path.GetFullPath(di1.FullName);
                string path2 = Path.GetFullPath(di2.FullName);

                if (path1.Equals(path2, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            catch { }
            return false;
        }
        
        /// <summary>
        /// The drive's Name (for example "C:\") is compared with the directory's full path the same
        /// way as the overload above.
        /// </summary>
        private bool CompareDirectoryInfo(DriveInfo di1, DirectoryInfo di2)
        {
            try
            {
                string path1 = Path.GetFullPath(di1.Name);
                string path2 = Path.GetFullPath(di2.FullName);

                if (path1.Equals(path2, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Only folder entries can be deleted; they are removed both from persisted settings and
        /// from the list. Drive entries in the selection are left in place.
        /// </summary>
        private void removeItemToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                foreach (SearchListViewItem item in lvDrives.SelectedItems)
                {
                    if (item.Type == SearchLocationType.Folder)
                    {
                        RemoveSavedDir((string)item.Tag);
                        item.Remove();
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "removeItemToolStripMenuItem_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Shows the context menu only for a right-click inside the focused row, and only when at
        /// least one of its two commands applies to the current selection.
        /// </summary>
        private void lvDrives_MouseClick(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.Button == MouseButtons.Right)
                {
                    if (lvDrives.FocusedItem.Bounds.Contains(e.Location) == true)
                    {
                        removeItemToolStripMenuItem.Available = CanRemove();
                        copyVolumeToolStripMenuItem.Available = CanCopyVolume();
                        if (removeItemToolStripMenuItem.Available || copyVolumeToolStripMenuItem.Available)
                        {
                            ListViewContextMenu.Show(Cursor.Position);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "MouseClick Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Removal applies only when every selected item is a folder.
        /// </summary>
        private bool CanRemove()
        {
            if (lvDrives.SelectedIndices.Count == 0)
            {
                return false;
            }

            foreach (var cur in lvDrives.SelectedItems)
            {
                var curItem = (SearchListViewItem)cur;
                if (curItem.Type != SearchLocationType.Folder)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copying needs exactly one selected item, and it must be an unmounted volume.
        /// </summary>
        private bool CanCopyVolume()
        {
            if (lvDrives.SelectedIndices.Count != 1)
            {
                return false;
            }

            if (((SearchListViewItem) lvDrives.SelectedItems[0]).Type != SearchLocationType.UnmountedDrive)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Puts the full volume name, including the "\\?\" prefix kept in Tag, on the clipboard.
        /// </summary>
        private void copyVolumeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (lvDrives.SelectedIndices.Count == 1)
                {
                    var item = (SearchListViewItem)lvDrives.SelectedItems[0];
                    if (item.Type == SearchLocationType.UnmountedDrive && item.Tag is string)
                    {
                        Clipboard.SetText((string)item.Tag);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "copyVolumeToolStripMenuItem_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        public void BringToFrontDialog()
        {
            if(Visible)
            {
                BringToFront();
            }
        }

        private void lvDrives_Resize(object sender, EventArgs e)
        {
            try
            {
                SetDrivesColumnWidth();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "lvDrives_Resize Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Makes the single column fill the list minus room for two scrollbar widths. Example:
        /// width 591 with 17-pixel scrollbars gives 557.
        /// </summary>
        private void SetDrivesColumnWidth()
        {
            try
            {
                lvDrives.Columns[0].Width = lvDrives.Width - (2*SystemInformation.VerticalScrollBarWidth);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "SetDrivesColumnWidth Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Fixes the checkbox width to its table column minus the glyph and horizontal margins,
        /// then sizes its height to the word-wrapped text plus one line. Example: column 300, glyph
        /// 13 and margins 20 and 8 leave 259 pixels for the text.
        /// </summary>
        private void SetIncludeLableMaxWidth()
        {
            try
            {
                int cellIndex = tlpMain.GetColumn(cbIncludeUnmounted);
                int width = tlpMain.GetColumnWidths()[cellIndex];
                // Subtract checkbox width and paddings
                using (var g = cbIncludeUnmounted.CreateGraphics())
                {
                    width -= CheckBoxRenderer.GetGlyphSize(g, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal).Width;
                }
                width -= cbIncludeUnmounted.Margin.Left + cbIncludeUnmounted.Margin.Right;
                cbIncludeUnmounted.AutoSize = false;
                var size = System.Windows.Forms.TextRenderer.MeasureText(cbIncludeUnmounted.Text, cbIncludeUnmounted.Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak);
                cbIncludeUnmounted.Size = new Size(width, size.Height + cbIncludeUnmounted.Font.Height);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "SetIncludeLableMaxWidth Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Adjusts the context menu to the focused row. "Open file location" is available only for
        /// items of Folder type, and "Open with logs" only when the controller has log types and
        /// accepts the item's file name.
        /// </summary>
        private void lvFoundFiles_MouseClick(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.Button == MouseButtons.Right)
                {
                    if (lvFoundFiles.FocusedItem.Bounds.Contains(e.Location) == true)
                    {
                        openFileLocationToolStripMenuItem.Available =  ((FoundListViewItem) lvFoundFiles.FocusedItem).Type == FileSearcher.FoundItemType.Folder;
                        string tag = GetFileNameFromListViewItem(lvFoundFiles.FocusedItem);
                        openWithLogsToolStripMenuItem.Available = UGController.LogsTypesList.Count > 0 && UGController.CanHaveLogsFiles(tag);
                        FoundedFilesContextMenu.Show(Cursor.Position);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "lvFoundFiles_MouseClick Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Acts on the focused row rather than the selection. Unmount items have no directory to
        /// show. The path is quoted so that Explorer receives a directory with spaces as one
        /// argument.
        /// </summary>
        private void openFileLocationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                var foundListViewItem = (FoundListViewItem)lvFoundFiles.FocusedItem;
                if (foundListViewItem == null)
                {
                    Log(LogType.Error, "Open file location error: no focused items.");
                    return;
                }
                if (foundListViewItem.Type == FileSearcher.FoundItemType.Unmount)
                {
                    return;
                }
                string dirPath = System.IO.Path.GetDirectoryName(foundListViewItem.FullPath);
                Process.Start("explorer.exe", "\"" + dirPath + "\"");
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "openFileLocationToolStripMenuItem_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Refreshes the open button when the view filter changes which rows are visible.
        /// </summary>
        private void lvFoundFiles_VisibleItemsCollectionChanged(object sender, EventArgs e)
        {
            try
            {
                CheckOpenButtonState();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "lvFoundFiles_VisibleItemsCollectionChanged error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void openFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                OpenSelectedFile();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "openFileToolStripMenuItem_Click error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void openWithLogsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                OpenSelectedFile(true);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "openWithLogsToolStripMenuItem_Click error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Values are indexes into _imageList and must match the order of the two images added in
        /// the constructor.
        /// </summary>
        private enum DriveIcons
        {
            Normal = 0,
            NeedsAdmin = 1
        }
    }
}
