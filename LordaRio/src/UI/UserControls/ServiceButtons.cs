/*
 * Drives the main window's toolbar: open, cancel-open, save, cancel-save, server-export and
 * server-connection buttons, plus a search box and an optional banner. A controller handed over by
 * the SetPublisher command (mPublisher) does the real work. Notification takes its commands, and
 * the click handlers and public methods start opens, saves, exports and cancels through it. Opens,
 * saves and their completions assign CurrentState, whose setter derives the parsing and saving
 * flags and redraws the buttons through SetButtonsState, while ControlVisibilityChanged sends
 * matching actions to the menu. SetPublisher has to arrive before ControllerInitialized, which
 * builds the file filter and the open dialog that OpenFile() relies on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using orui_classic.src.WELVATOR.UserControls.FileDlgExtenders;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using Microsoft.API;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using UiCommon.src;
using ZetaLongPaths;
using Label = System.Windows.Forms.Label;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// The controller field mPublisher and the helpers InitDelegates, InvokeIfRequired and the
    /// default Notification come from the UGContainer base. mPublisher stays null until the first
    /// SetPublisher command, so any code that dereferences it needs that command to have arrived.
    /// </summary>
    public class ServiceButtons : UGContainer
    {
        #region ***** Fields *****
        #region closing process
        /// <summary>
        /// Holds the file name while a previous file is still closing. CloseProcessCompleted
        /// reopens it together with _useCacheAfterClose and _logsPathAfterClose.
        /// </summary>
        private string _openFileAfterClose = "";
        #endregion closing process
        /// <summary>
        /// Backing value used only while no publisher is set. After that, the publisher owns the
        /// state and this field keeps its last value.
        /// </summary>
        private State _state;
        /// <summary>
        /// When true, a save started during parsing is drawn as ST_PARSINGSAVING instead of
        /// ST_SAVING, and the save button may be enabled while parsing. CloseFile clears it.
        /// </summary>
        private bool _mCanRecoverOnParse;
        /// <summary>
        /// Kept in step with the state: the CurrentState setter overwrites both this flag and
        /// _mSaving on every assignment, so a manual change only lasts until the next assignment.
        /// </summary>
        private bool _mParsing;
        private bool _mSaving;
        /// <summary>
        /// When set, the parsing layouts keep the cancel-open button out of reach. Each
        /// OpenFile(OpenFileParams) call resets it to false before parsing starts.
        /// </summary>
        private bool _mUsePartitions;
        /// <summary>
        /// Set only through the CheckStateInform command and cleared by CloseFile. It decides
        /// whether save and live export can be enabled.
        /// </summary>
        private bool _mHasCheckedElements;

        /// <summary>
        /// Pipe-separated description/pattern pairs built by SetFileFilter. The custom dialog takes
        /// it as is, and InitOpenFileName turns it into the native NUL-separated form.
        /// </summary>
        private string _filter;

        /// <summary>
        /// Created in InitOpenFileDialog once the controller is initialised. OpenFile()
        /// dereferences it, so showing the dialog before ControllerInitialized ends in the catch
        /// there and is only logged.
        /// </summary>
        private CustomOpenFileDialog _fileOpenDlg;

        /// <summary>
        /// _autoStart follows the dialog's auto-start check box. _autoSave is set once a folder has
        /// been picked in OpenFile, and only both together start the save on FoldersAndItemsParsed.
        /// </summary>
        private bool _autoStart, _autoSave;
        /// <summary>
        /// Output folder picked for an auto-start open. The DspchNotifyGot handler passes it to
        /// SaveFile(string, ControlOwned).
        /// </summary>
        private string _outputFolder;

        /// <summary>
        /// Holds defaults until ControllerInitialized replaces it with the controller's product
        /// features. SetStartFeatures may force SaveFile on when SavePartition is set.
        /// </summary>
        private ProductFeatures _features = new ProductFeatures();

        /// <summary>
        /// Hidden from the user. OpenFile(OpenFileParams) parses its text as command-line arguments
        /// on every open, so text placed here applies to the next open.
        /// </summary>
        private readonly TextBox _tHiddenParams;

        /// <summary>
        /// Menu items enabled or disabled together on CurrentStateChanged: blocked while an
        /// injection saves, enabled otherwise.
        /// </summary>
        private readonly List<ToolStripMenuItem> _disconnectItemsList = new List<ToolStripMenuItem>();

        /// <summary>
        /// Its drop-down items are counted in SetExportMode through DbMainForm.SavedSourcesCnt.
        /// </summary>
        public ToolStripMenuItem MRecentConnections = new ToolStripMenuItem();
        /// <summary>
        /// Cache flag and logs path saved with _openFileAfterClose for the deferred reopen.
        /// </summary>
        private bool _useCacheAfterClose;
        private string _logsPathAfterClose = "";

        #region splitButton that is used for swtching connection types
        /// <summary>
        /// Last raw splitter distance received. OnItemVisibleChanged replays it so the margins can
        /// be recalculated without a new splitter event.
        /// </summary>
        private int _lastSplitterDistance;
        /// <summary>
        /// Horizontal offset added, plus one, to each splitter distance in SetControlsMargin to
        /// bring it into this control's coordinates.
        /// </summary>
        public int SplitDBsLocationX;
        #endregion
        #endregion ***** Fields *****

        #region ***** ATTRIBUTES *****
        /// <summary>
        /// Reads and writes go to the publisher's state once one is set, so every control sharing
        /// the publisher sees one state. The local field is used only before SetPublisher arrives.
        /// The lock is re-entrant, so reading CurrentState inside the setter does not deadlock.
        /// </summary>
        private State CurrentState
        {
            get
            {
                // The publisher's state is read without the lock: a setter on another thread holds
                // it while the state's listeners wait for the UI thread, which would wait here.
                if (mPublisher != null) return mPublisher.CurrentState;
                lock (this)
                {
                    return _state;
                }
            }

            set
            {
                lock (this)
                {
                    // Once a publisher exists, every write goes to it, and _state keeps the last
                    // value it had before SetPublisher.
                    if (mPublisher != null)
                    {
                        mPublisher.CurrentState = value;
                    }
                    else
                    {
                        _state = value;
                    }
                    // The parsing and saving flags are derived from the new state. ST_NONE clears
                    // both, ST_PARSING clears saving, ST_SAVING clears parsing, and
                    // ST_PARSINGSAVING sets both. Code that sets the flags by hand and then
                    // assigns the state gets them overwritten here.
                    if (CurrentState == State.ST_NONE)
                    {
                        // The flag checks below read CurrentState back, which goes through the
                        // publisher when there is one, so they see the value just stored.
                        _mParsing = _mSaving = false;
                    }
                    if (CurrentState == State.ST_PARSING)
                    {
                        _mParsing = true;
                        _mSaving = false;
                    }
                    if (CurrentState == State.ST_PARSINGSAVING)
                    {
                        _mParsing = true;
                        _mSaving = true;
                    }
                    if (CurrentState == State.ST_SAVING)
                    {
                        _mSaving = true;
                        _mParsing = false;
                    }
                    {
                        // The buttons are redrawn after every assignment, even when the value has
                        // not changed. Off the UI thread the redraw is posted, so it runs after
                        // the caller returns and reads whatever state is current by then.
                        EmptyDel del = SetButtonsState;
                        if (InvokeRequired)
                        {
                            BeginInvoke(del);
                        }
                        else
                        {
                            del();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the banner panel's height even while the banner is hidden. Callers that need the
        /// visible height must check Program.ShowBannerPanel themselves.
        /// </summary>
        public int BannerHeight
        {
            get { return bannerPanel.Height; }
        }

        /// <summary>
        /// Write-only. The new drop-down becomes the split button's menu, and UpdateOpenButtonState
        /// counts its available items to choose between the split and plain buttons.
        /// </summary>
        public ToolStripDropDown ConnectMenu
        {
            set { btOpenConnection.DropDown = value; }
        }

        #endregion ***** ATTRIBUTES *****

        #region ***** Events *****
        /// <summary>
        /// Carries menu actions so the main menu mirrors the toolbar. Every raise in this file
        /// checks for a subscriber first, so without one only the buttons change.
        /// </summary>
        public event UGVisibilityChangedDelegate ControlVisibilityChanged;

        /// <summary>
        /// InitOpenFileDialog and OpenFile() both test !UseServerCoreOpenDialog ||
        /// !CheckServerCoreOs(). The two tests must stay the same, or OpenFile() would reach for a
        /// dialog that was never created.
        /// </summary>
        private bool UseServerCoreOpenDialog { get { return false; } }

        /// <summary>
        /// Decides whether the live-export button and its menu entry are shown outside standard
        /// export mode, in SetStartFeatures and SetExportMode.
        /// </summary>
        private bool UseInjection
        {
            get { return true; }
        }
        #endregion ***** Events *****

        #region ***** INITIALIZATION - CONSTRUCTORS *****

        public ServiceButtons()
        {
            // Creates the strip, buttons, search box and banner. Everything below assumes those
            // controls exist.
            InitializeComponent();
            // A hidden text box holds extra command-line style parameters. OpenFile parses and
            // applies them on each open.
            _tHiddenParams = new TextBox { Name = "tHiddenParams", Visible = false, Text = "" };
            Controls.Add(_tHiddenParams);

            // The search box starts disabled. In this file it is enabled again only by
            // DbObjAddingFinished without the SQL DLL.
            cbSearch.Disable();

            // The save button is laid out as present but disabled before the controller supplies
            // the real features.
            _features.SaveFile = true;
            if (mPublisher != null)
            {
                mPublisher.Log(LogType.Info, "[ServiceButtons]Setting start features...");
            }
            // The state assignment that follows also ends in SetStartFeatures, because no handle
            // exists yet, so InvokeRequired is false and SetButtonsState runs inline. The idle
            // layout is therefore built twice here.
            SetStartFeatures();
            CurrentState = State.ST_NONE;

            // SetStartFeatures enables the open button only when opening is allowed, so this
            // disabled state holds for the whole session.
            if (Program.IsFileOpenDisabled)
                btOpenFile.Enabled = false;

            // Images are assigned after the start layout. SetStartFeatures itself sets only the
            // open and save images.
            btSaveFile.Image = Resources.Images.ExportPst.ToBitmap();
            btOpenConnection.Image = Resources.Images.AttachToMailbox.ToBitmap();
            btOpenConnectionEmpty.Image = Resources.Images.AttachToMailbox.ToBitmap();
            btSaveToES.Image = Resources.Images.ExportExchange.ToBitmap();
            btCancelSaveToES.Image = Resources.Images.CancelExportExchange.ToBitmap();
            btStandardSaveToES.Image = Resources.Images.ExportExchangeOriginal.ToBitmap();
            btCancelStandardSaveToES.Image = Resources.Images.CancelExportExchangeOriginal.ToBitmap();
            productLogo.Image = Resources.Images.ProductLogo;

            // Any change in a button's visibility re-runs the margin layout.
            foreach (var f in ButtonStrip.Items)
            {
                ((ToolStripItem)f).VisibleChanged += ItemVisibleChanged;
            }
            // The search box is not a strip item, so it needs its own subscription to trigger the
            // margin layout.
            cbSearch.VisibleChanged += ItemVisibleChanged;

            // The control is made taller by the banner height, so the button strip keeps its size
            // below the banner.
            if (Program.ShowBannerPanel)
            {
                bannerPanel.Visible = true;
                // Example: with the designer sizes, 93 px plus the 36 px banner gives a control
                // 129 px high.
                Size = new Size(Width, Height + bannerPanel.Height);
            }
            SetColors();
        }

        private void SetColors()
        {
            // The strip has its own BackColor, so both are set to keep the toolbar one colour.
            BackColor = Resources.Colors.ToolbarBackColor;
            ButtonStrip.BackColor = Resources.Colors.ToolbarBackColor;
        }

        private void Log(LogType type, string text)
        {
            // Every message is prefixed with the control's tag, so its log lines can be found.
            Logger.Log(type, $"[ServiceButtons]{text}", false);
        }

        protected override void InitDelegates()
        {
            // Called from the SetPublisher case only when no publisher was set before, so each
            // handler is subscribed once.
            mPublisher.RecoverFinished += OnRecoverFinished;
            mPublisher.CancelFinished += OnCancelFinished;
        }

        /// <summary>
        /// The form handle is read through Invoke, because this runs from the
        /// controller-initialised notification, possibly off the UI thread. The parent form must
        /// already have a handle.
        /// </summary>
        private void InitOpenFileDialog()
        {
            // The cast throws if the parent is not a DbMainForm. Notification's catch then logs
            // it, and no dialog is created.
            DbMainForm frm = (DbMainForm)ParentForm;
            IntPtr handle = IntPtr.Zero;
            MethodInvoker d = () => { handle = frm.Handle; };
            Invoke(d);
            // Only the custom dialog is prepared here. The native structure for the other branch
            // is built on each show by InitOpenFileName.
            if ((!UseServerCoreOpenDialog) || (!CommonUtils.CheckServerCoreOs()))
            {
                // The check box's visibility comes from ProductManager. Its changes reach
                // _autoStart through the handler subscribed below.
                _fileOpenDlg = new CustomOpenFileDialog(handle, ProductManager.ShowAutoStartCheckBox);
                // This sets the executable's full path, not its folder. OpenFile() overwrites it
                // with the real start folder before each show.
                _fileOpenDlg.FileDlgInitialDirectory = Path.GetFullPath(Application.ExecutablePath);
                _fileOpenDlg.CheckStateChanged += FileOpenDlg_CheckStateChanged;
                _fileOpenDlg.EnableLogsPath(true);
            }
        }
        #endregion ***** INITIALIZATION - CONSTRUCTORS *****

        #region ***** WRAPPERS *****

        /// <summary>
        /// Fills the native open-file structure for the Server Core path. The 256-character buffer
        /// sets maxFile, so a longer selected path does not fit.
        /// </summary>
        private Win32.OpenFileName InitOpenFileName(string initialDirectory)
        {
            Win32.OpenFileName ofn = new Win32.OpenFileName();
            // The native API checks structSize against the marshalled size, so this must be
            // measured from the filled structure itself.
            ofn.structSize = Marshal.SizeOf(ofn);
            // A string of 256 NUL characters serves as the output buffer. maxFile tells the API
            // its capacity.
            ofn.file = new string(new char[256]);
            ofn.maxFile = ofn.file.Length;
            // Buffer for the selected file's title without its folder, 64 characters long.
            ofn.fileTitle = new string(new char[64]);
            ofn.maxFileTitle = ofn.fileTitle.Length;
            ofn.title = Resources.OpenFileDialog.Title;

            // The owner handle has to be read on the UI thread.
            EmptyDel dd = () =>
            {
                ofn.dlgOwner = Handle;
            };
            if (InvokeRequired)
            {
                Invoke(dd);
            }
            else
            {
                dd();
            }
            // The native dialog expects description/pattern pairs separated by NUL and ending with
            // an extra NUL. Replacing '|' makes the pairs, and the trailing "\0" supplies the
            // extra terminator after the one added by marshalling.
            ofn.filter = _filter.Replace("|", "\0");
            if (!ofn.filter.EndsWith("\0"))
            {
                ofn.filter += "\0";
            }
            // The start folder is computed in OpenFile(), either the last open folder or
            // Documents.
            ofn.initialDir = initialDirectory;
            return ofn;
        }

        private void FileOpenDlg_CheckStateChanged(bool isChecked)
        {
            // The value stays in effect until the dialog reports another change.
            // OpenFile(OpenFileParams) reads it right after the dialog closes.
            _autoStart = isChecked;
        }
        #endregion ***** WRAPPERS *****

        #region ***** SERVICES *****
        #region ***** Publisher handlers *****

        /// <summary>
        /// The save finished, so the toolbar returns to parsing if a parse is still running, and to
        /// idle otherwise.
        /// </summary>
        private AsyncClient.QueryState OnRecoverFinished()
        {
            mPublisher.Log(LogType.Info, "[ServiceButtons]Recover finished");
            // _mParsing is read before the assignment, so a parse still running keeps the parsing
            // layout, while the setter recomputes both flags from the new state.
            _mSaving = false;
            CurrentState = _mParsing ? State.ST_PARSING : State.ST_NONE;
            return AsyncClient.QueryState.QS_FINISH;
        }

        #endregion ***** Publisher handlers *****

        /// <summary>
        /// Maps the current state to toolbar buttons and to the matching menu actions sent through
        /// ControlVisibilityChanged. Each menu change is paired with the same button change, so the
        /// two stay in step. Runs on the UI thread.
        /// </summary>
        private void SetButtonsState()
        {
            // One args object is cleared and refilled between raises, so a listener that keeps the
            // reference sees its contents change.
            UGVisibilityEventArgs args = new UGVisibilityEventArgs();
            // An unlisted state leaves the buttons as they are. ST_NONE rebuilds the whole idle
            // layout.
            switch (CurrentState)
            {
                case State.ST_NONE:
                    SetStartFeatures();
                    break;
                case State.ST_PARSING:
                    #region Parsing state
                    #region Open file
                    // When partitions are used, the opening cannot be cancelled, so the cancel
                    // button stays hidden.
                    if (_mUsePartitions)
                    {
                        btOpenFile.Enabled = false;
                        // The third argument decides which of the pair is shown. With the open
                        // feature, the disabled open button stays visible and cancel is hidden.
                        // Without it, the false value shows the cancel button instead.
                        SetButtonsVisibility(btOpenFile, btCancelOpenFile, _features.OpenFile);
                        args.ItemsActions.Clear();
                        args.ItemsActions.Add(UGMenuItems.OpenFile, _features.OpenFile ? UGMenuItemsActions.Disable : UGMenuItemsActions.Hide);
                        args.ItemsActions.Add(UGMenuItems.CancelOpenFile, UGMenuItemsActions.Hide);
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                        // An empty action set is still raised, so listeners refresh even when
                        // nothing changed.
                        args.ItemsActions.Clear();
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                    }
                    else
                    {
                        // Both the image and Enabled are set again, because another state may have
                        // disabled the cancel button. Passing false shows cancel and hides open.
                        btCancelOpenFile.Image = Resources.Images.CancelOpenFile.ToBitmap();
                        btCancelOpenFile.Enabled = true;
                        SetButtonsVisibility(btOpenFile, btCancelOpenFile, false);
                        args.ItemsActions.Clear();
                        args.ItemsActions.Add(UGMenuItems.OpenFile, UGMenuItemsActions.Disable);
                        args.ItemsActions.Add(UGMenuItems.CancelOpenFile, UGMenuItemsActions.Enable);
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                    }
                    #endregion Open file

                    #region Save file
                    // Without the save feature, the button is still shown, but disabled. The menu
                    // gets Show and then Disable in two separate raises.
                    if (!_features.SaveFile)
                    {
                        btSaveFile.Enabled = false;
                        btSaveFile.Image = Resources.Images.ExportPst.ToBitmap();
                        SetButtonsVisibility(btSaveFile, btCancelSaveFile, true);
                        args.ItemsActions.Clear();
                        args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Show);
                        args.ItemsActions.Add(UGMenuItems.CancelSaveFile, UGMenuItemsActions.Hide);
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                        args.ItemsActions.Clear();
                        args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Disable);
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                    }
                    else
                    {
                        // With nothing checked, the save button is disabled. The visibility call
                        // below still shows it, with its cancel button hidden.
                        if (!_mHasCheckedElements)
                        {
                            btSaveFile.Enabled = false;
                            args.ItemsActions.Clear();
                            args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Disable);
                            if (ControlVisibilityChanged != null)
                            {
                                ControlVisibilityChanged.Invoke(args);
                            }
                        }
                        else
                        {
                            // Save becomes enabled during parsing only if recovery is allowed
                            // while parsing. Otherwise the button keeps its previous state.
                            if (_mCanRecoverOnParse)
                            {
                                btSaveFile.Image = Resources.Images.ExportPst.ToBitmap();
                                btSaveFile.Enabled = true;
                                args.ItemsActions.Clear();
                                args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Enable);
                                if (ControlVisibilityChanged != null)
                                {
                                    ControlVisibilityChanged.Invoke(args);
                                }
                            }
                        }
                        // During parsing the save button stays visible and its cancel stays
                        // hidden. Only the menu's cancel-save entry is explicitly disabled.
                        SetButtonsVisibility(btSaveFile, btCancelSaveFile, true);
                        args.ItemsActions.Clear();
                        args.ItemsActions.Add(UGMenuItems.CancelSaveFile, UGMenuItemsActions.Disable);
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                    }
                    #endregion Save file
                    #endregion Parsing state
                    break;
                case State.ST_SAVING:
                    #region Saving state
                    #region Open file
                    // Without the open feature, a save leaves the open buttons as they were.
                    if (_features.OpenFile)
                    {
                        btOpenFile.Enabled = false;
                        btCancelOpenFile.Enabled = false;
                        SetButtonsVisibility(btOpenFile, btCancelOpenFile, true);
                        args.ItemsActions.Clear();
                        args.ItemsActions.Add(UGMenuItems.OpenFile, UGMenuItemsActions.Disable);
                        args.ItemsActions.Add(UGMenuItems.CancelOpenFile, UGMenuItemsActions.Disable);
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                    }
                    #endregion Open file

                    #region Save file
                    if (!_features.SaveFile)
                    {
                        // Unlike the parsing branch, a save without the save feature hides both
                        // save buttons and both menu entries.
                        btSaveFile.Visible = false;
                        btCancelSaveFile.Visible = false;
                        args.ItemsActions.Clear();
                        args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Hide);
                        args.ItemsActions.Add(UGMenuItems.CancelSaveFile, UGMenuItemsActions.Hide);
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                    }
                    else
                    {
                        // An injection into a server shows the cancel button for that kind of
                        // export. A file export shows the cancel-save button instead.
                        if (mPublisher.IsInjection)
                        {
                            // The file-save button is disabled but left visible during an
                            // injection. Only the export pair for the running kind of injection
                            // switches to its cancel button.
                            args.ItemsActions.Clear();
                            btSaveFile.Enabled = false;
                            args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Disable);
                            if (mPublisher.StandartInjectionFlag)
                            {
                                // The live-export button is disabled for a standard injection. Its
                                // menu entry is disabled in the same raise below.
                                btSaveToES.Enabled = false;
                                // The standard-export buttons exist only with the Exchange
                                // database DLL loaded.
                                if (UGController.IsEdbDllInited)
                                {
                                    btStandardSaveToES.Enabled = false;
                                    btCancelStandardSaveToES.Enabled = true;
                                    SetButtonsVisibility(btStandardSaveToES, btCancelStandardSaveToES, false);
                                    args.ItemsActions.Add(UGMenuItems.StandardSaveToEs, UGMenuItemsActions.Disable);
                                    args.ItemsActions.Add(UGMenuItems.CancelStandardSaveToEs, UGMenuItemsActions.Enable);
                                }

                                args.ItemsActions.Add(UGMenuItems.SaveToEs, UGMenuItemsActions.Disable);
                            }
                            else
                            {
                                btStandardSaveToES.Enabled = false;
                                // For a live injection, the export button is replaced by its
                                // enabled cancel button.
                                btSaveToES.Visible = false;
                                btSaveToES.Enabled = false;
                                btCancelSaveToES.Enabled = true;
                                btCancelSaveToES.Visible = true;
                                args.ItemsActions.Add(UGMenuItems.StandardSaveToEs, UGMenuItemsActions.Disable);
                                args.ItemsActions.Add(UGMenuItems.SaveToEs, UGMenuItemsActions.Disable);
                                args.ItemsActions.Add(UGMenuItems.CancelSaveToEs, UGMenuItemsActions.Enable);
                            }

                            // One raise carries all the actions gathered in whichever injection
                            // branch ran.
                            if (ControlVisibilityChanged != null)
                            {
                                ControlVisibilityChanged.Invoke(args);
                            }
                        }
                        else
                        {
                            // A file save shows its cancel button with the PST-cancel image, and
                            // disables both server exports so only one save runs.
                            btCancelSaveFile.Enabled = true;
                            btCancelSaveFile.Image = Resources.Images.CancelExportPst.ToBitmap();
                            SetButtonsVisibility(btSaveFile, btCancelSaveFile, false);
                            btSaveToES.Enabled = false;
                            btStandardSaveToES.Enabled = false;
                            args.ItemsActions.Clear();
                            args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Disable);
                            args.ItemsActions.Add(UGMenuItems.SaveToEs, UGMenuItemsActions.Disable);
                            args.ItemsActions.Add(UGMenuItems.StandardSaveToEs, UGMenuItemsActions.Disable);
                            args.ItemsActions.Add(UGMenuItems.CancelSaveFile, UGMenuItemsActions.Enable);
                            if (ControlVisibilityChanged != null)
                            {
                                ControlVisibilityChanged.Invoke(args);
                            }
                            args.ItemsActions.Clear();
                            args.ItemsActions.Add(UGMenuItems.CancelSaveFile, UGMenuItemsActions.Show);
                            if (ControlVisibilityChanged != null)
                            {
                                ControlVisibilityChanged.Invoke(args);
                            }
                        }
                    }
                    #endregion Save file
                    #endregion Saving state
                    break;
                case State.ST_PARSINGSAVING:
                    #region ParsingSaving
                    #region Open file
                    if (_mUsePartitions)
                    {
                        // With partitions, the open button stays visible but disabled and
                        // cancel-open is disabled. An empty raise follows, as in ST_PARSING.
                        btOpenFile.Enabled = false;
                        SetButtonsVisibility(btOpenFile, btCancelOpenFile, true);
                        args.ItemsActions.Clear();
                        args.ItemsActions.Add(UGMenuItems.OpenFile, UGMenuItemsActions.Disable);
                        args.ItemsActions.Add(UGMenuItems.CancelOpenFile, UGMenuItemsActions.Disable);
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                        args.ItemsActions.Clear();
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                    }
                    else
                    {
                        // Without partitions, cancel-open is shown and enabled, so the parse can
                        // still be stopped while a save runs.
                        btCancelOpenFile.Enabled = true;
                        SetButtonsVisibility(btOpenFile, btCancelOpenFile, false);
                        args.ItemsActions.Clear();
                        args.ItemsActions.Add(UGMenuItems.OpenFile, UGMenuItemsActions.Disable);
                        args.ItemsActions.Add(UGMenuItems.CancelOpenFile, UGMenuItemsActions.Enable);
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                    }
                    #endregion Open file

                    #region Save file
                    if (!_features.SaveFile)
                    {
                        // The buttons are hidden here, but the menu entries are only disabled, not
                        // hidden as in ST_SAVING.
                        btSaveFile.Visible = false;
                        btCancelSaveFile.Visible = false;
                        args.ItemsActions.Clear();
                        args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Disable);
                        args.ItemsActions.Add(UGMenuItems.CancelSaveFile, UGMenuItemsActions.Disable);
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                    }
                    else
                    {
                        // Save is disabled and cancel-save shown and enabled, so the running save
                        // can be stopped.
                        btCancelSaveFile.Enabled = true;
                        btSaveFile.Enabled = false;
                        SetButtonsVisibility(btSaveFile, btCancelSaveFile, false);
                        args.ItemsActions.Clear();
                        args.ItemsActions.Add(UGMenuItems.CancelSaveFile, UGMenuItemsActions.Enable);
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                        args.ItemsActions.Clear();
                        args.ItemsActions.Add(UGMenuItems.CancelSaveFile, UGMenuItemsActions.Show);
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(args);
                        }
                    }
                    #endregion Save file
                    #endregion ParsingSaving
                    break;
            }
        }

        #region ***** CONTROLLING *****

        public override void Notification(UGCommand command, object obj, string toElement = "")
        {
            // Commands arrive from the controller, possibly on other threads. Cases that touch
            // controls directly, such as DisableSaveButton, SplitterMoving and
            // ChangeSearchVisibility, need the caller to be on the UI thread.
            try
            {
                switch (command)
                {
                    case UGCommand.SetPublisher:
                        // Only the first publisher is kept. Later SetPublisher commands are
                        // ignored and subscribe nothing.
                        if (mPublisher == null)
                        {
                            mPublisher = (UGController)obj;
                            InitDelegates();
                        }
                        break;

                    case UGCommand.ControllerInitialized:
                        // The filter is built before the dialog, and OpenFile() later copies it
                        // into the dialog on each show.
                        SetFileFilter();
                        InitOpenFileDialog();
                        {
                            // Features are read again once the controller exists. The constructor
                            // only had the defaults.
                            _features = mPublisher.GetProductFeature();
                            EmptyDel del = () =>
                            {
                                SetStartFeatures();
                                // Runs the margin layout at once with the controller's splitter
                                // distance, without waiting for the splitter to move.
                                Notification(UGCommand.SplitterMoving, (int)mPublisher.Request(UGCommand.GetSplitterDistance));
                                InitializeStrings();
                                // The last file reopens automatically unless the search form is
                                // set to show at startup and there is no existing last file. After
                                // an abnormal termination it reopens only if a file was given on
                                // the command line. An empty name falls through to the open
                                // dialog.
                                if (!UGStartup.ShowSearchEdbForm || (!string.IsNullOrEmpty(mPublisher.LastOpenedFile) && ZlpIOHelper.FileExists(mPublisher.LastOpenedFile)))
                                {
                                    if (ProductManager.WasTerminationAbnormal && !UGStartup.InputFileSet)
                                    {
                                        // Clearing the name makes the OpenFile call below fall
                                        // back to the open dialog, because an empty name counts as
                                        // missing.
                                        mPublisher.LastOpenedFile = "";
                                    }
                                    // While the update form is showing, the dialog is not opened
                                    // on top of it. A named last file still opens.
                                    if (AutoUpdateCommonResources.UpdateFormHandle == IntPtr.Zero || !string.IsNullOrEmpty(mPublisher.LastOpenedFile))
                                    {
                                        OpenFile(mPublisher.LastOpenedFile, true, mPublisher.LastOpenedFileLogsFolder);
                                    }
                                }
                            };
                            if (InvokeRequired)
                            {
                                BeginInvoke(del);
                            }
                            else
                            {
                                del();
                            }
                        }
                        break;

                    case UGCommand.DspchNotifyGot:
                            #region DspchNotifyGot
                            Notify notify = (Notify)obj;
                            // These codes all end the current parse. If no save is running the
                            // toolbar goes idle. Otherwise the save continues as ST_SAVING.
                            if (notify.Code == NotifyCode.FoldersAndItemsParsed ||
                                notify.Code == NotifyCode.ParsingFinished ||
                                notify.Code == NotifyCode.ParsingCanceled ||
                                notify.Code == NotifyCode.InjectionFinished ||
                                notify.Code == NotifyCode.RestartParsing ||
                                notify.Code == NotifyCode.ParsingInterrupted ||
                                notify.Code == NotifyCode.InjectionCancelled ||
                                notify.Code == NotifyCode.DbObjAddingFinished)
                            {
                                // Cleared before the assignment so the ST_NONE or ST_SAVING choice
                                // below reads it, although the setter recomputes the flags from
                                // the new state anyway.
                                _mParsing = false;
                                if (!_mSaving)
                                {
                                    CurrentState = State.ST_NONE;
                                }
                                else
                                {
                                    // For a final code while saving, the state moves to ST_SAVING,
                                    // because the save continues, and the checked-items flag is
                                    // cleared.
                                    if (
                                        (notify.Code == NotifyCode.ParsingFinished) ||
                                        (notify.Code == NotifyCode.ParsingCanceled) ||
                                        (notify.Code == NotifyCode.InjectionFinished) ||
                                        (notify.Code == NotifyCode.ParsingInterrupted) ||
                                        (notify.Code == NotifyCode.InjectionCancelled))
                                    {
                                        CurrentState = State.ST_SAVING;
                                        // Calls back into this method with false, which clears
                                        // _mHasCheckedElements and queues or runs one more redraw.
                                        Notification(UGCommand.CheckStateInform, false);
                                    }
                                    else
                                    {
                                        // FoldersAndItemsParsed, RestartParsing and
                                        // DbObjAddingFinished end parsing but keep the save going.
                                        CurrentState = State.ST_SAVING;
                                    }
                                }
                                // The follow-up UI work is posted after the setter's own redraw,
                                // so it runs after the new buttons are drawn.
                                EmptyDel del = () =>
                                {
                                    if (notify.Code == NotifyCode.FoldersAndItemsParsed)
                                    {
                                        // An auto-start with a chosen folder begins saving as soon
                                        // as folders and items are parsed. It uses the folder
                                        // picked in OpenFile.
                                        if (_autoStart && _autoSave)
                                        {
                                            SaveFile(_outputFolder, ControlOwned.Main);
                                        }
                                    }
                                    if (notify.Code == NotifyCode.ParsingFinished ||
                                        notify.Code == NotifyCode.ParsingCanceled ||
                                        notify.Code == NotifyCode.ParsingInterrupted ||
                                        notify.Code == NotifyCode.InjectionFinished ||
                                        notify.Code == NotifyCode.InjectionCancelled)
                                    {
                                        cbSearch.Disable();
                                    }
                                    if (notify.Code == NotifyCode.InjectionFinished)
                                    {
                                        cbSearch.Clear();
                                    }
                                    // EnableSearchControl does not match the outer condition, so
                                    // this branch is not reached from here.
                                    if (notify.Code == NotifyCode.EnableSearchControl)
                                    {
                                        cbSearch.Enable();
                                    }
                                    if (notify.Code == NotifyCode.RestartParsing)
                                    {
                                        // With no save running, the ST_NONE redraw has already
                                        // enabled the open button when the open feature is on, so
                                        // the dialog appears. During a save the open button is
                                        // disabled, and OpenFile() returns without showing it.
                                        OpenFile();
                                    }
                                    if (notify.Code == NotifyCode.DbObjAddingFinished && !UGController.IsSqlDllInited)
                                    {
                                        // With the SQL DLL loaded, search stays disabled after
                                        // objects are added.
                                        cbSearch.Enable();
                                    }
                                };
                                if (InvokeRequired)
                                {
                                    BeginInvoke(del);
                                }
                                else
                                {
                                    del();
                                }
                            }
                            #endregion DspchNotifyGot
                        break;
                    
                    case UGCommand.CheckStateInform:
                            // A null argument only refreshes the buttons and keeps the last
                            // checked-items flag.
                            if (obj != null)
                            {
                                // A non-boolean argument throws on this cast, and the catch at the
                                // end logs it.
                                _mHasCheckedElements = (bool)obj;
                            }
                            {
                                EmptyDel del = SetButtonsState;
                                if (InvokeRequired)
                                {
                                    BeginInvoke(del);
                                }
                                else
                                {
                                    del();
                                }
                            }
                        break;
                    
                    case UGCommand.OpenContainer:
                            #region Open container
                            {
                                // Always posted, even on the UI thread, so Init runs after the
                                // current message. This needs the control's handle to exist.
                                EmptyDel del = () =>
                                    {
                                        // Any argument that is not an Init is ignored without a
                                        // message.
                                        Init init = obj as Init;
                                        if (init == null)
                                            return;

                                        // The state is set to parsing before the controller's Init
                                        // call, so the cancel-open button is ready when parsing
                                        // starts.
                                        CurrentState = State.ST_PARSING;
                                        _mSaving = false;
                                        mPublisher.Init(init.Fname);
                                    };
                                BeginInvoke(del);
                            }
                            #endregion
                        break;

                    case UGCommand.CloseFile:
                        #region CloseFile
                        // The flags are cleared first, on the UI thread when called from elsewhere.
                        // The state is then set, so the idle buttons are drawn from cleared flags.
                        {
                            EmptyDel del = () =>
                                {
                                    _mParsing = false;
                                    _mSaving = false;
                                    _mHasCheckedElements = false;
                                    _mCanRecoverOnParse = false;
                                };
                            if (InvokeRequired)
                            {
                                BeginInvoke(del);
                            }
                            else
                            {
                                del();
                            }
                        }
                        CurrentState = State.ST_NONE;
                        #endregion CloseFile
                        break;
                    
                    case UGCommand.ReOpenFile:
                    case UGCommand.OpenFile:
                            // Marks a parse started elsewhere: search is disabled and the parsing
                            // buttons are drawn. The search box is touched directly here.
                            cbSearch.Disable();
                            CurrentState = State.ST_PARSING;
                        break;
                    
                    case UGCommand.RunRecover:
                            #region RunRecover
                            // true means stop the running save and go back to parsing. false
                            // starts a save through the folder dialog.
                            bool stop = (bool)obj;
                            EmptyDel del2 = () =>
                                {
                                    if (stop)
                                    {
                                        _mSaving = false;
                                        // Uses the same Cancel arguments as CancelSaveFile to stop
                                        // a save, then redraws the parsing layout.
                                        mPublisher.Cancel(false, true);
                                        CurrentState = State.ST_PARSING;
                                    }
                                    else
                                    {
                                        SaveFile();
                                    }
                                };
                            if (InvokeRequired)
                            {
                                BeginInvoke(del2);
                            }
                            else
                            {
                                del2();
                            }
                            #endregion RunRecover
                        break;
                    
                    case UGCommand.ReloadFile:
                            #region ReloadFile
                            ReloadFileArgs reloadFileArgs = (ReloadFileArgs)obj;
                            // Reopens with the network check on, and with the cache flag and logs
                            // folder carried in the arguments.
                            OpenFile(reloadFileArgs.FileName, true, reloadFileArgs.LogFilesPath, reloadFileArgs.UseCache);
                            #endregion ReloadFile
                        break;
                    
                    case UGCommand.DisableSaveButton:
                            #region DisableSaveButton
                            UGVisibilityEventArgs args = new UGVisibilityEventArgs();
                            // Only the button and its menu entry are disabled. The next state
                            // redraw can enable them again.
                            btSaveFile.Enabled = false;
                            args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Disable);
                            if (ControlVisibilityChanged != null)
                            {
                                ControlVisibilityChanged.Invoke(args);
                            }
                            #endregion DisableSaveButton
                        break;
                    
                    case UGCommand.SplitterMoving:
                        _lastSplitterDistance = (int)obj;
                        // Stores the raw distance first, so later visibility changes reuse it
                        // through OnItemVisibleChanged.
                        SetControlsMargin(mPublisher, _lastSplitterDistance);
                        break;
                    
                    case UGCommand.SaveItems:
                            #region SaveItems
                            List<ObjId> saveItems = (List<ObjId>)obj;
                            // A null or empty list does nothing. A cancelled folder dialog, or a
                            // missing parent form, gives an empty folder and stops here too.
                            if (saveItems != null && saveItems.Count > 0)
                            {
                                string outputFolder = ShowSaveFileDialog();
                                if (!string.IsNullOrEmpty(outputFolder))
                                {
                                    SaveItems(outputFolder, saveItems);
                                }
                            }
                            #endregion SaveItems
                        break;
                    
                    case UGCommand.CurrentStateChanged:
                            {
                                EmptyDel del = () =>
                                {
                                    // The state comes from the command's argument, not from
                                    // CurrentState, so it reflects the value at the moment it was
                                    // sent.
                                    State state = (State)obj;
                                    // Disconnect menu items are blocked only while an injection is
                                    // saving into a server.
                                    DbMainForm.EnableMenuItems(_disconnectItemsList, state != State.ST_SAVING || !mPublisher.IsInjection);
                                };
                                if (InvokeRequired)
                                {
                                    BeginInvoke(del);
                                }
                                else
                                {
                                    del();
                                }
                            }
                        break;
                    
                    case UGCommand.AddRecentFile:
                        if (obj != null)
                        {
                            // A non-string argument throws on this cast and is logged by the catch
                            // below.
                            string filePath = (string)obj;
                            AddRecentFile(filePath);
                        }
                        break;
                    
                    case UGCommand.OpenFileByName:
                        // Invoke, not BeginInvoke, because callers wait for the open to be set up
                        // before they continue.
                        MethodInvoker mi = () => OpenFile((OpenFileParams) obj);
                        if (InvokeRequired)
                        {
                            Invoke(mi);
                        }
                        else
                        {
                            mi();
                        }
                        break;
                    
                    case UGCommand.CriticalError:
                        // InvokeIfRequired comes from the base class and runs the delegate on the
                        // UI thread.
                        MethodInvoker disableSs = () =>
                            {
                                btOpenFile.Enabled = false;
                                btSaveFile.Enabled = false;
                            };
                        // Both open and save are blocked after a critical error. Only a state
                        // change that re-runs SetStartFeatures enables them again.
                        InvokeIfRequired(disableSs);
                        UGVisibilityEventArgs ugargs = new UGVisibilityEventArgs();
                        ugargs.ItemsActions.Add(UGMenuItems.OpenFile, UGMenuItemsActions.Disable);
                        ugargs.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Disable);
                        if (ControlVisibilityChanged != null)
                        {
                            ControlVisibilityChanged.Invoke(ugargs);
                        }
                        break;

                    case UGCommand.ChangeSearchVisibility:
                        // Changing visibility raises VisibleChanged, and the subscription made in
                        // the constructor re-runs the margin layout.
                        cbSearch.Visible = (bool) obj;
                        break;

                    case UGCommand.CurrentDllChanged:
                        // The save label depends on the loaded DLL and the opened file's
                        // extension, so both commands rebuild it.
                        SetSaveFileText();
                        break;
                    
                    case UGCommand.ReloadLicense:
                        // Rebuilds the filter after a licence change. The open dialog receives it
                        // on its next show.
                        SetFileFilter();
                        break;
                    case UGCommand.FileExtensionChanged:
                        SetSaveFileText();
                        break;
                    default:
                        // The catch below logs a failure in any command and drops it, so one bad
                        // command does not reach the caller.
                        base.Notification(command, obj);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "Notification Error: " + command + " " + ex.Message + " " + ex.StackTrace);
            }
        }

        public void SetDebug(UGController controller, int enable)
        {
            // Passes the level straight to the controller. This control keeps no debug state.
            controller.SetDebugLevel(enable);
        }

        /// <summary>
        /// Shows the split button with its drop-down only when more than one entry is available.
        /// Otherwise it shows the plain button. Both are hidden in standard export mode.
        /// </summary>
        public void UpdateOpenButtonState(UGController controller)
        {
            if (controller == null)
            {
                // A null controller leaves both open-connection buttons as they are.
                return;
            }
            if (!controller.StandardExportMode)
            {
                bool res = false;
                int cntr = 0;
                // Counts Available rather than Visible, so items hidden by their own setting are
                // skipped even while the menu is closed.
                foreach (var item in btOpenConnection.DropDown.Items)
                {
                    if (((ToolStripItem)item).Available)
                    {
                        cntr++;
                    }
                    // The loop stops at the second available entry, because the exact count is not
                    // needed.
                    if (cntr > 1)
                    {
                        res = true;
                        break;
                    }
                }
                // Example: one available entry shows the plain button and hides the split one. Two
                // or more show the split button with its menu.
                btOpenConnection.Visible = btOpenConnection.Enabled = res;
                btOpenConnectionEmpty.Visible = btOpenConnectionEmpty.Enabled = !res;
            }
            else
            {
                btOpenConnection.Visible = false;
                btOpenConnection.Enabled = false;
                btOpenConnectionEmpty.Visible = false;
                btOpenConnectionEmpty.Enabled = false;
            }
        }

        #endregion ***** CONTROLLING *****

        /// <summary>
        /// Empty input does nothing, and the state is not touched.
        /// </summary>
        private void SaveItems(string outFolder, List<ObjId> items)
        {
            if (string.IsNullOrEmpty(outFolder) || items == null || items.Count == 0)
            {
                return;
            }
            // The flag is set before the assignment, but the setter then recomputes it from the
            // chosen state.
            _mSaving = true;
            Recover request = new Recover()
                                  {
                                      Fname = outFolder,
                                      Items = items,
                                  };
            // Adds the controller's encoding to the request through the ref parameter before it is
            // sent.
            UGController.SetEncoding(ref request, mPublisher);
            // Saving during a parse keeps the parse buttons in step only when recovery during
            // parsing is allowed. Otherwise the plain saving layout replaces the parsing one.
            if (_mCanRecoverOnParse && _mParsing)
            {
                CurrentState = State.ST_PARSINGSAVING;
            }
            else
            {
                CurrentState = State.ST_SAVING;
            }
            {
                // Progress is reset before the save starts, so the status bar does not show the
                // previous run's figures.
                mPublisher.Notify(UGCommand.ReInitProgress);
                mPublisher.Recover(request);
            }
        }

        #region ***** HELPERS *****

        /// <summary>
        /// Idle layout: open enabled, save enabled only with checked items, and every cancel button
        /// hidden or disabled. It is also called from the constructor before any publisher exists,
        /// so the server-export part is skipped then.
        /// </summary>
        private void SetStartFeatures()
        {
            // One args object is reused for every raise below and cleared before each refill.
            UGVisibilityEventArgs args = new UGVisibilityEventArgs();
            // Saving a partition implies saving to a file.
            if (_features.SavePartition)
            {
                _features.SaveFile = true;
            }

            // Without the open feature, the open buttons and their menu entries are left
            // untouched.
            if (_features.OpenFile)
            {
                if (!Program.IsFileOpenDisabled)
                    btOpenFile.Enabled = true;
                // The open image is set again here, so the button looks the same after any state
                // that changed it.
                btOpenFile.Image = Resources.Images.OpenFile.ToBitmap();
                SetButtonsVisibility(btOpenFile, btCancelOpenFile, true);
                args.ItemsActions.Clear();
                // Even with opening disabled, the open button is shown, but its menu entry stays
                // disabled.
                args.ItemsActions.Add(UGMenuItems.OpenFile, Program.IsFileOpenDisabled ? UGMenuItemsActions.Disable : UGMenuItemsActions.Enable);
                args.ItemsActions.Add(UGMenuItems.CancelOpenFile, UGMenuItemsActions.Disable);
                if (ControlVisibilityChanged != null)
                {
                    ControlVisibilityChanged.Invoke(args);
                }
                args.ItemsActions.Clear();
                // This second raise only sets visibility. The cancel entry stays disabled from the
                // first raise.
                args.ItemsActions.Add(UGMenuItems.OpenFile, UGMenuItemsActions.Show);
                args.ItemsActions.Add(UGMenuItems.CancelOpenFile, UGMenuItemsActions.Show);
                if (ControlVisibilityChanged != null)
                {
                    ControlVisibilityChanged.Invoke(args);
                }
            }
            if (!_features.SaveFile)
            {
                // Without the save feature, both save buttons and their menu entries are hidden.
                btSaveFile.Visible = false;
                btCancelSaveFile.Visible = false;
                args.ItemsActions.Clear();
                args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Hide);
                args.ItemsActions.Add(UGMenuItems.CancelSaveFile, UGMenuItemsActions.Hide);
                if (ControlVisibilityChanged != null)
                {
                    ControlVisibilityChanged.Invoke(args);
                }
            }
            else
            {
                args.ItemsActions.Clear();
                // The menu entries are first shown and disabled. The checked-items test below
                // enables save alone when items are checked.
                args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Show);
                args.ItemsActions.Add(UGMenuItems.CancelSaveFile, UGMenuItemsActions.Show);
                if (ControlVisibilityChanged != null)
                {
                    ControlVisibilityChanged.Invoke(args);
                }
                args.ItemsActions.Clear();
                args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Disable);
                args.ItemsActions.Add(UGMenuItems.CancelSaveFile, UGMenuItemsActions.Disable);
                if (ControlVisibilityChanged != null)
                {
                    ControlVisibilityChanged.Invoke(args);
                }
                // Save stays disabled until items are checked in the tree.
                if (!_mHasCheckedElements)
                {
                    btSaveFile.Enabled = false;
                    // Shows save, hides cancel-save, and disables the menu entry to match the
                    // button.
                    SetButtonsVisibility(btSaveFile, btCancelSaveFile, true);
                    args.ItemsActions.Clear();
                    args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Disable);
                    if (ControlVisibilityChanged != null)
                    {
                        ControlVisibilityChanged.Invoke(args);
                    }
                }
                else
                {
                    btSaveFile.Enabled = true;
                    SetButtonsVisibility(btSaveFile, btCancelSaveFile, true);

                    // Called by hand because setting Enabled to a value it already has does not
                    // raise EnabledChanged. Without this call the export buttons could miss an
                    // update.
                    OnSaveFileEnabledChanged();

                    btSaveFile.Image = Resources.Images.ExportPst.ToBitmap();
                    args.ItemsActions.Clear();
                    args.ItemsActions.Add(UGMenuItems.SaveFile, UGMenuItemsActions.Enable);
                    if (ControlVisibilityChanged != null)
                    {
                        ControlVisibilityChanged.Invoke(args);
                    }
                }
            }

            if (mPublisher != null)
            {
                args.ItemsActions.Clear();
                // The standard-export pair is shown only when the Exchange database DLL is loaded,
                // and its cancel starts disabled.
                if (UGController.IsEdbDllInited)
                {
                    SetButtonsVisibility(btStandardSaveToES, btCancelStandardSaveToES, true);
                    btCancelStandardSaveToES.Enabled = false;
                    args.ItemsActions.Add(UGMenuItems.CancelStandardSaveToEs, UGMenuItemsActions.Disable);
                }
                else
                {
                    btStandardSaveToES.Visible = false;
                    btCancelStandardSaveToES.Visible = false;
                }
                // Standard export mode hides the live-server export, and the open-server menu
                // entry with it.
                if (!mPublisher.StandardExportMode)
                {
                    // Only visibility is set here. Whether the live export is enabled is left to
                    // OnSaveFileEnabledChanged and SetExportMode.
                    btSaveToES.Visible = UseInjection;
                    args.ItemsActions.Add(UGMenuItems.SaveToEs, UseInjection ? UGMenuItemsActions.Show : UGMenuItemsActions.Hide);
                }
                else
                {
                    btSaveToES.Visible = false;
                    btSaveToES.Enabled = false;
                    args.ItemsActions.Add(UGMenuItems.OpenEs, UGMenuItemsActions.Hide);
                    args.ItemsActions.Add(UGMenuItems.SaveToEs, UGMenuItemsActions.Hide);
                }
                // The live-export cancel button is always hidden and disabled in the idle layout.
                btCancelSaveToES.Visible = false;
                btCancelSaveToES.Enabled = false;
                args.ItemsActions.Add(UGMenuItems.CancelSaveToEs, UGMenuItemsActions.Disable);
                if (ControlVisibilityChanged != null)
                {
                    ControlVisibilityChanged.Invoke(args);
                }
            }
        }

        private void SetFileFilter()
        {
            try
            {
                // Each pass starts from an empty string, while LogsFilterIndexis keeps the entries
                // of earlier runs.
                _filter = string.Empty;
                // index holds the 1-based position the next filter entry will take.
                int index = 1;
                if (UGController.UseEsrDlls)
                {
                    // Extensions come as one ';'-separated resource, which GetExtensionsFilter
                    // turns into a label part and a pattern part.
                    string ext = ProductManager.ReadResource("App/Strings/OpenFileDialog/ExchangeExtensions");
                    _filter += String.Format("{0} {1}|", ProductManager.ReadResource("App/Strings/OpenFileDialog/ExchangeMailStore"), GetExtensionsFilter(ext.Split(';')));
                    // Only the Exchange and SQL groups record positions that accept a logs folder.
                    // The Outlook entries never do.
                    if (UGController.LogsTypesList.Contains(UGController.LogsType.Esr))
                    {
                        LogsFilterIndexis.Add(index);
                    }
                    index++;
                }
                if (UGController.UseOlrDlls)
                {
                    string ext = ProductManager.ReadResource("App/Strings/OpenFileDialog/OutlookExtensions");
                    _filter += String.Format("{0} {1}|", ProductManager.ReadResource("App/Strings/OpenFileDialog/OutlookDataFile"), GetExtensionsFilter(ext.Split(';')));
                    // Each Outlook entry takes its own position, so index moves by one after each
                    // of the two.
                    index++;
                   
                    string ext2 = ProductManager.ReadResource("App/Strings/OpenFileDialog/OfflineOutlookExtensions");
                    _filter += String.Format("{0} {1}|", ProductManager.ReadResource("App/Strings/OpenFileDialog/OfflineOutlookDataFile"), GetExtensionsFilter(ext2.Split(';')));
                    index++;
                }
                if (UGController.UseDrSqlDlls)
                {
                    string ext = ProductManager.ReadResource("App/Strings/OpenFileDialog/SqlServerDatabasesExtensions");
                    // The first SQL entry's position is the one recorded for SQL logs below,
                    // before index moves past all three SQL entries.
                    _filter += String.Format("{0} {1}|", ProductManager.ReadResource("App/Strings/OpenFileDialog/SqlServerDatabases"), GetExtensionsFilter(ext.Split(';')));

                    string ext2 = ProductManager.ReadResource("App/Strings/OpenFileDialog/SqlServerDatabaseExtension");
                    _filter += String.Format("{0} {1}|", ProductManager.ReadResource("App/Strings/OpenFileDialog/SqlServerDatabase"), GetExtensionsFilter(ext2.Split(';')));
                    string ext3 = ProductManager.ReadResource("App/Strings/OpenFileDialog/SqlServerBackupExtension");
                    _filter += String.Format("{0} {1}|", ProductManager.ReadResource("App/Strings/OpenFileDialog/SqlServerBackup"), GetExtensionsFilter(ext3.Split(';')));

                    if (UGController.LogsTypesList.Contains(UGController.LogsType.Sql))
                    {
                        LogsFilterIndexis.Add(index);
                    }
                    // Example: with SQL alone, the three entries take positions 1 to 3, the SQL
                    // logs index is 1, and index ends at 4.
                    index += 3;
                }
                // Filter indexes are 1-based. For example, with Exchange logs on and Outlook
                // enabled, the entries are Exchange=1, Outlook=2 and Offline Outlook=3, so index
                // ends at 4. That is more than 2, so "All supported" goes in front, the Exchange
                // log index moves to 2 and 1 is inserted. "All files" then gets 5.
                if (index > 2)
                {
                    // Every recorded position moves up by one to make room for "All supported" at
                    // position 1.
                    for (int i = 0; i < LogsFilterIndexis.Count; i++)
                    {
                        LogsFilterIndexis[i]++;
                    }
                    // With only one file type there is no combined "All supported" entry, and the
                    // list holds just that type and "All files".
                    _filter = _filter.Insert(0, GetAllSupportedFormats() + "|");
                    LogsFilterIndexis.Insert(0, 1);
                    index++;
                }
                // Appended without a trailing '|', so the finished string ends with the all-files
                // pair.
                _filter += ProductManager.ReadResource("App/Strings/OpenFileDialog/FilterAllFiles");
                // The "All files" entry is always recorded as accepting a logs path.
                LogsFilterIndexis.Add(index);
            }
            catch (Exception ex)
            {
                // A failure leaves _filter as far as it was built, and the dialog uses that
                // partial list.
                Log(LogType.Error, "SetFileFilter Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private string GetAllSupportedFormats()
        {
            // The label comes from resources. The combined extension list is appended after a
            // space.
            string res = ProductManager.ReadResource("App/Strings/OpenFileDialog/AllSupportedFormats");
            // isFirst keeps a ';' from leading the list when the Exchange group is off. Example:
            // Outlook and SQL give the Outlook list, ';', the offline list, ';', the SQL list.
            string ext = "";
            bool isFirst = true;
            if (UGController.UseEsrDlls)
            {
                ext = ProductManager.ReadResource("App/Strings/OpenFileDialog/ExchangeExtensions");
                isFirst = false;
            }
            if (UGController.UseOlrDlls)
            {
                ext += (isFirst ? "" : ";") + ProductManager.ReadResource("App/Strings/OpenFileDialog/OutlookExtensions") + ";" + ProductManager.ReadResource("App/Strings/OpenFileDialog/OfflineOutlookExtensions");
                isFirst = false;
            }
            if (UGController.UseDrSqlDlls)
            {
                ext += (isFirst ? "" : ";") + ProductManager.ReadResource("App/Strings/OpenFileDialog/SqlServerDatabasesExtensions");
            }
            // Called only when at least two entries exist, so ext is never empty here.
            res += " " + GetExtensionsFilter(ext.Split(';'));
            return res;
        }

        private string GetExtensionsFilter(string[] extList)
        {
            // String.Split never returns an empty array, so this branch only matters for callers
            // that pass an array directly.
            if (extList.Length == 0)
            {
                return String.Empty;
            }
            // Builds the label part and the pattern part in one pass. Each {0} holds the place for
            // the rest of the list. For example, ["*.pst","*.ost"] gives "(*.pst,
            // *.ost)|*.pst;*.ost", and ["*.pst"] gives "(*.pst)|*.pst". An extension that contains
            // a brace would break String.Format.
            string res = "({0})";
            string resFilter = "{0}";
            for (int i = 0; i < extList.Length; i++)
            {
                if (i == extList.Length - 1)
                {
                    res = String.Format(res, extList[i]);
                    resFilter = String.Format(resFilter, extList[i]);
                }
                else
                {
                    res = String.Format(res, extList[i] + ", {0}");
                    resFilter = String.Format(resFilter, extList[i] + ";{0}");
                }
            }
            return res + "|" + resFilter;
        }

        /// <summary>
        /// Either flag can be set, and both are handled in turn. The second assignment wins, and by
        /// then the first has already cleared the flag it depends on.
        /// </summary>
        private void OnCancelFinished(bool stopParse, bool stopRecover)
        {
            // A stopped parse leaves ST_SAVING when a save is still running, and ST_NONE
            // otherwise.
            if (stopParse)
            {
                CurrentState = _mSaving ? State.ST_SAVING : State.ST_NONE;
                // Clears the checked-items flag and redraws, so save stays disabled until items
                // are checked again.
                Notification(UGCommand.CheckStateInform, false);
                cbSearch.Disable();
            }
            if (stopRecover)
            {
                // A stopped save returns to parsing only if a parse is still flagged.
                CurrentState = _mParsing ? State.ST_PARSING : State.ST_NONE;
            }
        }

        private bool IsButtonActive(ToolStripButton button)
        {
            // A null button counts as inactive, so the actions it guards do nothing.
            if(button == null)
            {
                return false;
            }
            if (button.Enabled && button.Visible)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A separate overload is needed because the split button is not a ToolStripButton.
        /// </summary>
        private bool IsButtonActive(ToolStripSplitButton button)
        {
            if (button == null)
            {
                return false;
            }
            if (button.Enabled && button.Visible)
            {
                return true;
            }
            return false;
        }
        #endregion ***** HELPERS *****

        #region ***** OPEN FILE *****
        #region ***** CLICK HANDLERS *****

        private void OpenFile_Click(object sender, EventArgs e)
        {
            // Goes through the dialog path, which shows the dialog only while the open button is
            // active.
            OpenFile();
        }

        #endregion ***** CLICK HANDLERS *****

        /// <summary>
        /// Static and shared by every instance. Entries are appended each time SetFileFilter runs.
        /// </summary>
        public static List<int> LogsFilterIndexis = new List<int>();
        /// <summary>
        /// -1 until a file is picked. Each successful pick from either dialog overwrites it, for
        /// all instances.
        /// </summary>
        public static int LastSelectedFilterIndex = -1;

        /// <summary>
        /// Defaults: non-deleted items only, network check on and no logs folder. TimeZone keeps
        /// its enum default unless set.
        /// </summary>
        public class OpenFileParams
        {
            public string FileName;
            public bool UseCache;
            public UGController.TimeZones TimeZone;
            public UGController.ShowDeletedItemsMode ShowDeletedItemsMode = UGController.ShowDeletedItemsMode.NonDeletedOnly;
            public bool CheckNetwork = true;
            public string LogsPath = string.Empty;
        }

        public void OpenFile(string fileName, bool checkNetwork = true, string logFilesPath = "", bool useCache = true)
        {
            // Takes the deleted-items mode and time zone from the controller's current settings.
            OpenFileParams ofp = new OpenFileParams()
            {
                FileName = fileName,
                UseCache = useCache,
                ShowDeletedItemsMode = mPublisher.ShowDeletedItems,
                TimeZone = mPublisher.TimeZone,
                CheckNetwork = checkNetwork,
                LogsPath = logFilesPath
            };
            OpenFile(ofp);
        }

        public void OpenFile(string fileName, UGController.ShowDeletedItemsMode showDeletedItems)
        {
            // Only the file, cache and deleted-items mode are set. The time zone stays at its
            // default, and the network check stays on.
            OpenFileParams ofp = new OpenFileParams()
            {
                FileName = fileName,
                UseCache = true,
                ShowDeletedItemsMode = showDeletedItems
            };
            OpenFile(ofp);
        }

        #region closing process
        private void CloseProcessCompleted(object source, EventArgs e)
        {
            try
            {
                Log(LogType.Info, "CloseProcessCompleted");
                // Reads the saved fields when the close completes, so a later deferred open before
                // completion replaces the target.
                EmptyDel del = () => OpenFile(_openFileAfterClose, true, _logsPathAfterClose, _useCacheAfterClose);
                if (InvokeRequired)
                {
                    BeginInvoke(del);
                }
                else
                {
                    del();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "CloseProcessCompleted Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        #endregion closing process

        public bool OpenFile(OpenFileParams openFileParams)
        {
            // Copied into a local because the stream file below may replace it, and the catch logs
            // the final name.
            string fileName = openFileParams.FileName;
            try
            {
                #region Checks
                // Both controller flags are reset on every attempt, including attempts that end in
                // the dialog fallback.
                mPublisher.ParseDbIsCompleted = false;
                mPublisher.NeedToIncreaseOpenCounter = false;

                // When a stream.txt file is present in the current directory, it supplies the file
                // name in place of the caller's. The recent-files menu is disabled for that
                // session.
                if (!mPublisher.UseMhdStream)
                {
                    // The relative name resolves against the process's current directory.
                    if (File.Exists("stream.txt"))
                    {
                        mPublisher.Notify(UGCommand.DisableRecentMenu,false);
                        fileName = File.ReadAllText("stream.txt");
                        // The length check is the controller's. An overlong stream name stops the
                        // open and returns the toolbar to idle.
                        if (!mPublisher.CheckFileNameLenght(fileName))
                        {
                            Utils.ShowError(Resources.Errors.StreamPathTooLongText, MainMode.NoDb);
                            CurrentState = State.ST_NONE;
                            return false;
                        }
                    }
                    Log(LogType.Info,"Trying to open: "+fileName);
                    bool isExist = false;
                    string msg = "  File not exists";
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        DriveInfo driveInfo = null;
                        // When CheckNetwork is false, or the path is local, only the existence
                        // check runs.
                        if (IsDirNetwork(fileName, out driveInfo) && openFileParams.CheckNetwork)
                        {
                            // Example: a mapped network drive is tested through IsReady. A UNC
                            // path with no matching drive is pinged.
                            if (driveInfo != null ? driveInfo.IsReady : CheckNetworkExist(fileName))
                            {
                                if (ZlpIOHelper.FileExists(fileName)) isExist = true;
                            }
                            else
                            {
                                msg = "  Network not exists";
                            }
                        }
                        else
                        {
                            if (ZlpIOHelper.FileExists(fileName)) isExist = true;
                        }
                    }
                    // A missing file or an unreachable network path falls back to the interactive
                    // open dialog. Cloud streams skip this, because their names are not local
                    // files.
                    if (string.IsNullOrEmpty(fileName) || !isExist)
                    {
                        // For cloud streams, a missing or empty name does not stop the open, and
                        // processing continues below.
                        if (!UGStartup.UseAwsStream && !UGStartup.UseAzure)
                        {
                            Log(LogType.Info, fileName + msg);
                            // The result is the dialog's: true only if a file was picked and
                            // passed on.
                            return OpenFile();
                        }
                    }
                }
                // Opening is deferred while the previous file is still closing.
                // CloseProcessCompleted then reopens the saved name once the close event fires,
                // and this call reports false.
                if(Program.IsCloseThreadRunning)
                { 
                        Log(LogType.Info, "WaitCloseThread");
                        Program.CloseProcessEvent += CloseProcessCompleted;
                        _openFileAfterClose = fileName;
                        _useCacheAfterClose = openFileParams.UseCache;
                        _logsPathAfterClose = openFileParams.LogsPath;
                        return false;
                }
                // The lock test opens the file for reading, so streams, whose names are not local
                // files, skip it.
                if (!mPublisher.UseMhdStream && !UGStartup.UseAwsStream && !UGStartup.UseAzure && IsFileLocked(fileName))
                {
                    Log(LogType.Info, fileName + " File locked");
                    MessageBox.Show(Path.GetFileName(fileName) + Environment.NewLine + ProductManager.ReadResource("App/Strings/DialogForms/FileOpenAccessError"), Resources.Common.CompanyName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // After the warning, the user picks again in the dialog.
                    return OpenFile();
                }

                // Opening an Exchange/Outlook file while SQL servers are attached, or the reverse,
                // needs the user's consent to disconnect them first. Declining aborts the open
                // before any state changes.
                if (!ShowDisconnectConfirmation(fileName))
                {
                    return false;
                }
                // Must come before the calls below that use the product DLLs for this file.
                mPublisher.InitNecessaryDlls(fileName);
                #endregion Checks

                #region [openFileParams.UseCache]
                if (!mPublisher.UseMhdStream)
                {
                    // The parent folder becomes the dialog's next start folder, and the file goes
                    // to the recent lists before parsing starts.
                    ProductManager.LastOpenDirectory = new ZlpFileInfo(fileName).DirectoryName;
                    Log(LogType.Info, string.Format("Trying to set LastOpenedFile to [{0}]", fileName));
                    AddRecentFile(fileName, openFileParams.LogsPath);
                    mPublisher.Notify(UGCommand.ReloadRecentFiles, fileName);
                    mPublisher.LastOpenedFile = fileName;
                    mPublisher.LastOpenedFileLogsFolder = openFileParams.LogsPath;
                }

                // _autoStart comes from the check box in the open dialog.
                if (_autoStart)
                {
                    string outputFolder = "";
                    UGFolderBrowser browser = new UGFolderBrowser();
                    Form frm = ParentForm;
                    if (frm != null)
                    {
                        // The global hotkey is released while the modal folder browser is up and
                        // registered again on every exit path. A new exit path that skips
                        // re-registering would leave the hotkey dead.
                        UGHotKeys.UnregisterHotKey(frm.Handle, 1127);
                        string folderDescription = (UGController.IsEdbDllInited || UGController.IsOlrDllInited) ? ProductManager.ReadResource("App/Strings/OpenFileDialog/SaveText") : ProductManager.ReadResource("App/Strings/OpenFileDialog/SaveSqlScripts");
                        // The encoding chooser is offered only with the Exchange database DLL.
                        // Other products use the plain folder browser.
                        outputFolder = UGController.IsEdbDllInited ? browser.SelectFolder(Resources.FolderBrowser.DialogTitle, ProductManager.LastSaveDirectory, frm.Handle, folderDescription, (UGController.PstEncodings)mPublisher.PstEncoding, true) : browser.SelectFolder(ProductManager.LastSaveDirectory, folderDescription);
                        
                        // Cancelling the output folder ends the auto-start open here, before
                        // parsing starts.
                        if (string.IsNullOrEmpty(outputFolder))
                        {
                            UGHotKeys.RegisterHotKey(frm.Handle, 1127, 1, 77);
                            // Returns true although no file is opened and the state is unchanged.
                            return true;
                        }
                        _autoSave = true;
                        UGHotKeys.RegisterHotKey(frm.Handle, 1127, 1, 77);
                    }

                    // With no parent form, the folder stays empty, _autoSave is unchanged, and an
                    // empty last save folder is stored.
                    _outputFolder = outputFolder;
                    ProductManager.LastSaveDirectory = outputFolder;
                }
                #endregion [openFileParams.UseCache]

                #region Initialization
                // Set before any state change, and no cancel-open restriction applies to a fresh
                // open.
                _mParsing = true;
                _mUsePartitions = false;
                // A save still running on the previous file is cancelled before the new file is
                // initialised, so its results do not land on the new tree.
                if (_mSaving || (CurrentState == State.ST_SAVING ))
                {
                    mPublisher.Cancel(false, true);
                    CurrentState = State.ST_NONE;
                    _mSaving = false;
                }

                #region Hide Data
                // The hidden box's text is parsed and applied on every open, so values placed
                // there affect all later opens.
                string[] param = UGStartup.ParseCommandLine(_tHiddenParams.Text);
                UGStartup.ProcessCommandLine(ref param);
                #endregion Hide Data
                
                // These notifications clear and reset the main page before Init starts filling it.
                // Moving them after Init could wipe freshly parsed nodes.
                mPublisher.Notify(UGCommand.HideCtrl, "PageNavigation", ControlOwned.Main.ToString());

                mPublisher.Notify(UGCommand.ClearSearchPanel, null, ControlOwned.Main.ToString());
                mPublisher.Notify(UGCommand.OpenFile, fileName, ControlOwned.Main.ToString());
                mPublisher.Notify(UGCommand.ResetSearchControl, null, ControlOwned.Main.ToString());

                // The cache flag is given to the controller before Init, which starts parsing.
                mPublisher.UseOpenCache = openFileParams.UseCache;
                // Init receives the deleted-items mode, time zone and logs folder from the
                // parameters.
                mPublisher.Init(fileName, false, openFileParams.ShowDeletedItemsMode, openFileParams.TimeZone, openFileParams.LogsPath);
                mPublisher.Notify(UGCommand.EnableTreeCheckBoxes, true, ControlOwned.Main.ToString());
                mPublisher.Notify(UGCommand.EnableReloadFile, openFileParams.UseCache, ControlOwned.Main.ToString());

                // Set only after Init has been called, so the parsing buttons do not appear for an
                // open that failed earlier in this method.
                CurrentState = State.ST_PARSING;

                // Marks the main page as initialising once the parsing buttons are drawn.
                mPublisher.Notify(UGCommand.SetInitializingStatus, null, ControlOwned.Main.ToString());
                #endregion Initialization
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OpenFile Error: " + fileName + " " + openFileParams.UseCache + " " + ex.Message + " " + ex.StackTrace);
                // Any failure returns the toolbar to idle and reports false.
                CurrentState = State.ST_NONE;
                return false;
            }
            return true;
        }

        private bool ShowDisconnectConfirmation(string fileName)
        {
            // The target product is chosen from the file name. Only the Exchange live, Outlook and
            // SQL products can prompt.
            UGController.ProductsNames targetProduct = mPublisher.GetTargetProduct(fileName);

            if (targetProduct == UGController.ProductsNames.EsrLive || targetProduct == UGController.ProductsNames.Olr)
            {
                if (mPublisher.HasConnectedServers(InjectionTypes.Sql))
                {
                    // Only No cancels. Any other result disconnects the servers and the open goes
                    // on.
                    if (mPublisher.ShowYesNoDialog(ProductManager.ReadResource("App/Strings/DialogForms/DisconnectConfirmationBodySS"),
                        ProductManager.ReadResource("App/Strings/DialogForms/DisconnectConfirmationCaptionSS"),
                        Resources.Images.GetProductIcon(ProductManager.InternalProductHandle, new Size(16, 16)),
                        SystemIcons.Question) == DialogResult.No)
                        return false;

                    mPublisher.DisconnectServers(InjectionTypes.Sql);
                }
                return true;
            }
            if (targetProduct == UGController.ProductsNames.DrSql)
            {
                if (mPublisher.HasConnectedServers(InjectionTypes.Exchange))
                {
                    if (mPublisher.ShowYesNoDialog(ProductManager.ReadResource("App/Strings/DialogForms/DisconnectConfirmationBodyES"),
                        ProductManager.ReadResource("App/Strings/DialogForms/DisconnectConfirmationCaptionES"),
                        Resources.Images.GetProductIcon(ProductManager.InternalProductHandle, new Size(16, 16)),
                        SystemIcons.Question) == DialogResult.No)
                        return false;

                    mPublisher.DisconnectServers(InjectionTypes.Exchange);
                }
                return true;
            }
            // Other products open without a prompt.
            return true;
        }

        private void AddRecentFile(string filePath, string logFilesPath="")
        {
            // Requires a publisher even though only XmlManager is called, so nothing is recorded
            // before SetPublisher.
            if(string.IsNullOrEmpty(filePath) || mPublisher == null)
            {
                return;
            }
            XmlManager.AddRecentFile(filePath, logFilesPath);
        }

        #region ***** UNC Checks *****

        /// <summary>
        /// Decides whether a path needs a reachability check before it is opened. "\\?\UNC\" is
        /// network and "\\?\" is local. A drive root found in GetDrives is network only when its
        /// type is Network. A root that matches no drive, such as "\\server\share", counts as
        /// network with a null driveInfo, so the caller falls back to a ping.
        /// </summary>
        private bool IsDirNetwork(string outpath, out DriveInfo driveInfo)
        {
            try
            {
                // Checked before the shorter "\\?\" prefix, which it also starts with.
                if (outpath.StartsWith(@"\\?\UNC\"))
                {
                    driveInfo = null;
                    return true;
                }
                if (outpath.StartsWith(@"\\?\"))
                {
                    driveInfo = null;
                    return false;
                }

                // Example: "Z:\mail\a.pst" has root "Z:\", and TrimEnd lets it match a drive named
                // "Z:\" or "Z:".
                var dirRoot = ZlpPathHelper.GetDirectoryRoot(outpath);
                foreach (var di in DriveInfo.GetDrives())
                {
                    if (di.Name.TrimEnd('\\').Equals(dirRoot.TrimEnd('\\'), StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (di.DriveType == DriveType.Network)
                        {
                            driveInfo = di;
                            return true;
                        }
                        driveInfo = null;
                        return false;
                    }
                }
                driveInfo = null;
                return true;
            }
            catch
            {
                // Any failure, such as a null or malformed path, counts as local, so no
                // reachability check follows.
                driveInfo = null;
                return false;
            }
        }

        private bool CheckNetworkExist(string outpath)
        {
            try
            {
                // Takes the host from a UNC path. For example, "\\srv\share\a.pst" becomes "srv".
                // A path without a backslash after the host is pinged as it stands.
                string host = outpath.TrimStart('\\');
                // Only a backslash after the first character counts. A path with none is sent to
                // Ping unchanged.
                int p = host.IndexOf(@"\");
                if (p > 0)
                {
                    host = host.Substring(0, p);
                }
                Ping ping = new Ping();
                // The short timeout keeps the UI thread from stalling for long on a host that does
                // not answer. A slow host that still answers after 120 ms counts as unreachable.
                PingReply result = ping.Send(host, 120); // 120 ms timeout
                
                if(result != null && result.Status == IPStatus.Success)
                {
                    return true;
                }
                Log(LogType.Error, string.Format("Can't ping network directory: {0}. Host: {1}.", outpath, host));
                return false;
            }
            catch (Exception ex)
            {
                // A host name Ping rejects throws here and counts as unreachable.
                Log(LogType.Error, "CheckNetworkExist Error: " + ex.Message + " " + ex.StackTrace + "  " + outpath);
                return false;
            }
        }
        #endregion ***** UNC Checks *****
        #endregion ***** OPEN FILE *****

        #region ***** OPEN FILE - tmp *****

        public bool OpenFile()
        {
            try
            {
                // The dialog opens only while the open button is visible and enabled. This also
                // blocks the keyboard and menu paths during parsing or when opening is disabled.
                if (IsButtonActive(btOpenFile))
                {
                    // XML documents are reloaded before each show, so the dialog sees current
                    // settings.
                    ProductManager.LoadXmlDocuments();

                    // Documents is the fallback when the last folder is on a network location that
                    // does not respond.
                    string initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    DriveInfo driveInfo = null;

                    // The dialog starts in the last folder only if that folder is local or
                    // reachable. Otherwise it starts in Documents, to avoid a long wait on a dead
                    // share.
                    if (IsDirNetwork(ProductManager.LastOpenDirectory, out driveInfo))
                    {
                        if (driveInfo != null)
                        {
                            if (driveInfo.IsReady)
                            {
                                initialDirectory = ProductManager.LastOpenDirectory;
                            }
                        }
                        else
                        {
                            if (CheckNetworkExist(ProductManager.LastOpenDirectory))
                            {
                                initialDirectory = ProductManager.LastOpenDirectory;
                            }
                        }
                    }
                    else
                    {
                        // A local last folder, or one that IsDirNetwork failed on, is used as the
                        // start folder without any check.
                        initialDirectory = ProductManager.LastOpenDirectory;
                    }

                    {
                        if ((!UseServerCoreOpenDialog) || (!CommonUtils.CheckServerCoreOs()))
                        {
                            // The dialog object is reused, so strings, check box, logs path and
                            // name are reset before each show.
                            _fileOpenDlg.InitializeStrings();
                            _fileOpenDlg.ResetCheckState();
                            _fileOpenDlg.ClearLogsPath();
                            _fileOpenDlg.FileDlgFilter = _filter;
                            _fileOpenDlg.FileDlgInitialDirectory = initialDirectory;
                            _fileOpenDlg.FileDlgFileName = "";
                            _fileOpenDlg.ResetLogsPathEnableState();

                            // The waiter polls on a background thread for the open dialog's
                            // window, which uses the standard dialog class "#32770" and this
                            // title. Once the window appears, the waiter tells the controller to
                            // re-own the update form. It is aborted after the dialog returns, in
                            // case the window was never found.
                            Thread handlerWaiter = new Thread(WaitOpenFileDialogHandle)
                            {
                                Name = "WaitOpenFileDialogHandle",
                                IsBackground = true
                            };
                            // The waiter thread is set to single-threaded apartment before it
                            // starts.
                            handlerWaiter.SetApartmentState(ApartmentState.STA);
                            handlerWaiter.Start();
                            DialogResult dialogResult = _fileOpenDlg.ShowDialog(this);
                            handlerWaiter.Abort();
                            // Sent on every close, picked or cancelled, so the update form's owner
                            // is restored either way.
                            mPublisher.Notify(UGCommand.SetUpdateFormOwner);
                            if (dialogResult == DialogResult.OK)
                            {
                                // The filter position is stored before opening, so other code can
                                // see which entry the user chose.
                                LastSelectedFilterIndex = _fileOpenDlg.FileDlgFilterIndex;
                                string fname = _fileOpenDlg.FileDlgFileName;
                                string logPath = _fileOpenDlg.LogFilesPath;
                                // A logs folder is kept only for files that can have logs.
                                // Otherwise a path left over in the dialog would reach Init.
                                if (!UGController.CanHaveLogsFiles(fname))
                                {
                                    logPath = string.Empty;
                                }

                                // checkNetwork is false because the file was just picked in the
                                // dialog.
                                OpenFile(fname, false, logPath);
                                return true;
                            }

                            return false;
                        }
                        //Server core os has no ui
                        Win32.OpenFileName ofn = InitOpenFileName(initialDirectory);
                        
                        // GetOpenFileName can change the process's current directory, so it is
                        // saved here and restored after a successful pick. stream.txt and other
                        // relative paths depend on it.
                        string assemblyPath = Environment.CurrentDirectory;
                        
                        // The native path uses the same waiter as the custom dialog.
                        Thread handlerWaiterApi = new Thread(WaitOpenFileDialogHandle)
                        {
                            Name = "WaitOpenFileDialogHandle_API",
                            IsBackground = true
                        };
                        handlerWaiterApi.SetApartmentState(ApartmentState.STA);
                        handlerWaiterApi.Start();
                        Log(LogType.Info, "OpenFileDialog ServerCore. Open.");
                        bool result = Win32.GetOpenFileName(ofn);
                        handlerWaiterApi.Abort();
                        mPublisher.Notify(UGCommand.SetUpdateFormOwner);
                        if (result)
                        {
                            Log(LogType.Info, "OpenFileDialog ServerCore. Select.");
                            // Restored before the name is used, so relative paths resolve as
                            // before the dialog.
                            Environment.CurrentDirectory = assemblyPath;
                            LastSelectedFilterIndex = ofn.filterIndex;
                            string fname = ofn.file;
                            
                            // The native path passes no logs folder.
                            OpenFile(fname, false);
                            return true;
                        }
                        Log(LogType.Info, "OpenFileDialog ServerCore. Cancel.");
                        return false;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "Open Error: " + ex.Message + " " + ex.StackTrace);
                return false;
            }
        }

        #region Auto New renaming

        private void WaitOpenFileDialogHandle()
        {
            try
            {
                // Polls every 10 ms with no upper limit, so the loop ends only when the window is
                // found or the thread is aborted.
                do
                {
                   Thread.Sleep(10);
                } while (Win32.FindWindow("#32770", Resources.OpenFileDialog.Title) == IntPtr.Zero);
                // Waits another 100 ms after the window appears before notifying the controller,
                // from this background thread.
                Thread.Sleep(100);
                mPublisher.Notify(UGCommand.SetUpdateFormOwner);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "WaitOpenFileDialogHandle Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        #endregion

        #endregion ***** OPEN FILE - tmp *****

        #region ***** CANCEL OPEN FILE *****

        /// <summary>
        /// Any failure to open the file for reading counts as locked, including a missing file or
        /// denied access.
        /// </summary>
        private bool IsFileLocked(string filePath)
        {
            try
            {
                // The stream is opened and closed at once. Only whether the open succeeds matters.
                using(ZlpIOHelper.OpenRead(filePath))
                {
                    return false;
                }
            }
            catch
            {
                return true;
            }
        }
        #region UI Events

        private void btCancelOpenFile_Click(object sender, EventArgs e)
        {
            CancelOpenFile();
        }
        #endregion UI Events

        public void CancelOpenFile()
        {
            try
            {
                Log(LogType.Info,"Cancel opening click.");
                // Without an active cancel button, no prompt is shown and the parse goes on.
                if (IsButtonActive(btCancelOpenFile))
                {
                    // The wording depends on the loaded DLL: Exchange database or SQL use one
                    // text, all others the PST text.
                    string bodyText = UGController.IsEdbDllInited || UGController.IsSqlDllInited ? Resources.Dialogs.FileOpenCancelConfirmBody : Resources.Dialogs.FileOpenCancelConfirmBodyPst;
                    string captionText = ProductManager.ReadResource("App/Strings/DialogForms/FileOpenCancelConfirmCaption");
                    UserForm form = mPublisher.ConstructYesNoForm(bodyText, GuiCommand.GuiCommandNone,
                                                                  GuiCommand.GuiCommandNone);
                    // Only a result of 2 goes on to cancel. Any other result leaves parsing
                    // running.
                    if (mPublisher.ShowForm(form, null, captionText, SystemIcons.Question, false) == 2)
                    {
                        // The controller's state is read again here, because parsing may have
                        // ended while the prompt was open.
                        if(mPublisher.CurrentState == State.ST_PARSING ||
                            mPublisher.CurrentState == State.ST_PARSINGSAVING)
                        {
                            // If the tree already has nodes, the parse is cancelled directly. With
                            // no nodes yet, the main page is asked to cancel once opening reaches
                            // that point.
                            if (((TreeNodeCollection)mPublisher.Request(UGCommand.GetNodes, null, ControlOwned.Main.ToString())).Count > 0)
                            {
                                try
                                {
                                    Log(LogType.Info, "Cancel opening.");
                                    mPublisher.Cancel(true, false);
                                }
                                catch (Exception ex)
                                {
                                    Log(LogType.Error, "CancelOpenFile Error: " + ex.Message + " " + ex.StackTrace);
                                }

                                // Only the flag is cleared here. The state itself is left for
                                // later assignments to change.
                                _mParsing = false;
                            }
                            else
                            {
                                mPublisher.Notify(UGCommand.SetNeedCancelOpening, null, ControlOwned.Main.ToString());
                                _mParsing = false;
                            }
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "CancelOpen Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        #endregion ***** CANCEL OPEN FILE *****

        #region ***** SAVE FILE *****
        #region ***** Parameters *****
        #endregion ***** Parameters *****
        #region ***** UI Events *****

        private void btSaveFile_Click(object sender, EventArgs e)
        {
            SaveFile();
        }

        #endregion ***** UI Events *****

        /// <summary>
        /// The auto-save path: checked elements are gathered from the root of the given page
        /// without a dialog. Demo limits still apply.
        /// </summary>
        private void SaveFile(string outputFolder, ControlOwned controlOwned)
        {
            // Demo limits stop the auto-save before any flag or state changes.
            if (mPublisher.CheckDemoLimitations())
            {
                return;
            }
            _mSaving = true;
            Recover recover = new Recover();
            UGController.SetEncoding(ref recover, mPublisher);
            recover.Fname = outputFolder;
            recover.Items = new List<ObjId>();
            // The root is checked first, so gathering takes the whole tree of the given page.
            mPublisher.Notify(UGCommand.TreeCheckRoot);
            mPublisher.Notify(UGCommand.GetCheckedElementsForRecover, recover, controlOwned.ToString());

            mPublisher.Notify(UGCommand.ReInitProgress);
            // Recovery starts before the state is set here. The order is the reverse of the
            // interactive SaveFile.
            mPublisher.Recover(recover);
            
            if (_mCanRecoverOnParse && _mParsing)
            {
                CurrentState = State.ST_PARSINGSAVING;
            }
            else
            {
                CurrentState = State.ST_SAVING;
            }
        }

        public void SaveFile()
        {
            try
            {
                // Demo limits are checked before the button, so a blocked save never shows the
                // folder dialog.
                if(mPublisher.CheckDemoLimitations())
                {
                    return;
                }
                Log(LogType.Info, "Save click.");
                if (IsButtonActive(btSaveFile))
                {
                    // Asks for the destination first. Nothing changes if the dialog is cancelled.
                    string outputFolder = ShowSaveFileDialog();
                    
                    if (string.IsNullOrEmpty(outputFolder))
                    {
                        return;
                    }

                    _mSaving = true;
                    // Cleared before gathering, because GetCheckedElementsForRecover fills this
                    // list.
                    mPublisher.RequestItemsNodesList.Clear();
                    Recover request = new Recover()
                                          {
                                              Fname = outputFolder,
                                              Items = new List<ObjId>(),
                                          };
                    UGController.SetEncoding(ref request, mPublisher);
                    // Items are gathered from the page that is active now, and the same page later
                    // receives progress.
                    ControlOwned controlOwned = (ControlOwned)mPublisher.Request(UGCommand.GetActivePageControlOwned);
                    mPublisher.Notify(UGCommand.GetCheckedElementsForRecover, request, controlOwned.ToString());

                    if (_mCanRecoverOnParse && _mParsing)
                    {
                        CurrentState = State.ST_PARSINGSAVING;
                    }
                    else
                    {
                        CurrentState = State.ST_SAVING;
                    }
                    {
                        mPublisher.Notify(UGCommand.ReInitProgress);
                        ProgressEx progressEx = new ProgressEx
                            {
                                Action = Resources.UGStatusBar.Initializing
                            };
                        // The owning page must be set before progress is reported, so progress
                        // goes to that page.
                        mPublisher.RecoveryControlOwned = controlOwned;
                        mPublisher.OnProgressExChanged(progressEx);

                        // If items still need their nodes requested, the request is stored on the
                        // controller for later instead of starting now.
                        if (mPublisher.RequestItemsNodesList.Count == 0)
                        {
                            mPublisher.Recover(request);
                        }
                        else
                        {
                            // The stored request is left on the controller, and no Recover call is
                            // made here.
                            mPublisher.Rec = request;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "Save Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private string ShowSaveFileDialog()
        {
            // Stays empty when there is no parent form, and callers treat that as cancel.
            string outputFolder = "";
            UGFolderBrowser browser = new UGFolderBrowser();
            Form frm = ParentForm;
            if (frm != null)
            {
                // The same hotkey release and re-registration pattern as the auto-start path in
                // OpenFile.
                UGHotKeys.UnregisterHotKey(frm.Handle, 1127);
                string folderDescription = (UGController.IsEdbDllInited || UGController.IsOlrDllInited) ? ProductManager.ReadResource("App/Strings/OpenFileDialog/SaveText") : ProductManager.ReadResource("App/Strings/OpenFileDialog/SaveSqlScripts");
                // The PST encoding choice is offered only for a live Exchange source. Other
                // sources pass None.
                if (UGController.InitedDll == UGController.ProductsNames.EsrLive)
                {
                    outputFolder = browser.SelectFolder(Resources.FolderBrowser.SelectDestinationFolder, 
                        ProductManager.LastSaveDirectory, frm.Handle, folderDescription,
                        (UGController.PstEncodings) mPublisher.PstEncoding, true);
                }
                else
                {
                    outputFolder = browser.SelectFolder(Resources.FolderBrowser.SelectDestinationFolder, 
                        ProductManager.LastSaveDirectory, frm.Handle, folderDescription, 
                        UGController.PstEncodings.None, true);
                }
                // Only an actual choice changes the stored encoding.
                if ((int) browser.PstEncoding != (int) UGController.PstEncodings.None)
                {
                    // The encoding is stored as a byte on the controller and announced to other
                    // components.
                    mPublisher.PstEncoding = (byte)browser.PstEncoding;
                    mPublisher.Notify(UGCommand.PstEncodingChanged, browser.PstEncoding);
                }
                // A null result leaves the last save folder as it was, but an empty one overwrites
                // it.
                if (outputFolder != null)
                    ProductManager.LastSaveDirectory = outputFolder;
                if (string.IsNullOrEmpty(outputFolder))
                {
                    Log(LogType.Info, "Saving cancel.");
                    // Every exit after a folder choice re-registers the hotkey on the parent form.
                    UGHotKeys.RegisterHotKey(ParentForm.Handle, 1127, 1, 77);
                    return outputFolder;
                }
                Log(LogType.Info, "Saving to " + outputFolder);
                UGHotKeys.RegisterHotKey(ParentForm.Handle, 1127, 1, 77);
            }
            return outputFolder;
        }
        #endregion ***** SAVE FILE *****

        #region ***** CANCEL SAVE FILE *****
        #region ***** Parameters *****

        #endregion ***** Parameters *****
        #region ***** UI Events *****

        private void btCancelSaveFile_Click(object sender, EventArgs e)
        {
            CancelSaveFile();
        }
        #endregion ***** UI Events *****

        public void CancelSaveFile()
        {
            try
            {
                Log(LogType.Info, "Cancel saving.");
                // Without an active cancel-save button, nothing is asked and the save continues.
                if (IsButtonActive(btCancelSaveFile))
                {
                    if (ShowCancelSavingDialog() == 2)
                    {
                        // Saving may have finished while the confirmation was open. Cancel is sent
                        // only if it is still running.
                        if (mPublisher.CurrentState == State.ST_SAVING ||
                            mPublisher.CurrentState == State.ST_PARSINGSAVING)
                        {
                            Log(LogType.Info, "Cancel saving confirmed.");
                            mPublisher.Cancel(false, true);
                            // Only the flag is cleared here. The state is left for
                            // OnCancelFinished or OnRecoverFinished to change.
                            _mSaving = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "CancelSave Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private int ShowCancelSavingDialog(bool saving = true)
        {
            string bodyText;
            string captionText;
            // false selects the injection wording. Both variants use the same caption.
            if (saving)
            {
                    bodyText = ProductManager.ReadResource("App/Strings/DialogForms/FileSaveCancelConfirmBody");
                    captionText = ProductManager.ReadResource("App/Strings/DialogForms/FileSaveCancelConfirmCaption");
            }
            else
            {
                bodyText = ProductManager.ReadResource("App/Strings/DialogForms/InjectionCancelConfirmBody");
                captionText = ProductManager.ReadResource("App/Strings/DialogForms/FileSaveCancelConfirmCaption");
            }
            UserForm form = mPublisher.ConstructYesNoForm(bodyText, GuiCommand.GuiCommandNone,GuiCommand.GuiCommandNone);
            int r = mPublisher.ShowForm(form, null, captionText, SystemIcons.Question, false);
            return r;
        }
        #endregion ***** CANCEL SAVE FILE *****

        #region Attach log cache
        
        public void OpenLogFolder()
        {
            try
            {
                Log(LogType.Info, "OpenLogFolder");
                // Starting a process with a folder path opens it in the shell's file browser.
                Process.Start(ProductManager.GetAppDataFolder());
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OpenLogFolder Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        #endregion Attach log cache

        #region strings parsing

        public void InitializeStrings()
        {
            // Each label gets its resource text followed by the hotkey hint.
            btOpenFile.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/OpenFile");
            btOpenFile.Text += OpenFileHotkeyText;
            btCancelOpenFile.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/CancelOpenFile");
            btCancelOpenFile.Text += CancelOperationHotkeyText;
            // SetSaveFileText also sets the cancel-export text, so it must run before any code
            // that relies on that text.
            SetSaveFileText();
            btCancelSaveFile.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/CancelSaveFile");
            btCancelSaveFile.Text += CancelOperationHotkeyText;
            // '&' is removed because toolbar text would show it as a mnemonic underline. The
            // shortcut text is appended afterwards.
            btSaveToES.Text = Resources.MenuStrings.SaveToServerText.Replace("&","") + SaveToEsHotkeyText;
            btCancelSaveToES.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/CancelSaveToES").Replace("&", "") + CancelOperationHotkeyText;
            btOpenConnection.Text = btOpenConnectionEmpty.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/ConnectToServerToolTip").Replace("&", "");
            btStandardSaveToES.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/StandardExport").Replace("&", "") + StandardSaveToEsHotkeyText;
            btCancelStandardSaveToES.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/CancelStandardExport").Replace("&", "") + CancelOperationHotkeyText;
            productName.Text = ProductManager.ProductName;
        }

        /// <summary>
        /// These suffixes are only added to button texts. Nothing in this file binds the keys.
        /// </summary>
        private const string OpenFileHotkeyText = " (Ctrl+O)";
        private const string CancelOperationHotkeyText = " (Ctrl+N)";
        private const string SaveFileHotkeyText = " (Ctrl+S)";
        private const string SaveToEsHotkeyText = " (Ctrl+E)";
        private const string StandardSaveToEsHotkeyText = " (Ctrl+G)";


        /// <summary>
        /// Shows either the action button or its cancel button, never both. Layout recalculation is
        /// held off while both change, then runs once.
        /// </summary>
        private void SetButtonsVisibility(ToolStripButton btAction, ToolStripButton btCancelAction, bool state)
        {
            // Runs inline on the UI thread, otherwise posted, so the pair may change after the
            // caller returns.
            EmptyDel del = () =>
            {
                SuspendLayout();
                // Stops each Visible change from re-running the margin layout.
                // OnItemVisibleChanged below runs it once afterwards.
                _skipVisibilityChangeEvent = true;
                btAction.Visible = state;
                btCancelAction.Visible = !state;
                _skipVisibilityChangeEvent = false;
                OnItemVisibleChanged();
                ResumeLayout();
            };

            if (InvokeRequired)
            {
                BeginInvoke(del);
            }
            else
            {
                del();
            }
        }

        /// <summary>
        /// Set only inside SetButtonsVisibility while two buttons change. OnItemVisibleChanged
        /// returns at once while it is set.
        /// </summary>
        private bool _skipVisibilityChangeEvent;

        #endregion

        /// <summary>
        /// Scrolling does not apply to the toolbar.
        /// </summary>
        public override void PerformContextScroll(Point p, int delta) { }

        #region ***** Open reversed connection *****

        public void OpenEs()
        {
            // Exchange connections are refused in SQL live mode, or when neither the Exchange nor
            // the Outlook DLLs are in use.
            if (mPublisher.LiveServerMode == LiveServerMode.Sql || ((!UGController.UseEsrDlls) && (!UGController.UseOlrDlls)))
            {
                return;
            }
            try
            {
                // Either connection button counts, because UpdateOpenButtonState shows one or the
                // other.
                if (IsButtonActive(btOpenConnection) || IsButtonActive(btOpenConnectionEmpty))
                {
                    mPublisher.InitEs();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OpenES Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        public void CreateMailbox()
        {
            // Unlike OpenEs, no button check applies. Only the product setting, the live mode and
            // the loaded DLLs are tested.
            if ((!ProductManager.CreateNewMailboxEnabled) || (mPublisher.LiveServerMode == LiveServerMode.Sql) || ((!UGController.UseEsrDlls) && (!UGController.UseOlrDlls)))
            {
                return;
            }
            try
            {
                    mPublisher.CreateMailboxForm();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "Create mailbox Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        public void OpenO365()
        {
            try
            {
                // Refused when the product has Office 365 connections switched off, and then only
                // while a connection button is active.
                if (ProductManager.EnableO365Connection)
                {
                    if (IsButtonActive(btOpenConnection) || IsButtonActive(btOpenConnectionEmpty))
                    {
                        mPublisher.InitO365();
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OpenO365 Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void btOpenConnection_ButtonClick(object sender, EventArgs e)
        {
            try
            {
                // With no live mode chosen yet, the click opens the menu so the user can pick a
                // server type.
                if ((mPublisher.LiveServerMode == LiveServerMode.None))
                {
                    btOpenConnection.ShowDropDown();
                }
                else if (mPublisher.LiveServerMode == LiveServerMode.Exchange)
                {
                    OpenEs();
                }
                else if (mPublisher.LiveServerMode == LiveServerMode.Sql)
                {
                    OpenSqlServer();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "btOpenES_ButtonClick Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void btOpenConnectionEmpty_ButtonClick(object sender, EventArgs e)
        {
            try
            {
                // The plain button has no case for LiveServerMode.None, so a click then does
                // nothing.
                if (mPublisher.LiveServerMode == LiveServerMode.Exchange)
                {
                    OpenEs();
                }
                else if (mPublisher.LiveServerMode == LiveServerMode.Sql)
                {
                    OpenSqlServer();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "btOpenESEmpty_ButtonClick Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        #endregion ***** Open reversed connection *****

        #region ***** SAVE TO ES/DB *****
        #region ***** UI Events *****

        private void btSaveToES_Click(object sender, EventArgs e)
        {
            SaveToEs();
        }
        #endregion ***** UI Events *****

        public void SaveToEs()
        {
            try
            {
                if (mPublisher.CheckDemoLimitations())
                {
                    return;
                }
                // Demo limits come first. The destination tree dialog then opens only while the
                // export button is active.
                if (IsButtonActive(btSaveToES))
                {
                    mPublisher.Notify(UGCommand.ShowTreeDialog, null, ControlOwned.Destination.ToString());
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "SaveToEs Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void ItemVisibleChanged(object sender, EventArgs e)
        {
            OnItemVisibleChanged();
        }

        private void OnItemVisibleChanged()
        {
            try
            {
                // Skipped while SetButtonsVisibility changes a pair, which calls this once itself
                // afterwards.
                if (_skipVisibilityChangeEvent)
                {
                    return;
                }
                // Replays the stored splitter distance, so the margins follow the new set of
                // visible buttons.
                Notification(UGCommand.SplitterMoving, _lastSplitterDistance);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OnItemVisibleChanged Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        #endregion ***** SAVE TO ES/DB *****

        private void btSaveFile_EnabledChanged(object sender, EventArgs e)
        {
            // Fires only on a real change of Enabled, which is why SetStartFeatures also calls the
            // handler directly.
            OnSaveFileEnabledChanged();
        }

        /// <summary>
        /// The standard export always follows the save button's enabled state. The live export also
        /// needs a destination tree root, that is, a connected server.
        /// </summary>
        public void OnSaveFileEnabledChanged()
        {
            try
            {
                // Copies the save button's state to the standard export and its menu entry.
                btStandardSaveToES.Enabled = btSaveFile.Enabled;

                UGVisibilityEventArgs args = new UGVisibilityEventArgs();
                args.ItemsActions.Add(UGMenuItems.StandardSaveToEs,
                    btStandardSaveToES.Enabled ? UGMenuItemsActions.Enable : UGMenuItemsActions.Disable);
                if (ControlVisibilityChanged != null)
                {
                    ControlVisibilityChanged.Invoke(args);
                }

                if (mPublisher != null)
                {
                    // A null destination root, meaning no connected server, disables the live
                    // export even when save is enabled.
                    btSaveToES.Enabled = ((UGTreeNode)mPublisher.Request(UGCommand.GetRootNode, null, ControlOwned.Destination.ToString())) != null && btSaveFile.Enabled;
                    args = new UGVisibilityEventArgs();
                    args.ItemsActions.Add(UGMenuItems.SaveToEs, btSaveToES.Enabled ? UGMenuItemsActions.Enable : UGMenuItemsActions.Disable);
                    if (ControlVisibilityChanged != null)
                    {
                        ControlVisibilityChanged.Invoke(args);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "btSaveFile_EnabledChanged Error: " + ex.Message + " " + ex.StackTrace);
            }
        }


        #region ***** CANCEL SAVE TO ES/DB *****

        #region ***** UI Events *****

        private void btCancelSaveToES_Click(object sender, EventArgs e)
        {
            CancelSaveToEs();
        }
        #endregion ***** UI Events *****

        public void CancelSaveToEs()
        {
            try
            {
                // Only while its cancel button is active does a live injection reach the shared
                // cancel flow.
                if (IsButtonActive(btCancelSaveToES))
                {
                    CancelInjection();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "CancelSaveToEs Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Injection is ended on a new thread, so the UI stays responsive while the server side
        /// finishes. The true argument is passed to EndInjection. The method is picked by which DLL
        /// is loaded, and nothing starts when none matches.
        /// </summary>
        private void CancelInjection()
        {
            // The injection wording is used, and only a result of 2 continues.
            if (ShowCancelSavingDialog(false) == 2)
            {
                // The state is checked again after the dialog, because the save may have finished
                // while it was open.
                if (mPublisher.CurrentState == State.ST_SAVING ||
                    mPublisher.CurrentState == State.ST_PARSINGSAVING)
                {
                    if (mPublisher.IsInjection)
                    {
                        Log(LogType.Info, "Cancel injection confirmed.");
                        NotificationMessage message = new NotificationMessage(
                            NotificationMessage.MessageId.CancelingInjection,
                            NotificationMessage.MessageTypes.Warning,
                            ProductManager.ReadResource("App/Strings/NotificationPanelOperationMessages/CancelInjection"),
                            "",
                            true, true);

                        mPublisher.Notify(UGCommand.AddMessage, message);
                        // The flag is raised before the ending thread starts, so that thread sees
                        // the cancel request.
                        mPublisher.CancelInjectionFlag = true;
                        ParameterizedThreadStart del = null;
                        // The Exchange database and Outlook DLLs share the controller's
                        // EndInjection. SQL has its own controller.
                        if (UGController.IsEdbDllInited || UGController.IsOlrDllInited)
                        {
                            del = mPublisher.EndInjection;
                        }
                        else if (UGController.IsSqlDllInited)
                        {
                            del = mPublisher.SqlInjectionController.EndInjection;
                        }
                        if (del != null)
                        {
                            var thr = new Thread(del);
                            // true is passed as the thread's start argument.
                            thr.Start(true);
                        }
                    }
                }
            }
        }
        #endregion ***** CANCEL SAVE TO ES/DB *****

        public void SetExportMode(UGController controller)
        {
            // A null controller changes nothing.
            if (controller == null)
            {
                return;
            }
            var args = new UGVisibilityEventArgs();
            if (controller.StandardExportMode)
            {
                // Standard export mode hides the live export and both connection buttons. No menu
                // action is raised for them here.
                btSaveToES.Visible = false;
                btSaveToES.Enabled = false;
                btOpenConnection.Visible = false;
                btOpenConnection.Enabled = false;
                btOpenConnectionEmpty.Visible = false;
                btOpenConnectionEmpty.Enabled = false;
            }
            else
            {
                #region ***** Open Live Mail Connection Menu check *****
                // Export into a server needs at least one connected source and at least one
                // checked item.
                bool cS = DbMainForm.GetConnectedSourcesCnt(btOpenConnection.DropDownItems) > 0;
                var cI = DbMainForm.SavedSourcesCnt(MRecentConnections.DropDownItems);
                #endregion

                // The live export is shown whenever no save runs, as UseInjection is set.
                if (CurrentState != State.ST_SAVING && UseInjection)
                {
                    btSaveToES.Visible = true;
                    // The menu's Show action is added only when the export cannot be enabled.
                    // Otherwise the Enable action below covers it.
                    if ((!_mHasCheckedElements || !cS))
                    {
                        args.ItemsActions.Add(UGMenuItems.SaveToEs, UGMenuItemsActions.Show);
                    }
                }
                // A save or a combined parse-and-save in progress keeps the export disabled.
                if (_mHasCheckedElements && cS && controller.CurrentState != State.ST_SAVING && controller.CurrentState != State.ST_PARSINGSAVING)
                {
                    btSaveToES.Enabled = true;
                    args.ItemsActions.Add(UGMenuItems.SaveToEs, UGMenuItemsActions.Enable);
                }
            }

            // Nothing is raised when no menu action changed.
            if (ControlVisibilityChanged != null && args.ItemsActions.Count > 0)
            {
                ControlVisibilityChanged.Invoke(args);
            }
        }

        #region ***** Standard injection *****
        #region ***** UI Events *****
        private void btStandardSaveToES_Click(object sender, EventArgs e)
        {
            StandardSaveToEs();
        }
        #endregion ***** UI Events *****
        public void StandardSaveToEs()
        {
            try
            {
                if (mPublisher.CheckDemoLimitations())
                {
                    return;
                }
                // The standard-injection form opens only while the standard export button is
                // active.
                if (IsButtonActive(btStandardSaveToES))
                {
                    mPublisher.Notify(UGCommand.ShowStandardInjectionForm);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error,"StandardSaveToEs Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void btCancelStandardSaveToES_Click(object sender, EventArgs e)
        {
            CancelStandardSaveToEs();
        }

        public void CancelStandardSaveToEs()
        {
            try
            {
                // Shares CancelInjection with the live-export cancel, so both prompts and cancel
                // paths are the same.
                if (IsButtonActive(btCancelStandardSaveToES))
                {
                    CancelInjection();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "CancelStandardSaveToEs Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        #endregion ***** Standard injection *****

        public void UpdateControlsPosition(UGController controller)
        {
            // In standard export mode the search box sits at the right edge, leaving room for the
            // scrollbar, and stays anchored there.
            if (controller.StandardExportMode)
            {
                cbSearch.Location = new Point(Width - cbSearch.Width - SystemInformation.VerticalScrollBarWidth, cbSearch.Location.Y);
                cbSearch.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            }
            else
            {
                cbSearch.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            }
        }

        /// <summary>
        /// Pushes the connection buttons out to line up with the splitter and places the search box
        /// just left of it. If the space is too small, for example 510 - 150 buttons - 443 search -
        /// 0 panel - 17 scrollbar = -100, the search box goes right after the buttons and the
        /// connection buttons are shifted past it.
        /// </summary>
        public void SetControlsMargin(UGController controller, int splitterDistance)
        {
            try
            {
                // The width of the visible buttons to the left, in pixels, including their
                // margins.
                int btOffsetFromLeft = 0;
                // The offset moves the splitter position into this control's coordinates.
                splitterDistance += (SplitDBsLocationX + 1);
                if (ButtonStrip != null)
                {
                    foreach (object item in ButtonStrip.Items)
                    {
                        ToolStripItem tsi = (ToolStripItem) item;
                        // The connection and live-export buttons are the ones being placed, so
                        // they are left out of the width of the buttons to their left.
                        if (tsi.Visible && tsi.Name != btOpenConnection.Name &&
                            tsi.Name != btOpenConnectionEmpty.Name && tsi.Name != btSaveToES.Name &&
                            tsi.Name != btCancelSaveToES.Name)
                        {
                            btOffsetFromLeft += tsi.Size.Width + tsi.Margin.Left + tsi.Margin.Right;
                        }
                    }
                }
                // Zero when there is no controller or it returns nothing, and then no panel width
                // is subtracted.
                int splitPanelSize = 0;
                if (controller != null)
                {
                    object value = controller.Request(UGCommand.GetSplitPanelSize);
                    if (value != null)
                    {
                        splitPanelSize = (int) value;
                    }
                }
                // A hidden search box takes no room in the calculation.
                int targetPosition = cbSearch.Width;
                if (!cbSearch.Visible)
                {
                    targetPosition = 0;
                }
                // Fit test: splitter position minus buttons, search box, split panel and
                // scrollbar. Zero or less means no room between the buttons and the splitter.
                if (((splitterDistance) - btOffsetFromLeft) - targetPosition - splitPanelSize - SystemInformation.VerticalScrollBarWidth <= 0)
                {
                    // Both connection buttons get the same margin, because only one of them is
                    // visible at a time.
                    btOpenConnectionEmpty.Margin = new Padding(targetPosition + splitPanelSize, btOpenConnection.Margin.Top,
                                                          btOpenConnection.Margin.Right, btOpenConnection.Margin.Bottom);
                    btOpenConnection.Margin = new Padding(targetPosition + splitPanelSize, btOpenConnection.Margin.Top,
                                                          btOpenConnection.Margin.Right,
                                                          btOpenConnection.Margin.Bottom);
                    cbSearch.Location = new Point(btOffsetFromLeft, cbSearch.Location.Y);
                }
                else
                {

                    // Example: splitter 510 and offset 150 give a left margin of 360. With a
                    // 443-wide search box and no panel, the box sits at x = 67.
                    btOpenConnectionEmpty.Margin = new Padding(splitterDistance - btOffsetFromLeft, btOpenConnection.Margin.Top, btOpenConnection.Margin.Right, btOpenConnection.Margin.Bottom);
                    btOpenConnection.Margin = new Padding(splitterDistance - btOffsetFromLeft, btOpenConnection.Margin.Top, btOpenConnection.Margin.Right, btOpenConnection.Margin.Bottom);
                    if (controller != null)
                    {
                        // Without a controller, only the button margins move and the search box
                        // keeps its place.
                        cbSearch.Location = new Point(splitterDistance - cbSearch.Width - splitPanelSize, cbSearch.Location.Y);
                    }
                }
                // Redraws at once, so the new margins and search position show without waiting for
                // a layout pass.
                Refresh();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "SetControlsMargin Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        public void SetScalingOptions()
        {
            // Zero when the banner is off, so the centring uses the strip height alone.
            int bannerHeight = 0;
            if (Program.ShowBannerPanel)
            {
                bannerHeight = bannerPanel.Height;
            }
            // Centres the search box vertically on the button strip, below the banner.
            cbSearch.Location = new Point(cbSearch.Location.X, ((ButtonStrip.Height - cbSearch.Height) / 2) + bannerHeight);
            if (bannerPanel.Visible)
            {
                cbSearch.Top += BannerHeight;
            }
            // The search box scales its own parts, then the buttons are resized to the new height.
            cbSearch.SetScalingOptions();
            SetButtonsSize();
        }

        public bool GetBtOpenFileState()
        {
            // Mono disables the main window itself while a modal form (the file search) is open,
            // and the button then reads as disabled with it; its own state is read instead.
            var ownEnabled = typeof(ToolStripItem).GetField("enabled", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // If the private field is missing, or the form is enabled, the public Enabled value is
            // used instead.
            if ((ParentForm != null && !ParentForm.Enabled && ownEnabled != null ? (bool)ownEnabled.GetValue(btOpenFile) : btOpenFile.Enabled) && btOpenFile.Visible)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Buttons are made square, 4 px shorter than the strip. The banner height is left out when
        /// the banner is shown. The exact type checks skip any derived item types.
        /// </summary>
        private void SetButtonsSize()
        {
            // Example: a 93 px control with a 36 px banner gives 57, so buttons become 53 by 53.
            // Split buttons keep their width and change only height.
            foreach (ToolStripItem ti in ButtonStrip.Items)
            {
                int btHeight = Height;
                if (Program.ShowBannerPanel)
                {
                    btHeight -= bannerPanel.Height;
                }
                if (ti.GetType() == typeof(ToolStripButton))
                {
                    ti.Size = new Size(btHeight - 4, btHeight - 4);
                }
                if (ti.GetType() == typeof(ToolStripSplitButton))
                {
                    ti.Size = new Size(ti.Width, btHeight - 4);
                }
            }
        }

        /// <summary>
        /// The SQL product labels the button as saving scripts. Other products put the opened
        /// file's extension, or PST, into the save label.
        /// </summary>
        private void SetSaveFileText()
        {
            // The SQL product uses its own save and cancel-export texts.
            if (UGController.InitedDll == UGController.ProductsNames.DrSql)
            {
                btSaveFile.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/SaveFileDrsql");
                btSaveFile.Text = btSaveFile.Text.Replace("&", "");

                btCancelSaveToES.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/CancelSaveToSS");
                btCancelSaveToES.Text = btCancelSaveToES.Text.Replace("&", "");
            }
            else
            {
                // Example: an "ost" file gives "OST". Any other extension, or none, gives "PST".
                string ext = !string.IsNullOrEmpty(UGController.OpenedFileExtension) && (UGController.OpenedFileExtension.ToUpper() == "OST" || UGController.OpenedFileExtension.ToLower() == "PST") ?
                                 UGController.OpenedFileExtension.ToUpper() : "PST";

                // The save resource holds a {0} placeholder that takes the extension.
                btSaveFile.Text = String.Format(ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/SaveFile"), ext);
                btSaveFile.Text = btSaveFile.Text.Replace("&", "");

                btCancelSaveToES.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/CancelSaveToES");
                btCancelSaveToES.Text = btCancelSaveToES.Text.Replace("&", "");
            }
            // The hotkey hints are added after either branch, so both products get them.
            btSaveFile.Text += SaveFileHotkeyText;
            btCancelSaveToES.Text += CancelOperationHotkeyText;
        }

        private bool HasDifferentConnectionTypes()
        {
            // True only when the SQL DLLs are in use.
            return UGController.UseDrSqlDlls;
        }

        #region ***** Open SQL connection *****
        public void OpenSqlServer()
        {
            try
            {
                // Refused without the SQL DLLs, or when the live mode is already Exchange.
                if (!UGController.UseDrSqlDlls || mPublisher.LiveServerMode == LiveServerMode.Exchange)
                {
                    return;
                }
                if (IsButtonActive(btOpenConnection) || IsButtonActive(btOpenConnectionEmpty))
                {
                    mPublisher.InitSql();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OpenSqlServer Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        #endregion ***** Open SQL connection *****

        #region ***** Designer generated code *****

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here. The base class handles the rest.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The order of ButtonStrip.Items sets left-to-right button order, so
        /// moving an item shifts what SetControlsMargin treats as lying left of the connection
        /// buttons.
        /// </summary>
        private void InitializeComponent()
        {
            
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ServiceButtons));
            bannerPanel = new Panel();
            productLogo = new PictureBox();
            productName = new Label();
            SaveFolder = new FolderBrowserDialog();
            cbSearch = new UGSearchComboBox();
            ButtonStrip = new ToolStrip();
            btOpenFile = new ToolStripButton();
            btCancelOpenFile = new ToolStripButton();
            btSaveFile = new ToolStripButton();
            btCancelSaveFile = new ToolStripButton();
            btStandardSaveToES = new ToolStripButton();
            btCancelStandardSaveToES = new ToolStripButton();
            btOpenConnection = new ToolStripSplitButton();
            btOpenConnectionEmpty = new ToolStripButton();
            btSaveToES = new ToolStripButton();
            btCancelSaveToES = new ToolStripButton();
            bannerPanel.SuspendLayout();
            ((ISupportInitialize)(productLogo)).BeginInit();
            ButtonStrip.SuspendLayout();
            SuspendLayout();
            // 
            // bannerPanel
            // 
            bannerPanel.BackColor = Color.FromArgb(33, 101, 173);
            bannerPanel.Controls.Add(productLogo);
            bannerPanel.Controls.Add(productName);
            bannerPanel.Dock = DockStyle.Top;
            bannerPanel.Location = new Point(0, 0);
            bannerPanel.Name = "bannerPanel";
            bannerPanel.Size = new Size(805, 36);
            bannerPanel.TabIndex = 0;
            bannerPanel.Visible = false;
            // 
            // productLogo
            // 
            productLogo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            productLogo.Image = ((Image)(resources.GetObject("productLogo.Image")));
            productLogo.Location = new Point(668, 5);
            productLogo.Name = "productLogo";
            productLogo.Size = new Size(134, 24);
            productLogo.SizeMode = PictureBoxSizeMode.Zoom;
            productLogo.TabIndex = 2;
            productLogo.TabStop = false;
            // 
            // productName
            // 
            productName.AutoSize = true;
            productName.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, 204);
            productName.ForeColor = Color.White;
            productName.Location = new Point(7, 8);
            productName.Name = "productName";
            productName.Size = new Size(200, 19);
            productName.TabIndex = 1;
            productName.Text = "Exchange Granular Restore";
            // 
            // cbSearch
            // 
            cbSearch.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            cbSearch.BackColor = SystemColors.Control;
            cbSearch.ControlOwned = ControlOwned.Main;
            cbSearch.Location = new Point(324, 50);
            cbSearch.MinimumSize = new Size(443, 28);
            cbSearch.Name = "cbSearch";
            cbSearch.Size = new Size(443, 28);
            cbSearch.TabIndex = 0;
            // 
            // ButtonStrip
            // 
            ButtonStrip.AutoSize = false;
            ButtonStrip.BackColor = SystemColors.Control;
            ButtonStrip.CanOverflow = false;
            ButtonStrip.GripStyle = ToolStripGripStyle.Hidden;
            ButtonStrip.ImageScalingSize = new Size(32, 32);
            ButtonStrip.Items.AddRange(new ToolStripItem[] {
            btOpenFile,
            btCancelOpenFile,
            btSaveFile,
            btCancelSaveFile,
            btStandardSaveToES,
            btCancelStandardSaveToES,
            btOpenConnection,
            btOpenConnectionEmpty,
            btSaveToES,
            btCancelSaveToES});
            ButtonStrip.Location = new Point(0, 36);
            ButtonStrip.Name = "ButtonStrip";
            ButtonStrip.RenderMode = ToolStripRenderMode.System;
            ButtonStrip.Size = new Size(805, 56);
            ButtonStrip.TabIndex = 0;
            ButtonStrip.Text = "toolStrip1";
            // 
            // btOpenFile
            // 
            btOpenFile.AutoSize = false;
            btOpenFile.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btOpenFile.ImageTransparentColor = Color.Magenta;
            btOpenFile.Margin = new Padding(6, 1, 0, 2);
            btOpenFile.Name = "btOpenFile";
            btOpenFile.Size = new Size(48, 48);
            btOpenFile.Text = "Open File...";
            btOpenFile.Click += OpenFile_Click;
            // 
            // btCancelOpenFile
            // 
            btCancelOpenFile.AutoSize = false;
            btCancelOpenFile.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btCancelOpenFile.ImageTransparentColor = Color.Magenta;
            btCancelOpenFile.Margin = new Padding(6, 1, 0, 2);
            btCancelOpenFile.Name = "btCancelOpenFile";
            btCancelOpenFile.Size = new Size(48, 48);
            btCancelOpenFile.Text = "toolStripButton3";
            btCancelOpenFile.Click += btCancelOpenFile_Click;
            // 
            // btSaveFile
            // 
            btSaveFile.AutoSize = false;
            btSaveFile.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btSaveFile.ImageTransparentColor = Color.Magenta;
            btSaveFile.Name = "btSaveFile";
            btSaveFile.Size = new Size(48, 48);
            btSaveFile.Text = "toolStripButton2";
            btSaveFile.Click += btSaveFile_Click;
            btSaveFile.EnabledChanged += btSaveFile_EnabledChanged;
            // 
            // btCancelSaveFile
            // 
            btCancelSaveFile.AutoSize = false;
            btCancelSaveFile.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btCancelSaveFile.ImageTransparentColor = Color.Magenta;
            btCancelSaveFile.Name = "btCancelSaveFile";
            btCancelSaveFile.Size = new Size(48, 48);
            btCancelSaveFile.Text = "toolStripButton4";
            btCancelSaveFile.Click += btCancelSaveFile_Click;
            // 
            // btStandardSaveToES
            // 
            btStandardSaveToES.AutoSize = false;
            btStandardSaveToES.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btStandardSaveToES.Enabled = false;
            btStandardSaveToES.ImageTransparentColor = Color.Magenta;
            btStandardSaveToES.Name = "btStandardSaveToES";
            btStandardSaveToES.Size = new Size(48, 48);
            btStandardSaveToES.Text = "Export into original live Exchange Server Mailbox (Ctrl+G)";
            btStandardSaveToES.Click += btStandardSaveToES_Click;
            // 
            // btCancelStandardSaveToES
            // 
            btCancelStandardSaveToES.AutoSize = false;
            btCancelStandardSaveToES.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btCancelStandardSaveToES.Enabled = false;
            btCancelStandardSaveToES.ImageTransparentColor = Color.Magenta;
            btCancelStandardSaveToES.Name = "btCancelStandardSaveToES";
            btCancelStandardSaveToES.Size = new Size(48, 48);
            btCancelStandardSaveToES.Text = "Cancel Exporting into original live Exchange Server Mailbox (Ctrl+Alt+G)";
            btCancelStandardSaveToES.Visible = false;
            btCancelStandardSaveToES.Click += btCancelStandardSaveToES_Click;
            // 
            // btOpenConnection
            // 
            btOpenConnection.AutoSize = false;
            btOpenConnection.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btOpenConnection.ImageTransparentColor = Color.Magenta;
            btOpenConnection.Name = "btOpenConnection";
            btOpenConnection.Size = new Size(48, 48);
            btOpenConnection.Text = "Attach to live Exchange Server Mailbox (Ctrl+T)";
            btOpenConnection.Visible = false;
            btOpenConnection.ButtonClick += btOpenConnection_ButtonClick;
            // 
            // btOpenConnectionEmpty
            // 
            btOpenConnectionEmpty.AutoSize = false;
            btOpenConnectionEmpty.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btOpenConnectionEmpty.Enabled = false;
            btOpenConnectionEmpty.ImageTransparentColor = Color.Magenta;
            btOpenConnectionEmpty.Name = "btOpenConnectionEmpty";
            btOpenConnectionEmpty.Size = new Size(48, 48);
            btOpenConnectionEmpty.Text = "Attach to live Exchange Server Mailbox (Ctrl+T)";
            btOpenConnectionEmpty.Visible = false;
            btOpenConnectionEmpty.Click += btOpenConnectionEmpty_ButtonClick;
            // 
            // btSaveToES
            // 
            btSaveToES.AutoSize = false;
            btSaveToES.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btSaveToES.Enabled = false;
            btSaveToES.ImageTransparentColor = Color.Magenta;
            btSaveToES.Name = "btSaveToES";
            btSaveToES.Size = new Size(48, 48);
            btSaveToES.Text = "Export into live Exchange Server Mailbox. Connect to mailbox to export (Ctrl+E)";
            btSaveToES.Visible = false;
            btSaveToES.Click += btSaveToES_Click;
            // 
            // btCancelSaveToES
            // 
            btCancelSaveToES.AutoSize = false;
            btCancelSaveToES.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btCancelSaveToES.Enabled = false;
            btCancelSaveToES.ImageTransparentColor = Color.Magenta;
            btCancelSaveToES.Name = "btCancelSaveToES";
            btCancelSaveToES.Size = new Size(48, 48);
            btCancelSaveToES.Text = "Cancel Exporting into live Exchange Server (Ctrl+H)";
            btCancelSaveToES.Visible = false;
            btCancelSaveToES.Click += btCancelSaveToES_Click;
            // 
            // ServiceButtons
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = SystemColors.Control;
            Controls.Add(cbSearch);
            Controls.Add(ButtonStrip);
            Controls.Add(bannerPanel);
            Name = "ServiceButtons";
            Size = new Size(805, 93);
            bannerPanel.ResumeLayout(false);
            bannerPanel.PerformLayout();
            ((ISupportInitialize)(productLogo)).EndInit();
            ButtonStrip.ResumeLayout(false);
            ButtonStrip.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// Designer container released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;

        #region ***** Controls *****
        /// <summary>
        /// Application Actions Toolstrip
        /// </summary>
        private ToolStrip ButtonStrip;

        private FolderBrowserDialog SaveFolder;
        #endregion ***** Controls *****

        #endregion

        #endregion ***** SERVICES *****

        /// <summary>
        /// The action buttons come in pairs with their cancel buttons. SetButtonsVisibility keeps
        /// one of each pair visible.
        /// </summary>
        private ToolStripButton btOpenFile;
        private ToolStripButton btSaveFile;
        private ToolStripButton btCancelOpenFile;
        private ToolStripButton btCancelSaveFile;

        /// <summary>
        /// A split button with a drop-down for choosing the connection type. btOpenConnectionEmpty
        /// replaces it when the menu has one entry or none.
        /// </summary>
        private ToolStripSplitButton btOpenConnection;
        private ToolStripButton btSaveToES;
        private ToolStripButton btCancelSaveToES;

        private ToolStripButton btStandardSaveToES;
        private ToolStripButton btCancelStandardSaveToES;

        private ToolStripButton btOpenConnectionEmpty;

        private Panel bannerPanel;

        /// <summary>
        /// Public, so other components can reach the search box directly. Its location is managed
        /// by SetControlsMargin, SetScalingOptions and UpdateControlsPosition.
        /// </summary>
        public UGSearchComboBox cbSearch;
        private Label productName;
        private PictureBox productLogo;
    }
}
