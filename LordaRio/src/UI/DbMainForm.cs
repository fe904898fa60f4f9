  /*
   * Builds and wires up the application's main window: the constructor first measures screen DPI,
   * builds the designer components and decides the license (demo, external, or a key check). If
   * the license is invalid it stops before anything else is set up. Otherwise it creates the
   * UGController that the workspaces, progress dialog and destination tree are registered with,
   * then registers hotkeys, applies settings, colours and fonts, and installs a keyboard hook for
   * the current thread. Later handlers use that controller for tab-removal cleanup and debug
   * menus, and the hook sends keystrokes to the current list control's filter.
   */
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Drawing;
  using System.IO;
  using System.Reflection;
  using System.Threading;
  using System.Windows.Forms;
  using LordaRio.Protection;
  using LordaRio.Resources;
  using LordaRio.ServiceClasses;
  using LordaRio.UI.Common;
  using LordaRio.UI.Controls;
  using LordaRio.UI.UserControls;
  using LordaRio.UI.UserForms;
  using Microsoft.API;
  using static Microsoft.API.Win32;
  using Szotar.WindowsForms;
  using UiCommon.src;

  namespace LordaRio.UI
  {
  public partial class DbMainForm : Form, UserControls.IContainer, IMessageFilter, IAutoUpdateMainForm
  {
  	/// <summary>
  	/// Set only by InitializeLicense; when true the constructor returns early, so such a form has
  	/// no controller, hotkeys, menus or loaded settings.
  	/// </summary>
  	public bool IsLicenseInvalid { get; private set; }
  	/// <summary>
  	/// Reset to ErrNone in the constructor and replaced by the nonzero code from CheckLicense only
  	/// when the key check fails.
  	/// </summary>
  	public KeyErrors LicenseError { get; private set; }
  	private readonly object _syncObjProgressDlg = new object();

  	string _mainWindowCaptionMask = "{0} - Version {1} - {2}";
  	private string _openFileText = "&Open file";
  	private string _openLogFolderText = "O&pen log folder";
  	private string _exitText = "E&xit";

  	private const string DirectInjectionModeStandard = "Standard";
  	private const string DirectInjectionModeAll = "All";

  	private const int MaxSavedConnections = 10;
  	private const string ClearTagString = "clear";

  	/// <summary>
  	/// Assigned only in the constructor after the license passes, so it stays null on a form whose
  	/// license is invalid; sqlDebugInfo_Click checks for that.
  	/// </summary>
  	private readonly UGController _controller;
  	private readonly ServiceClasses.UGHotKeys _hotKeys;
  	private IKey _keyWorker;
  	private LicenseVersion _license;

  	/// <summary>
  	/// Kept in a field so the delegate handed to SetWindowsHookEx stays reachable; a delegate held
  	/// only by native code could be garbage collected while the hook still calls it.
  	/// </summary>
  	private HookProc _keyboardHook;
  	private UserControls.UGTreeControl _searchDialogTree;
  	private SqlInjectionForm _sqlInjectionForm;
  	/// <summary>
  	/// Created on first access through ??= and reused afterwards, bound to the controller that
  	/// exists at that moment.
  	/// </summary>
  	private SqlInjectionForm SqlInjectionForm => _sqlInjectionForm ??= new SqlInjectionForm(_controller);
  	private StandardInjectionForm _frmStandardInjection;
  	private SearchFilesForm _frmSearchFiles;
  	private Icon _bigIcon;
  	private Icon _smallIcon;
  	private Control _ctrlFocusBeforeSplitter;

  	private readonly UGProgressDialog _progressDialog = new UGProgressDialog();
  	private readonly UserControls.UGTreeControl _destinationDialogTree = new UserControls.UGTreeControl();
  	private readonly List<ToolStripMenuItem> _disconnectItemsList = new List<ToolStripMenuItem>();
  	private UGMenuItems _currentCancelOperation;

  	private bool _isSplitPanelMoving;
  	private int _splitDbMouseXPosition;
  	private bool _restartApplicationAfterClose;

  	private int _splitDbDistanceBeforeCollapse = -1;
  	public UGYesNoForm LastShownYesNoForm;
  	private Control _focusedControlBeforeShowSearchForm;

  	private bool _autoUpdateEnable;
  	private bool _openAdminRoleAfterClose;
  	private bool _showUpdaterResultMessageBox;

  	private FormWindowState _previouseFormWindowState;
  	private List<ToolStripMenuItem> _connectedMenuItems = new List<ToolStripMenuItem>();
  	private List<ToolStripMenuItem> _removeMenuItems = new List<ToolStripMenuItem>();
  	private List<ToolStripMenuItem> _selectMenuItems = new List<ToolStripMenuItem>();
  	private List<ToolStripMenuItem> _disconnectMenuItems = new List<ToolStripMenuItem>();
  	private List<ToolStripMenuItem> _refreshMenuItems = new List<ToolStripMenuItem>();

  	private bool _firstShowingConnections = true;

  	#region initialize

  	public DbMainForm()
  	{
  		// GetDpi runs before InitializeComponent so Program.DpiX, DpiY and ScaleFactor are set
  		// before the designer controls are built.
  		StartPosition = FormStartPosition.CenterScreen;

  		//Initialize values of variables which need taking into screen dpi.
  		GetDpi();

  		//Initializing buttons of main form
  		InitializeComponent();
  		AttachEventHandlers();
  		CenterToScreen();

  		mainMenu1.Renderer = new ToolStripAeroRenderer(ToolbarTheme.Toolbar) { IsFlatMenuBar = ProductManager.CheckBooleanResource("Options/FlatMenuBar") };

  		// Initialize search dialog
  		InitializeSearchDialogTree();
  		// As an IMessageFilter, this form now sees messages from the application's message loop
  		// before they reach their target controls.
  		Application.AddMessageFilter(this);

  		Logger.LogCurrentProduct();

  		ProductManager.LogFileDate(Application.ExecutablePath);
  		string dllPath = ProductManager.GetDllName();
  		if (!string.IsNullOrEmpty(dllPath))
  		{
  			ProductManager.LogFileDate(dllPath);
  		}

  		Log(LogType.FileOnly, "[DbMainForm]Creating main form...");

  		// Set before the branch so the demo and external-license paths, which run no key check,
  		// also report no error.
  		LicenseError = KeyErrors.ErrNone;
  		// Three paths: custom mode means External, a demo build means Demo, and anything else goes
  		// through the key check in InitializeLicense.
  		if (!ProductManager.UseCustomLicenseMode)
  		{
  			if (ProductManager.IsDemo)
  			{
  				_license = LicenseVersion.Demo;
  			}
  			else
  			{
  				InitializeLicense();
  			}
  		}
  		else
  		{
  			_license = LicenseVersion.External;
  		}

  		// Everything below, including creating the readonly _controller and _hotKeys, is skipped
  		// when the key check failed.
  		if (IsLicenseInvalid) return;

  		Log(LogType.FileOnly, "Creating controller...");

  		try
  		{
  			_controller = new UGController(this);
  			_controller.License = (int)_license;
  		}
  		catch (Exception dllnfex)
  		{
  			Log(LogType.Exception, string.Format("Error creating controller. {0}; {1}", dllnfex.Message, dllnfex.StackTrace));
  			throw new DllNotFoundException(Errors.ProductDllNotFoundMessage);
  		}

  		InitializeDemoBanner();

  		// Reading Handle here forces the window handle to exist, and the hotkeys are registered
  		// against it.
  		_hotKeys = new ServiceClasses.UGHotKeys(Handle);
  		_hotKeys.InitializeHotKeys();

  		LoadIcon(ProductManager.InternalProductHandle);
  		InitializeStrings();
  		InitializeMenu();

  		// Set workspaces
  		workspaceMain.PageNavigationControl.Visible = false;
  		workspaceMain.PreviewTab.MainFormHandle = Handle;
  		workspaceMain.PreviewSplitter.Panel1Collapsed = true;
  		workspaceMain.BorderStyle = BorderStyle.None;

  		workspaceDestination.PageNavigationControl.Visible = false;
  		workspaceDestination.PreviewTab.MainFormHandle = Handle;
  		workspaceDestination.PreviewSplitter.Panel1Collapsed = true;
  		workspaceDestination.BorderStyle = BorderStyle.None;

  		// The notification panel is opened first so that LoadSettings can restore the saved menu
  		// check state, and the panel is collapsed again only if that item is unchecked.
  		splitMessages.Panel2Collapsed = false;
  		_progressDialog.SetController(_controller);

  		LoadSettings();
  		if (mShowNotificationPanel.Checked == false)
  			splitMessages.Panel2Collapsed = true;

  		CommonUtils.ActiveFormHandle = Handle;
  		_keyboardHook = HookCallback;
  		// A null module handle together with the current thread id makes this a keyboard hook for
  		// the UI thread only, not a system-wide one.
  		SetWindowsHookEx(HookType.WH_KEYBOARD, _keyboardHook, IntPtr.Zero, (int)GetCurrentThreadId());

  		if (Program.IsFileOpenDisabled)
  		{
  			mOpenFile.Enabled = false;
  		}

  		// Starts with no image (-1) and switches to the first image only when the product asks for
  		// the Browse tab icon.
  		tabPageBrowse.ImageIndex = -1;

  		if (ProductManager.ShowBrowseTabIcon)
  		{
  			tabPageBrowse.ImageIndex = 0;
  		}

  		if (ProductManager.ShowBannerPanel)
  		{
  			Size = new Size(1074, 707);
  			serviceButtons1.Height += serviceButtons1.BannerHeight;
  		}

  		LoadDestinationControls();
  		SetServiceButtonsConnectionsMenu();

  		SetColors();
  		SetFontSetting();
  		SetScalingOptions();
  		CalculateFormLocation();
  		InitializeDebugOptions();

  		_controller.InitInjectorLogs();

  		// The RMC key update runs last, once the controller exists, because its background thread
  		// reports failures through _controller.Notify.
  		if (ProductManager.CheckBooleanResource("Options/UseRMCAuthentication"))
  		{
  			UpdateLicenseKeyFromRmc();
  		}

  	}

  	private void InitializeDebugOptions()
  	{
  		// The Debug submenu, with its SQL search and logging entries, is added under Options only
  		// in debug mode.
  		if (!UGStartup.IsDebugMode)
  		{
  			return;
  		}

  		ToolStripMenuItemEx mDebug = new()
  		{
  			Name = "mDebug",
  			Text = "Debug"
  		};

  		ToolStripMenuItemEx mSqlSearchInfo = new()
  		{
  			Name = "mSqlSearchInfo",
  			Text = "SQL Search Info"
  		};
  		mSqlSearchInfo.Click += sqlDebugInfo_Click;

  		ToolStripMenuItemEx mLogInfo = new()
  		{
  			Name = "mLogInfo",
  			Text = "Logging Info"
  		};
  		mLogInfo.Click += mLogInfo_Click;

  		mDebug.DropDown.Items.Add(mSqlSearchInfo);
  		mDebug.DropDown.Items.Add(mLogInfo);

  		mOptions.DropDown.Items.Add(mDebug);
  	}

  	private void UpdateLicenseKeyFromRmc() {
  		// The relative path is resolved against the process's current directory, and a missing
  		// library stops the update with FileNotFoundException.
  		if (!File.Exists("LicenseManager.dll"))
  		{
  			throw new FileNotFoundException(string.Format(Errors.DllNotFoundMessageMask, "LicenseManager.dll"));
  		}

  		var login = ProductManager.ReadResourceDefault("User/Activation/Name", string.Empty);
  		var password = ProductManager.ReadResourceDefault("User/Activation/Password", string.Empty);
  		var currentKey = ProductManager.ReadResourceDefault("User/Activation/Key", string.Empty);
  		// The license manager is loaded by reflection. A PanelsOrlm instance is created and
  		// initialised with the key worker before any key is checked.
  		var assembly = System.Reflection.Assembly.LoadFrom("LicenseManager.dll");
  		var tPanelsOrlm = assembly.GetType("LordaRio.LicenseManager.PanelsOrlm");

  		var panelsOrlm = Activator.CreateInstance(tPanelsOrlm);
  		tPanelsOrlm.GetMethod("Init")
  			.Invoke(panelsOrlm, new object[] { null, _keyWorker, null });

  		// When the configured form title contains this text, only the Init call above is made and
  		// no key renewal is attempted.
  		if (ProductManager.ReadResource("App/FormTitle").Contains("Brightvale"))
  		{
  			return;
  		}
  		// The check runs on a background thread so it does not block the UI and does not keep the
  		// process alive when the form closes.
  		var runner = new Thread(
  			() => {
  				currentKey = _keyWorker.DecryptStringForCurrentMachine(currentKey);
  				// The stored key is decrypted and checked for how many valid days it has left.
  				// With 10 days left the thread returns; with 3 days left it goes on to request a
  				// new key.
  				if (_keyWorker.GetKeyValidityDays(ProductManager.InternalProductHandle, currentKey, ProductManager.GetDateTime()) > 4)
  				{
  					return;
  				}

  				password = _keyWorker.DecryptStringForCurrentMachine(password);

  				tPanelsOrlm.GetMethod("Init").Invoke(panelsOrlm, new object[] { null, _keyWorker, null });
  				var errMessage = string.Empty;
  				// The array is passed to Invoke. If the third parameter is ref or out, reflection
  				// writes its final value back into obj[2], which the failure message below reads.
  				object[] obj = { login, password, errMessage };
  				bool updateKeyFromRmcResult = (bool)tPanelsOrlm.GetMethod("GetAndCheckKeyFromRmc").Invoke(panelsOrlm, obj);

  				if (!updateKeyFromRmcResult)
  				{
  					NotificationMessage notificationMessage = new(
  						NotificationMessage.MessageTypes.Error,
  						ProductManager.ReadResource("App/Strings/LicenseManager/Key/FailedUpdateKey") + obj[2],
  						""
  					);

  					_controller.Notify(UGCommand.AddMessage, notificationMessage);
  				}
  			}
  			) {IsBackground = true};
  		runner.Start();
  	}

  	private void mLogInfo_Click(object sender, EventArgs e)
  	{
  		Logger.ShowDebugForm();
  	}

  	private void sqlDebugInfo_Click(object sender, EventArgs e)
  	{
  		if (_controller == null)
  		{
  			return;
  		}

  		_controller.SqlController.ShowDebugForm();
  	}

  	private void SetFontSetting()
  	{
  		Font = new Font(Font.FontFamily, LordaRio.Resources.Common.FontSize);
  	}

  	private void SetColors()
  	{
  		var backColor = Colors.FormBackColor;
  		BackColor = backColor;
  		MainTabControl.BackColor = backColor;
  		splitPanel.BackColor = backColor;
  		tabPageBrowse.BackColor = Colors.TreeBackColor;
  		tabPageDestination.BackColor = backColor;
  		workspaceDestination.InfoPanel.BackColor = backColor;

  		var menuItemsBackColor = Colors.MenuBarBackColor;
  		SetMenuColor(mainMenu1, menuItemsBackColor);

  		splitMessages.Panel1.BackColor = backColor;
  		ForeColor = Colors.FontColor;
  	}

  	private void SetMenuColor(MenuStrip menu, Color c)
  	{
  		if (menu == null || menu.Items.Count == 0)
  		{
  			return;
  		}

  		menu.BackColor = c;
  		foreach (ToolStripItem item in menu.Items)
  		{
  			// The menu bar itself gets the colour passed in, while every top-level item and its
  			// subitems get Colors.MenuItemsBackColor.
  			SetMenuColor(item, Colors.MenuItemsBackColor);
  		}
  	}

  	private void SetMenuColor(ToolStripItem item, Color c)
  	{
  		if (item == null)
  		{
  			return;
  		}

  		item.BackColor = c;
  		// Recursion stops at items that are not menu items or have no dropdown children; otherwise
  		// the dropdown surface and each child get the same colour.
  		if (!(item is ToolStripMenuItem) || ((ToolStripMenuItem)item).DropDownItems.Count == 0)
  		{
  			return;
  		}

  		((ToolStripMenuItem)item).DropDown.BackColor = c;
  		foreach (ToolStripItem child in ((ToolStripMenuItem)item).DropDownItems)
  		{
  			SetMenuColor(child, c);
  		}
  	}

  	private void AttachEventHandlers()
  	{
  		SizeChanged += MainForm_SizeChanged;
  		MouseWheel += MainForm_MouseWheel;
  		serviceButtons1.ControlVisibilityChanged += serviceButtons1_ControlVisibilityChanged;
  		splitPanel.MouseUp += splitPanel_MouseUp;

  		MainTabControl.TabRemoved += MainTabControl_TabRemoved;
  		_progressDialog.DialogHidden += ProgressDialogOnDialogHidden;
  	}

  	private void ProgressDialogOnDialogHidden(object sender, EventArgs eventArgs)
  	{
  		// Focus goes back to whatever control had it before the progress dialog was shown, if one
  		// was recorded.
  		if (_progressDialog != null && _progressDialog.ControlFocusedBeforeDialog != null)
  		{
  			_progressDialog.ControlFocusedBeforeDialog.Focus();
  		}
  	}

  	private void InitializeSearchDialogTree()
  	{
  		_searchDialogTree = new UserControls.UGTreeControl()
  		{
  			IsSearchInTree = true,
  			Name = "searchDialogTree",
  			IsDialogTree = true,
  			TabStop = false,
  			ControlOwned = ControlOwned.Main
  		};
  		// Reading Handle forces the tree's window to be created before it is added to the form's
  		// controls.
  		var dummy = _searchDialogTree.Handle;

  		Controls.Add(_searchDialogTree);
  	}

  	#endregion initialize

  	private void Log(LogType type, string text)
  	{
  		// Prefixes every message with the form's tag and passes true as the third argument to
  		// Logger.Log.
  		Logger.Log(type, string.Format("[DbMainForm]{0}", text), true);
  	}

  	private void MainForm_SizeChanged(object sender, EventArgs e)
  	{
  		// Keeps the demo banner placed directly under the messages splitter after each resize.
  		demoBanner.Top = splitMessages.Bottom;
  	}

  	private void MainTabControl_TabRemoved(TabPage page)
  	{
  		// Cleans up after a closed tab: its list preview is dropped, any real-time search is
  		// cancelled, both of its notification messages are disabled, and then the workspace is
  		// disposed.
  		if (page == null) return;

  		UGWorkspace workspace = GetWorkspaceFromTabPage(page);
  		if (workspace != null)
  		{
  			UGPreviewTab.RemoveShowListPreviewForWorkspace(workspace.Id);

  			_controller.Notify(UGCommand.CancelRealTimeSearch, workspace.ControlOwned, "");

  			// Message ids are derived from the workspace owner's value. An owner whose value is 2
  			// gives progress id 10002 and loading id int.MinValue + 2.
  			var progressBarId = (NotificationMessage.MessageId)(10000 + (int)workspace.ControlOwned);
  			_controller.Notify(UGCommand.DisableMessage, progressBarId, "");

  			var loadingMessageId = (NotificationMessage.MessageId)(int.MinValue + (int)workspace.ControlOwned);
  			_controller.Notify(UGCommand.DisableMessage, loadingMessageId, "");

  			workspace.Dispose();
  		}
  	}

  	private UGWorkspace GetWorkspaceFromTabPage(TabPage page)
  	{
  		// Only the page's direct children are searched, and the first UGWorkspace found is
  		// returned; null means the page holds none.
  		foreach (Control control in page.Controls)
  		{
  			if (control is UGWorkspace)
  				return (UGWorkspace)control;
  		}
  		return null;
  	}

  	private IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam)
  	{
  		// A negative code must be passed on untouched, as the Win32 hook contract requires.
  		if (code < 0)
  		{
  			return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
  		}

  		// For WH_KEYBOARD, bit 31 of lParam is clear on key-down, so a positive value means a
  		// press. Keys are sent to the list filter only when no top-level menu item is selected and
  		// neither Alt nor Ctrl is held. wParam carries the virtual-key code.
  		if (lParam.ToInt32() > 0 && !MainMenuIsSelected() && !IsKeyPushedDown(Keys.Menu) && !IsKeyPushedDown(Keys.ControlKey))
  		{
  			GetCurrentListControl().OnFilterChanged((Keys)wParam.ToInt32());
  		}

  		return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
  	}

  	private bool MainMenuIsSelected()
  	{
  		foreach (ToolStripItem currentItem in mainMenu1.Items)
  		{
  			if (currentItem.Selected == true)
  				return true;
  		}
  		return false;
  	}

  	#region "Connections"
  	private void LoadDestinationControls()
  	{
  		//Show saved connections pane
  		cbShowConnectionItemList.Image = Images.List;

  		workspaceDestination.TreeControl.FromEs = true;
  		workspaceDestination.TreeControl.NodeTree.FromES = true;
  		workspaceDestination.ListControl.FromEs = true;
  		workspaceDestination.PreviewTab.FromEs = true;

  		workspaceMain.SetControlOwned(ControlOwned.Main);
  		workspaceDestination.SetControlOwned(ControlOwned.Destination);
  		// Reading Handle creates the hidden destination tree's window before it is configured,
  		// added to the Destination tab and registered with the controller.
  		var dummy = _destinationDialogTree.Handle;
  		_destinationDialogTree.Visible = false;
  		_destinationDialogTree.ControlOwned = ControlOwned.Destination;
  		_destinationDialogTree.NodeTree.ControlOwned = ControlOwned.Destination;
  		_destinationDialogTree.FromEs = true;
  		_destinationDialogTree.NodeTree.FromES = true;
  		_destinationDialogTree.IsDialogTree = true;
  		_destinationDialogTree.Name = "SaveToESTreeControl";
  		tabPageDestination.Controls.Add(_destinationDialogTree);
  		_controller.AddControl(_destinationDialogTree);
  		_destinationDialogTree.Notification(UGCommand.SetPublisher, _controller);

  		DestinationTabControl.DisplayDisabled = true;
  		workspaceDestination.TreeSplitter.Panel2Collapsed = true;

  		// Puts the splitter 240 pixels in from the form's right edge: a 1074-pixel-wide form gives
  		// a distance of 834.
  		splitDBs.SplitterDistance = Size.Width - 240;
  		splitDBs.IsSplitterFixed = false;
  		splitPanel.Cursor = Cursors.VSplit;

  		workspaceDestination.InfoPanel.BringToFront();
  		workspaceDestination.PreviewSplitter.SendToBack();

  		workspaceDestination.ListControl.CanDrag = false;
  		workspaceDestination.TreeControl.CanDrop = true;
  		workspaceDestination.TreeControl.CanDrag = false;

  		// Tells the service buttons the current splitter distance so their layout matches it,
  		// before the connection lists are loaded for both injection types.
  		serviceButtons1.Notification(UGCommand.SplitterMoving, SplitDBsSplitterDistance, "");
  		workspaceDestination.TreeSplitter.Panel1.SizeChanged += ESSplitter_Panel1SizeChanged;
  		LoadConnections(InjectionTypes.Both);

  		ChangeShowConnectionButtonLocation(0);
  	}
  	#endregion

  	private void GetDpi()
  	{
  		using (Graphics graphics = CreateGraphics())
  		{
  			// ScaleFactor is DPI relative to 96: at 144 DPI it is 1.5, and at 96 DPI it is 1.
  			Program.DpiX = graphics.DpiX;
  			Program.DpiY = graphics.DpiY;
  			Program.ScaleFactor = Program.DpiX / 96f;
  		}
  	}

  	private void EnableFileReload(bool enable)
  	{
  		// A product that cannot reload hides the Reload item and unregisters its hotkey. The
  		// Enabled flag is still set from the argument in both cases.
  		if (!ProductManager.CanReloadFile)
  		{
  			//Can't reload file, so disabling reload
  			mReloadFile.Available = false;
  			ServiceClasses.UGHotKeys.UnRegisterKey(Handle, 1148);
  		}
  		else
  		{
  			// Product can reload, so showing menu item "Reload"
  			mReloadFile.Available = true;
  		}
  		mReloadFile.Enabled = enable;
  	}

  	private void MainForm_MouseWheel(object sender, MouseEventArgs e)
  	{
  		PerformContextScroll(e.Location, e.Delta);
  	}

  	#region License
  	private bool InitializeLicense()
  	{
  		Log(LogType.FileOnly, "Initializing license...");

  		// The key worker is created here, and UpdateLicenseKeyFromRmc relies on it later; in demo
  		// or external mode this method is not called and _keyWorker stays null.
  		_keyWorker = CommonUtils.GetKeyWorker();

  		_license = ProductManager.GetDllLicenseVersion();

  		DateTime dt = ProductManager.GetDateTime();

  		Log(LogType.FileOnly, _license == LicenseVersion.Demo ? "Dll Version: DEMO" : "Dll Version: RELEASE");

  		int licenseCheck = CheckLicense(dt);
  		if (licenseCheck == 0)
  		{
  			Log(LogType.FileOnly, "License = " + _license);

  			// A keyed license is reloaded with the type the key worker reports, while a demo build
  			// keeps Demo. The constructor ignores the return value and reads IsLicenseInvalid
  			// instead.
  			if (_license != LicenseVersion.Demo)
  			{
  				ReloadLicense((LicenseVersion)_keyWorker.LicenseType);
  			}
  			else
  			{
  				ReloadLicense(_license);
  			}

  			IsLicenseInvalid = false;
  			return true;
  		}

  		// The nonzero result of CheckLicense is a KeyErrors value cast to int, so it converts back
  		// without losing anything.
  		LicenseError = (KeyErrors)licenseCheck;
  		IsLicenseInvalid = true;

  		return false;

  	}

  	private int CheckLicense(DateTime dt)
  	{
  		Log(LogType.FileOnly, "Checking license...");
  		//demo license doesn't have a key, so nothing to check.

  		if (_license != LicenseVersion.Demo)
  		{
  			string output = null;
  			KeyErrors res = _keyWorker.ProductSerialProcessing(dt, ref output, true);

  			if (res != KeyErrors.ErrNone)
  			{
  				Log(LogType.Error, "License check error: " + res);
  				return (int)res;
  			}
  		}
  		Log(LogType.FileOnly, "License check end");
  		return 0;
  	}
  	#endregion

  	#region Main menu
  	private void InitializeMenu()
  	{
  		// Menu strings are set before the items are built, so the items pick up the current text.
  		InitializeMenuStrings();
  		InitializeMenuItems();
  		// The trees' context menus (the folder types of "New folder") are built with the menu.
  		_controller.Notify(UGCommand.ReinitializeMenu, null, "");
  	}
  	#endregion
  }
  }
