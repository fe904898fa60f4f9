/*
 * Provides a search bar made of a read-only scope label, a single-line query box, a mode toggle
 * and a start/cancel button. It runs in one of two modes, picked each time by
 * UGController.IsSqlDllInited. In keyword mode, the query gets a fixed operator word list and a
 * scope label built from the selected tree nodes. In SQL mode, the query is checked on every
 * change and its autocomplete is filled by SqlController. Commands arrive through Notification,
 * which handles them here and then forwards every one to the inner UGSearchControl; Query answers
 * a few requests itself and hands the rest to that control. The autocomplete object exists only
 * after the publisher raises Initted, and UI updates from other threads are marshalled with Invoke
 * or InvokeIfRequired.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using Microsoft.API;
using Control = System.Windows.Forms.Control;
using TinyPG.Controls;

namespace LordaRio.UI.UserControls
{
	// ReSharper disable LocalizableElement
	public class UGSearchComboBox : UGContainer
	{
		private const int ErrorMessagesDelay = 2000;

		/// <summary>
		/// Inner search control created in the constructor; it receives every command after this
		/// class has handled it, and every query this class does not answer.
		/// </summary>
		private UGSearchControl SearchControl { get; set; }
		/// <summary>
		/// Set and cleared by MouseEnter/MouseLeave on this control and on every child. Moving
		/// between children raises leave then enter, so the flag ends true; it is returned for
		/// GetComboBoxContainsMouse.
		/// </summary>
		private bool _containsMouse;
		/// <summary>
		/// Shows the full scope text, wrapped, over both the query box and the scope box.
		/// </summary>
		private readonly ToolTip _searchCueToolTip = new ToolTip();

		/// <summary>
		/// Names of the selected nodes. Null or empty makes UpdateScope show the "select
		/// folders/mailboxes" prompt; it is reset to empty on file open, reopen and
		/// ClearSearchStructs.
		/// </summary>
		private string _searchInPath = "";
		private bool _entireDb;
		/// <summary>
		/// Holds a SqlAutoComplete in SQL mode or a plain AutoComplete otherwise; it stays null
		/// until InitializeAutoComplete runs.
		/// </summary>
		private TinyPG.Controls.AutoComplete _keywordComplete;
		/// <summary>
		/// Short scope label placed after the prefix by UpdateScope: the first selected path cut to
		/// 20 characters, a mask with a count, the entire-file/db postfix, or the user-defined
		/// text.
		/// </summary>
		private string Scope { get; set; }

		/// <summary>
		/// Set by SetPreventShowSearchFlag; while true, ShowAdvancedSearch returns at once.
		/// </summary>
		private bool _preventShowSearch;

		/// <summary>
		/// First selected node in SQL mode. SetMsrScopeText does nothing while it is null; it is
		/// cleared on open/clear and on a RecordCorruptedSql notify.
		/// </summary>
		private UGTreeNode _sqlSearchNode;

		/// <summary>
		/// True only while SearchFormTextChanged writes the query text, so the SQL text handler
		/// does not send that text back to SearchControl.
		/// </summary>
		private bool _textChangedFromForm;

		public UGSearchComboBox()
		{
			// The designer must build the child controls first; AttachEventHandlers below walks
			// them, and the lines after configure them.
			InitializeComponent();

			bStartSearch.Image = Images.Search.ToBitmap();
			bStartSearch.FlatAppearance.BorderSize = 0;

			tSearchQuery.DetectUrls = false;

			// With AcceptsTab the Tab key goes to the query box instead of moving focus, and
			// TSearchQuery_OnKeyPress then keeps the tab character out of the text.
			tSearchQuery.AcceptsTab = true;
			tSearchQuery.ScrollBars = RichTextBoxScrollBars.None;
			tSearchQuery.Multiline = false;

			SearchControl = new UGSearchControl();

			MouseEnter += UGComboBox_MouseEnter;
			MouseLeave += UGComboBox_MouseLeave;

			AttachEventHandlers(this);

			tSearchScope.Text = UGComboBox.SearchCueText;
			// The scope box is sized to its text so the query box can start right after it;
			// SetScopeText repeats this on each change.
			tSearchScope.Width = TextRenderer.MeasureText(tSearchScope.Text, tSearchScope.Font).Width;
			tSearchScope.TabStop = false;

			// Both text handlers stay attached, but each returns early in the mode it does not
			// serve, so only one acts per change.
			tSearchQuery.TextChanged += tSearchQuery_TextChanged;
			tSearchQuery.TextChanged += tSearchQuery_SqlTextChanged;

			tSearchQuery.KeyPress += TSearchQuery_OnKeyPress;
			tSearchQuery.SelectionChanged += tSearchQuery_SelectionChanged;
			tSearchQuery.SizeChanged += tSearchQuery_SizeChanged;

			tSearchScope.GotFocus += tSearchScope_GotFocus;

			bStartSearchTooltip.SetToolTip(bStartSearch, LordaRio.Resources.UGSearchControl.StartSearchTooltip);

			// An empty menu takes the place of the default text box menu on the read-only scope
			// box.
			tSearchScope.ContextMenuStrip = new ContextMenuStrip();
			tSearchQuery.ContextMenuStrip = UGController.TextBoxMenu;

			tSearchQuery.KeyDown += tSearchQuery_KeyDown;

			SetColors();

			pText.Enter += OnTextBoxEnter;
			Leave += OnLeave;

			// The caret is hidden only when a SQL query tab or related-SQL tab is selected (see
			// HideSearchFieldCaret).
			tSearchQuery.MouseDown +=
				(sender, args) =>
				{
					HideSearchFieldCaret(true);
				};
			tSearchScope.MouseDown +=
				(sender, args) =>
				{
					HideSearchFieldCaret(true);
				};
			tSearchQuery.GotFocus +=
				(sender, args) =>
				{
					HideSearchFieldCaret(true);
				};
			// Enter, Click and scope Click all run OnTextBoxEnter, so it can run more than once
			// per click. The SearchFormVisible check keeps it from opening the search twice.
			tSearchScope.Click += OnTextBoxEnter;
			tSearchQuery.Click += OnTextBoxEnter;
			tSearchQuery.Enter += OnTextBoxEnter;

			// Starts with the mode toggle hidden, so the query box reaches 4 px short of the text
			// panel's right edge.
			ChangeBtOpenSearchFormVisibility(false);

			SetSearchModImage();

			InitializeStrings();
		}

		private void InitializeStrings()
		{
			var tooltip = new ToolTip();
			// The shortcut text is appended literally; SwitchSearchMod is the public method that
			// flips the toggle.
			tooltip.SetToolTip(cbSearchMod, ProductManager.ReadResource("App/Strings/SearchStrings/drsql/SwitchSearchMod") + " (Ctrl+M)");
		}		

		/// <summary>
		/// Refreshes SQL autocomplete as the caret moves, and only in SQL mode. The cast relies on
		/// _keywordComplete having been built as SqlAutoComplete. SuspendEditorSelectionChanged
		/// lets the completer's own edits of the text pass without setting off a refresh.
		/// </summary>
		private void tSearchQuery_SelectionChanged(object sender, EventArgs e)
		{
			if (mPublisher == null)
				return;

			if (!UGController.IsSqlDllInited)
				return;

			if (((SqlAutoComplete)_keywordComplete).SuspendEditorSelectionChanged)
				return;
			
			Logger.Log(LogType.FileOnly, "tSearchQuery.SelectionChanged.SelectionStart=" + tSearchQuery.SelectionStart);
			UpdateSqlAutoComplete();
		}

		protected override void InitDelegates()
		{
			// mPublisher is set through the base class on SetPublisher; autocomplete is built only
			// once the publisher reports Initted.
			mPublisher.Initted += OnControllerInitted;
		}

		private void OnControllerInitted()
		{
			InitializeAutoComplete();
			// Removing before adding keeps exactly one subscription if Initted is raised more than
			// once.
			mPublisher.SqlController.FieldsChanged -= SqlController_FieldsChanged;
			mPublisher.SqlController.FieldsChanged += SqlController_FieldsChanged;
		}

		private void SqlController_FieldsChanged(object sender, EventArgs e)
		{
			UpdateSqlAutoComplete();
		}

		public void SearchFieldFocus()
		{
			tSearchQuery.Focus();
		}

		/// <summary>
		/// On losing focus, strips the trailing colon and releases the "keep open" pin. Neither
		/// happens while the search control is pinned open or the autocomplete list is up, so a
		/// click into that list does not close it.
		/// </summary>
		private void OnLeave(object sender, EventArgs e)
		{
			if (SearchControl.PreventCloseOnLoseFocus)
				return;
			if (_keywordComplete.Visible || _keywordComplete.IsShowing)
				return;
			mPublisher.Notify(UGCommand.SetSearchPreventCloseOnLoseFocus, false);
			SetScopeText(tSearchScope.Text.TrimEnd(new[] { ' ', ':' }));
		}

		/// <summary>
		/// With the flag set, the caret is hidden only in the SQL and related-SQL tabs; without it,
		/// always.
		/// </summary>
		private void HideSearchFieldCaret(bool onlyForSqlAndRelatedData = false)
		{
			if (onlyForSqlAndRelatedData)
			{
				var isEsr = mPublisher.IsRelatedSqlTabSelected();
				var isSql = mPublisher.IsSqlQueryTabSelected();
				if (isEsr || isSql)
				{
					Win32.HideCaret(tSearchQuery.Handle);
				}
			}
			else
			{
				Win32.HideCaret(tSearchQuery.Handle);
			}
		}

		private void OnTextBoxEnter(object sender, EventArgs e)
		{
			// The advanced search opens only if it is not already visible (nor kept from opening).
			// The colon is added to the scope each time, either way. Mono raises Enter before it
			// moves the focus, so the search opens once the box has it, as on Windows.
			if (!SearchControl.SearchFormVisible && !_preventShowSearch)
			{
				BeginInvoke((MethodInvoker)delegate { ShowAdvancedSearch(); });
			}
			AddСolonToScope();
		}

		private void SetColors()
		{
			bStartSearch.BackColor = Colors.ButtonBackColor;
		}

		/// <summary>
		/// Keeps the caret in view after a resize; any exception is logged and not rethrown.
		/// </summary>
		private void tSearchQuery_SizeChanged(object sender, EventArgs e)
		{
			try
			{
				tSearchQuery.ScrollToCaret();
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.ErrorsOnly, "UGCombobox.tSearchQuery_SizeChanged Error: " + ex.Message + " " +
					  ex.StackTrace);
			}
		}

		private void tSearchQuery_KeyDown(object sender, KeyEventArgs e)
		{
			// 13 is Enter and 27 is Escape. Both are ignored while the autocomplete list is
			// visible. Enter also needs the start button enabled, and it starts the search with
			// false.
			if (e.KeyValue == 13 && !_keywordComplete.Visible && !e.Handled && bStartSearch.Enabled)
			{
				SearchControl.StartSearch(false);
				return;
			}
			if (e.KeyValue == 27 && !_keywordComplete.Visible && !e.Handled)
			{
				mPublisher.Notify(UGCommand.HideAdvancedSearch);
				return;
			}
		}

		private void keywordComplete_AutoCompleteShown(object sender, EventArgs e) { }

		/// <summary>
		/// Pins the search control open before the list appears, so focus moving to the list does
		/// not close it (OnLeave also checks the list).
		/// </summary>
		private void keywordComplete_AutoCompleteShowing(object sender, EventArgs e)
		{
			if (mPublisher == null)
				return;
			mPublisher.Notify(UGCommand.SetSearchPreventCloseOnLoseFocus, true);
		}

		/// <summary>
		/// Replaces any earlier completer after unhooking its handlers and events, so a re-init
		/// does not leave two completers on the same box. The SQL word list is left empty because
		/// SqlController fills it through UpdateSqlAutoComplete; keyword mode gets the fixed
		/// operator list.
		/// </summary>
		private void InitializeAutoComplete()
		{
			if (mPublisher == null)
				return;
			if (_keywordComplete != null)
			{
				_keywordComplete.AutoCompleteShowing -= keywordComplete_AutoCompleteShowing;
				_keywordComplete.AutoCompleteShown -= keywordComplete_AutoCompleteShown;
				_keywordComplete.UnsubscribeEvents();
				_keywordComplete = null;
			}
			if (UGController.IsSqlDllInited)
				_keywordComplete = new SqlAutoComplete(tSearchQuery);
			else
				_keywordComplete = new TinyPG.Controls.AutoComplete(tSearchQuery);

			tSearchQuery.AutoCompleteControl = _keywordComplete;
			_keywordComplete.AutoCompleteShowing += keywordComplete_AutoCompleteShowing;
			_keywordComplete.AutoCompleteShown += keywordComplete_AutoCompleteShown;
			_keywordComplete.WordList.Items.Clear();
			if (UGController.IsSqlDllInited)
				return;
			_keywordComplete.WordList.Items.Add("after:");
			_keywordComplete.WordList.Items.Add("before:");
			_keywordComplete.WordList.Items.Add("from:");
			_keywordComplete.WordList.Items.Add("has:attachment");
			_keywordComplete.WordList.Items.Add("body:");
			_keywordComplete.WordList.Items.Add("newer:");
			_keywordComplete.WordList.Items.Add("older:");
			_keywordComplete.WordList.Items.Add("subject:");
			_keywordComplete.WordList.Items.Add("to:");
		}

		/// <summary>
		/// Recursive, so nested children such as tSearchQuery inside pText also update
		/// _containsMouse.
		/// </summary>
		private void AttachEventHandlers(Control parent)
		{
			foreach (Control control in parent.Controls)
			{
				control.MouseEnter += UGComboBox_MouseEnter;
				control.MouseLeave += UGComboBox_MouseLeave;
				AttachEventHandlers(control);
			}
		}

		private void UGComboBox_MouseLeave(object sender, EventArgs e)
		{
			_containsMouse = false;
		}

		private void UGComboBox_MouseEnter(object sender, EventArgs e)
		{
			_containsMouse = true;
		}

		private void tSearchScope_GotFocus(object sender, EventArgs e)
		{
			// The scope box never keeps focus; it is passed straight to the query box.
			tSearchQuery.Focus();
		}

		/// <summary>
		/// Keyword-mode handler. It trims trailing spaces and pushes the text to SearchControl with
		/// _preventQueryChanged set, so any SearchQueryChanged handled meanwhile returns early;
		/// UpdateScope is called directly instead.
		/// </summary>
		private void tSearchQuery_TextChanged(object sender, EventArgs e)
		{
			if (mPublisher == null || UGController.IsSqlDllInited)
				return;

			var text = tSearchQuery.Text.TrimEnd(new[] { ' ' });
			_preventQueryChanged = true;
			SearchControl.QueryStringEsr = text;
			UpdateScope();
			_preventQueryChanged = false;

			// Run again because the colon rule depends on whether the query is empty.
			SetScopeText(tSearchScope.Text);

			// Warns only when "has:attachment" appears as whole words, the OLR DLLs are in use and
			// attachment search is off; in every other case the warning is removed.
			if (Regex.IsMatch(text, @"\b(has:attachment)\b") && UGController.IsOlrDllInited && UGController.UseOlrDlls &&
				 !mPublisher.SearchByAttachmentsEnabled)
			{
				mPublisher.Notify(UGCommand.AddWarningMessageToSearchControl, ProductManager.ReadResource("App/Strings/SearchStrings/Scope/SearchByAttachmentsWarning"));
			}
			else
			{
				mPublisher.Notify(UGCommand.RemoveWarningMessageFromSearchControl);
			}
		}

		/// <summary>
		/// SQL-mode handler. In Simplified mode the text goes to SearchControl (unless the form
		/// wrote it) and is then validated, turning red when invalid. In form mode with the form
		/// open, the text is only forwarded and the colour reset. In form mode with the form
		/// closed, it is only validated.
		/// </summary>
		private void tSearchQuery_SqlTextChanged(object sender, EventArgs e)
		{
			if (mPublisher == null || !UGController.IsSqlDllInited)
			{
				return;
			}

			var isSimpleSearch = UGSearchControl.SqlSearchMode == UGSearchControl.SqlSearchMods.Simplified;
			var searchFormOpened = SearchControl.SearchFormVisible;

			if (isSimpleSearch || searchFormOpened)
			{
				if (!_textChangedFromForm)
				{
					SearchControl.OnSqlTextChanged(tSearchQuery.Text);
				}

				if (UGSearchControl.SqlSearchMode != UGSearchControl.SqlSearchMods.Simplified)
				{
					tSearchQuery.ForeColor = SystemColors.ControlText;
					return;
				}
			}

			var query = tSearchQuery.Text;

			mPublisher.SqlController.UpdateDebugForm(query);

			var isValidQuery = mPublisher.SqlController.IsValidQuery(query);
			if (!isValidQuery)
			{
				tSearchQuery.ForeColor = Color.Red;
				return;
			}
			tSearchQuery.ForeColor = SystemColors.ControlText;
		}

		/// <summary>
		/// Drops the tab character that AcceptsTab would otherwise insert.
		/// </summary>
		private void TSearchQuery_OnKeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == (char)Keys.Tab)
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Skipped while the form is open in form mode. Otherwise it sends the text before the
		/// caret, so "SELECT na|me" sends "SELECT na". Invoke runs it on the UI thread and waits
		/// for it.
		/// </summary>
		private void UpdateSqlAutoComplete()
		{
			if (SearchControl.SearchFormVisible && (UGSearchControl.SqlSearchMode != UGSearchControl.SqlSearchMods.Simplified))
				return;
			MethodInvoker methodInvoker = () =>
				{
					var textToCursor = tSearchQuery.Text.Substring(0, tSearchQuery.SelectionStart);
					mPublisher.SqlController.UpdateSqlAutoComplete((SqlAutoComplete)_keywordComplete, textToCursor);
				};
			Invoke(methodInvoker);
		}

		/// <summary>
		/// Builds the keyword-mode scope. With several nodes and a non-root first node, Scope is
		/// the mask with the first path and the count minus one, so 3 nodes give the first path and
		/// 2. With no nodes, _searchInPath becomes null, so UpdateScope shows the prompt.
		/// </summary>
		private void SetEsrScopeText(List<UGTreeNode> selectedNodes, bool isUserDefined)
		{
			var rootNode = mPublisher.Request(UGCommand.GetRootNode, null, ControlOwned.Main.ToString()) as UGTreeNode;
			_searchInPath = UGEsrSearchControl.GetSelectedNodesNames(selectedNodes, true, UGController.IsEdbDllInited,
				rootNode);
			string scopeText;
			var searchPostfix = UGController.IsEdbDllInited ? UGComboBox.SearchCueEntireDb : UGComboBox.SearchCueEntireFile;
			_entireDb = UGEsrSearchControl.IsEntireFileSelected(selectedNodes, rootNode);
			if (selectedNodes.Count > 1 && selectedNodes[0].Parent != null)
			{
				var firstElement = CommonUtils.TruncatePath(selectedNodes[0].FullPathNoRoot, 20);
				Scope = _entireDb ? searchPostfix : string.Format(UGComboBox.SearchScopeMask, firstElement, (selectedNodes.Count - 1));
				scopeText = string.Format("{0}: {1} {2}", LordaRio.Resources.UGSearchControl.SearchInLabelText, _searchInPath, UGComboBox.SearchHotkey);
			}
			else
			{
				var firstElement = "";
				if (selectedNodes.Count == 0)
				{
					_searchInPath = null;
					Scope = null;
				}
				else
				{
					firstElement = CommonUtils.TruncatePath(selectedNodes[0].FullPathNoRoot, 20);
				}
				Scope = _entireDb ? searchPostfix : firstElement;
				GetScopeText(_searchInPath, false, _entireDb);
				scopeText = string.Format("{0} {1} {2}", LordaRio.Resources.UGSearchControl.SearchInLabelText, _searchInPath, UGComboBox.SearchHotkey);
			}

			// User-defined selections replace whatever Scope was computed above.
			if (isUserDefined)
			{
				Scope = UGComboBox.UserDefinedLocationsText;
			}

			// The scope label is refreshed only when the active page has a workspace.
			var workspace = (UGWorkspace)mPublisher.Request(UGCommand.GetActivePageWorkspace);
			if (workspace != null)
			{
				OnSearchQueryChangedNotify();
			}

			// Adds a newline after the first whitespace that has at least 50 characters before it
			// since the last break, wrapping the tooltip.
			var re = new Regex(@"(.{50}\s)");
			var wrappedPath = re.Replace(scopeText, "$1\n");
			MethodInvoker methodInvoker = () =>
				{
					_searchCueToolTip.SetToolTip(tSearchQuery, wrappedPath);
					_searchCueToolTip.SetToolTip(tSearchScope, wrappedPath);
				};
			this.InvokeIfRequired(methodInvoker);
		}

		/// <summary>
		/// Remembers the first selected node so RefreshScopeText and mode switches can rebuild the
		/// label without a selection; an empty or null list keeps the old node.
		/// </summary>
		private void SetMsrScopeText(List<UGTreeNode> selectedNodes)
		{
			if (selectedNodes == null || selectedNodes.Count == 0)
				return;
			_sqlSearchNode = selectedNodes[0];
			SetMsrScopeText();
		}

		private void SetMsrScopeText()
		{
			if (_sqlSearchNode == null)
				return;

			// Turns off the keyword completer, then shows the node name cut to 20 characters; the
			// query box is editable only in Simplified mode.
			_keywordComplete.Enabled = false;
			var searchIn = ProductManager.ReadResource("App/Strings/SearchStrings/drsql/SearchIn");
			SetScopeText(string.Format(searchIn, CommonUtils.TruncatePath(_sqlSearchNode.NodeInfo.Name, 20)));

			tSearchQuery.ReadOnly = !(UGSearchControl.SqlSearchMode == UGSearchControl.SqlSearchMods.Simplified);
		}


		/// <summary>
		/// Handles the commands below, then always forwards the command to SearchControl, including
		/// SetPublisher, which also goes to the base class.
		/// </summary>
		public override void Notification(UGCommand command, object obj, string toElement)
		{
			switch (command)
			{
				case UGCommand.SetScopeText:
				case UGCommand.SetScopeTextUserDefined:

					if (!ProductManager.CriticalErrorOccured)
					{
						var selectedNodes = (List<UGTreeNode>)obj;
						var isUserDefined = command == UGCommand.SetScopeTextUserDefined;
						if (mPublisher != null)
						{
							if (UGController.IsSqlDllInited)
								SetMsrScopeText(selectedNodes);
							else
								SetEsrScopeText(selectedNodes, isUserDefined);
						}
					}
					break;
				case UGCommand.RefreshScopeText:
					if (UGController.IsSqlDllInited)
					{
						SetMsrScopeText();
					}
					break;
				case UGCommand.ReOpenFile:
				case UGCommand.OpenFile:
				case UGCommand.ClearSearchStructs:
					_searchInPath = "";
					tSearchQuery.Text = "";
					tSearchScope.Text = UGComboBox.SearchCueText;
					_searchCueToolTip.SetToolTip(tSearchQuery, string.Format("{0} {1}", UGComboBox.SearchCueText,
						UGComboBox.SearchHotkey));
					_searchCueToolTip.SetToolTip(tSearchScope, string.Format("{0} {1}", UGComboBox.SearchCueText,
						UGComboBox.SearchHotkey));
					_sqlSearchNode = null;
					break;
				case UGCommand.SetPublisher:
					base.Notification(command, obj, toElement);
					break;
				case UGCommand.SearchQueryChanged:
					OnSearchQueryChangedNotify();
					break;
				case UGCommand.SetSearchControlState:
					{
						var status = (SearchProperties.SearchStatuses)obj;
						MethodInvoker methodInvoker = () =>
						{
								// Completed or Cancelled restores the search image and makes the
								// box editable; any other status shows the cancel image and locks
								// the query.
								if (status == SearchProperties.SearchStatuses.Completed ||
									 status == SearchProperties.SearchStatuses.Cancelled)
								{
									bStartSearch.Image = Images.Search.ToBitmap();
									bStartSearchTooltip.SetToolTip(bStartSearch, LordaRio.Resources.UGSearchControl.StartSearchTooltip);
									tSearchScope.BackColor = SystemColors.Window;
									tSearchQuery.BackColor = SystemColors.Window;
									BackColor = SystemColors.Window;
									tSearchQuery.ReadOnly = false;
								}
								else
								{
									bStartSearch.Image = Images.CancelSearch.ToBitmap();
									bStartSearchTooltip.SetToolTip(bStartSearch, UGComboBox.CancelSearchTooltip);
									tSearchScope.BackColor = SystemColors.ButtonFace;
									tSearchQuery.BackColor = SystemColors.ButtonFace;
									BackColor = SystemColors.ButtonFace;
									tSearchQuery.ReadOnly = true;
								}
						};
						if (InvokeRequired)
						{
							Invoke(methodInvoker);
						}
						else
						{
							methodInvoker.Invoke();
						}

						break;
					}
				case UGCommand.HideAdvancedSearch:
					if (_keywordComplete != null)
					{
						_keywordComplete.Visible = false;
					}
					if (UGController.IsSqlDllInited)
					{
						tSearchQuery.ReadOnly = !(UGSearchControl.SqlSearchMode == UGSearchControl.SqlSearchMods.Simplified);
					}
					break;
				case UGCommand.LoadSearchFields:
					if (!ProductManager.CriticalErrorOccured)
					{
						var findQuery = (FindQuery)obj;
						SearchControl.LoadSearchFields(findQuery);
						// The query text is set only for a non-empty query, and setting it runs
						// the text-changed handlers.
						if (findQuery != null && !findQuery.IsEmptyQuery)
						{
							var searchString = SearchControl.CreateStringFromQuery(findQuery, false);
							tSearchQuery.Text = searchString;
						}
					}
					break;
				case UGCommand.ClearSearchFields:
					tSearchQuery.Text = "";
					var workspace = (UGWorkspace)mPublisher.Request(UGCommand.GetActivePageWorkspace);
					if (workspace != null)
					{
						workspace.SearchQuery = null;
					}
					break;
				case UGCommand.EnableSearch:
					var enable = (bool)obj;
					if (enable)
					{
						Enable();
					}
					else
					{
						Disable();
					}
					break;
				case UGCommand.CriticalError:
					Disable();
					MethodInvoker methodInvokerCritical = () =>
					{
						tSearchScope.Text = "";
						tSearchQuery.Text = "";
					};
					this.InvokeIfRequired(methodInvokerCritical);
					break;
				case UGCommand.SetPreventShowSearchFlag:
					_preventShowSearch = (bool)obj;
					break;
				case UGCommand.SearchFormTextChanged:
					// The flag brackets the assignment because TextChanged runs during it.
					_textChangedFromForm = true;
					tSearchQuery.Text = (string)obj;
					_textChangedFromForm = false;
					break;
				case UGCommand.ShowSpecificAdvancedSearch:
					if (obj != null)
						ShowAdvancedSearch(obj);
					break;
				case UGCommand.DspchNotifyGot:
					var notify = (Notify)obj;
					if (notify.Code == NotifyCode.RecordCorruptedSql)
					{
						_sqlSearchNode = null;
					}
					break;

				case UGCommand.FocusSearchScope:
					tSearchScope.Focus();
					break;
				case UGCommand.UpdateSearchControlText:
					UpdateScope();
					var ctms = (UGTextBoxContextMenu)tSearchQuery.ContextMenuStrip;
					if (ctms != null)
					{
						ctms.InitializeStrings();
					}
					// UpdateSearchControlLabelsText has no case here, so this call only passes it
					// on to SearchControl.
					Notification(UGCommand.UpdateSearchControlLabelsText, null, ControlOwned.ToString());
					break;
				case UGCommand.ShowAdvancedSearchInDefaultLocation:
					var isContext = (bool)obj;
					ShowAdvancedSearch(null, isContext);
					break;
			}
			SearchControl.Notification(command, obj, toElement);
		}

		/// <summary>
		/// Set by tSearchQuery_TextChanged around its push to SearchControl; while true,
		/// OnSearchQueryChangedNotify returns without updating the scope.
		/// </summary>
		private bool _preventQueryChanged;

		private void OnSearchQueryChangedNotify()
		{
			if (_preventQueryChanged)
				return;

			UpdateScope();
		}

		/// <summary>
		/// With no path, shows the select-mailboxes or select-folders prompt. Otherwise it shows
		/// the prefix plus Scope with trailing colons and spaces trimmed, and SetScopeText decides
		/// the colon.
		/// </summary>
		private void UpdateScope()
		{
			if (string.IsNullOrEmpty(_searchInPath))
			{
				SetScopeText(UGController.IsEdbDllInited
					? UGComboBox.SelectMailboxesToSearch
					: UGComboBox.SelectFoldersToSearch);
				return;
			}
			var scopeText = string.Format("{0} {1}", UGComboBox.SearchScopePrefix, Scope);
			SetScopeText(scopeText.TrimEnd(new[] { ':', ' ' }));
		}

		private void SetScopeText(string text)
		{
			// The colon is added only in EDB or OLR mode, and only when the query has text or
			// focus: "Search in Inbox" with query "abc" becomes "Search in Inbox:". The query box
			// then starts at the scope's right edge and ends 4 px before the toggle, or before the
			// panel edge when the toggle is hidden.
			MethodInvoker methodInvoker = () =>
				{
					text = text.TrimEnd(new[] { ' ', ':' });
					var addColon = false;
					if (UGController.IsEdbDllInited || UGController.IsOlrDllInited)
					{
						if (tSearchQuery.Text != string.Empty)
						{
							addColon = true;
						}
						else if (tSearchQuery.Focused)
						{
							addColon = true;
						}
					}
					var newText = string.Format("{0}{1}", text, addColon ? ":" : "");
					if (tSearchScope.Text != newText)
					{
						tSearchScope.Text = newText;
					}
					tSearchScope.Width = TextRenderer.MeasureText(tSearchScope.Text, tSearchScope.Font).Width;
					tSearchQuery.Left = tSearchScope.Right;
					tSearchQuery.Width = (cbSearchMod.Visible ? cbSearchMod.Left : pText.Width) - tSearchQuery.Left - 4;
				};
			this.InvokeIfRequired(methodInvoker);
		}

		/// <summary>
		/// Builds "label[:] path tail". A path over 30 characters keeps its last 30, then drops up
		/// to the first '/' and shows ".../rest"; with no '/', it drops up to the first ';' and
		/// shows "...rest". Those shortened forms leave out the entire-db tail.
		/// </summary>
		private string GetScopeText(string path, bool useColon, bool entireDb)
		{
			string scopeText;
			var entireTail = "";
			if (entireDb && !string.IsNullOrEmpty(tSearchQuery.Text))
			{
				entireTail = UGComboBox.SearchForPostfix;
			}
			if (!string.IsNullOrEmpty(path))
			{
				path = path.TrimEnd(new[] { ' ', ';' });
				scopeText = string.Format("{0}{1} {2} {3}", LordaRio.Resources.UGSearchControl.SearchInLabelText, useColon ? ":" : "", path, entireTail);

				if (path.Length > 30)
				{
					path = path.Substring(path.Length - 30);
					var idx = path.IndexOf('/');
					if (idx != -1)
					{
						path = path.Substring(idx + 1);
						scopeText = string.Format("{0}{1} .../{2}", LordaRio.Resources.UGSearchControl.SearchInLabelText, useColon ? ":" : "", path);
					}
					else
					{
						idx = path.IndexOf(';');
						if (idx != -1)
						{
							path = path.Substring(idx + 1);
						}
						scopeText = string.Format("{0}{1} ...{2}", LordaRio.Resources.UGSearchControl.SearchInLabelText, useColon ? ":" : "", path);
					}
				}

			}
			else
			{
				scopeText = string.Format("{0} {1}", UGController.IsEdbDllInited
					? UGComboBox.SelectMailboxesToSearch
					: UGComboBox.SelectFoldersToSearch, entireTail);
			}
			return scopeText;
		}

		public override object Query(UGCommand command, object obj, string toElement = "")
		{
			// Any exception is logged, and null is returned.
			try
			{
				switch (command)
				{
					case UGCommand.GetSearchControl:
						return SearchControl;
					case UGCommand.GetSearchQueryFocus:
						return ContainsFocus;
					case UGCommand.GetComboBoxContainsMouse:
						return _containsMouse;
					case UGCommand.GetComboBoxWidth:
						return Width;
					case UGCommand.GetComboBoxLocation:
						// Screen point at the text panel's left edge, one pixel above its bottom;
						// ShowAdvancedSearch uses the same point.
						return PointToScreen(new Point(pText.Left, pText.Bottom - 1));
					case UGCommand.GetSearchQuery:
						return tSearchQuery.Text;
					default:
						return SearchControl.Query(command, obj, toElement);
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.ErrorsOnly, "UGComboBox_Query Error: " + command + " " + ex.Message + " " +
					  ex.StackTrace);
			}
			return null;
		}

		/// <summary>
		/// Shows the advanced search at the bottom-left of the text panel. It then pins the search
		/// open and adds the colon; it does nothing while _preventShowSearch is set.
		/// </summary>
		public void ShowAdvancedSearch(object obj = null, bool isContext = false)
		{
			if (_preventShowSearch)
			{
				return;
			}
			var pos = PointToScreen(new Point(pText.Left, pText.Bottom - 1));
			var size = new Size(-1, -1);

			mPublisher.Notify(UGCommand.ShowAdvancedSearch, new AdvancedSearchShowProps(pos, size, isContext, obj));

			mPublisher.Notify(UGCommand.SetSearchPreventCloseOnLoseFocus, true);
			AddСolonToScope();
		}

		/// <summary>
		/// Keyword mode only. It leaves exactly one ": " suffix: "Search in Inbox:" and "Search in
		/// Inbox" both become "Search in Inbox: ".
		/// </summary>
		private void AddСolonToScope()
		{
			if (!UGController.IsSqlDllInited)
			{
				tSearchScope.Text = tSearchScope.Text.TrimEnd(new[] { ':', ' ' }) + ": ";
			}
		}

		private void bStartSearch_Click(object sender, EventArgs e)
		{
			SearchControl.StartSearch(false);
		}

		public void Clear()
		{
			SearchControl.ClearSearchFields(true);
			tSearchQuery.Text = string.Empty;
			tSearchScope.Text = ProductManager.ReadResource("App/Strings/SearchStrings/SearchCue");
		}

		/// <summary>
		/// Disable and Enable run on the UI thread, waiting for it when called from another thread.
		/// </summary>
		public void Disable()
		{
			MethodInvoker methodInvoker = () =>
			{
				Enabled = false;
				tSearchScope.Enabled = false;
				tSearchQuery.Enabled = false;
				tSearchScope.BackColor = SystemColors.ButtonFace;
				tSearchQuery.BackColor = SystemColors.ButtonFace;
				BackColor = SystemColors.ButtonFace;
			};
			if (InvokeRequired)
				Invoke(methodInvoker);
			else
				methodInvoker.Invoke();
		}

		public void Enable()
		{
			MethodInvoker methodInvoker = () =>
				{
					Enabled = true;
					tSearchScope.Enabled = true;
					tSearchQuery.Enabled = true;
					tSearchScope.BackColor = Colors.TextBoxBackColor;
					tSearchQuery.BackColor = Colors.TextBoxBackColor;
					BackColor = Colors.TextBoxBackColor;
				};
			if (InvokeRequired)
				Invoke(methodInvoker);
			else
				methodInvoker.Invoke();
		}

		public void SetScalingOptions()
		{
			// Makes the button a square as tall as the text panel and aligns it right; the panel
			// overlaps it by 1 px.
			bStartSearch.Size = new Size(pText.Height, pText.Height);
			bStartSearch.Left = Width - bStartSearch.Width;
			pText.Width = Width - bStartSearch.Width + 1;
		}

		/// <summary>
		/// SQL mode only. It hides the advanced search, flips the static mode shared by every
		/// instance, clears the query, and rebuilds the label and image for the new mode; errors
		/// are logged.
		/// </summary>
		private void cbSearchMod_CheckedChanged(object sender, EventArgs e)
		{
			try
			{
				if (UGController.IsSqlDllInited)
				{
					mPublisher.Notify(UGCommand.HideAdvancedSearch);
					UGSearchControl.SqlSearchMode = UGSearchControl.SqlSearchMode == UGSearchControl.SqlSearchMods.Simplified ? UGSearchControl.SqlSearchMods.SearchForm : UGSearchControl.SqlSearchMods.Simplified;
					tSearchQuery.Text = "";
					SetMsrScopeText();
					SetSearchModImage();
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.ErrorsOnly, "UGSearchComboBox cbSearchMod_CheckedChanged Error:" + ex.Message + " " + ex.StackTrace);
			}
		}

		public void SwitchSearchMod()
		{
			// Setting Checked raises CheckedChanged, so this takes the same path as a click on the
			// toggle.
			if (cbSearchMod.Visible && Enabled && cbSearchMod.Enabled)
			{
				cbSearchMod.Checked = !cbSearchMod.Checked;
			}
		}

		private void SetSearchModImage()
		{
			try
			{
				cbSearchMod.Image = (UGSearchControl.SqlSearchMode == UGSearchControl.SqlSearchMods.Simplified) ? Images.SqlOn.ToBitmap() : Images.SqlOff.ToBitmap();
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.ErrorsOnly, "UGSearchComboBox SetSearchModImage Error:" + ex.Message + " " + ex.StackTrace);
			}
		}

		/// <summary>
		/// Uses the same width rule as SetScopeText, so the query box ends 4 px before the toggle
		/// or the panel edge.
		/// </summary>
		private void ChangeBtOpenSearchFormVisibility(bool state)
		{
			cbSearchMod.Visible = state;
			tSearchQuery.Width = (state ? cbSearchMod.Left : pText.Width) - tSearchQuery.Left - 4;
		}

		/// <summary>
		/// A CheckBox raises Click after it has toggled Checked, so this reopens the advanced
		/// search once CheckedChanged has hidden it and switched the mode.
		/// </summary>
		private void cbSearchMod_Click(object sender, EventArgs e)
		{
			try
			{
				if (UGController.IsSqlDllInited)
				{
					tSearchQuery.Focus();
					ShowAdvancedSearch();
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.ErrorsOnly, "UGSearchComboBox cbSearchMod_Click Error:" + ex.Message + " " + ex.StackTrace);
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			// Draws a 1 px grey border around the area being repainted.
			Pen p = new Pen(Color.FromArgb(180, 180, 180), 1f);
			Rectangle clipBorder = new Rectangle(e.ClipRectangle.X, e.ClipRectangle.Y, e.ClipRectangle.Width - 1, e.ClipRectangle.Height - 1);
			e.Graphics.DrawRectangle(p, clipBorder);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			// The designer container owns bStartSearchTooltip, which is disposed with it.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.bStartSearchTooltip = new System.Windows.Forms.ToolTip(this.components);
			this.pText = new System.Windows.Forms.Panel();
			this.cbSearchMod = new System.Windows.Forms.CheckBox();
			this.tSearchScope = new System.Windows.Forms.TextBox();
			this.tSearchQuery = new LordaRio.UI.Controls.RichTextBoxPlain();
			this.pStartButtonPanel = new System.Windows.Forms.Panel();
			this.bStartSearch = new System.Windows.Forms.Button();
			this.pText.SuspendLayout();
			this.pStartButtonPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// pText
			// 
			this.pText.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right;
			this.pText.BackColor = System.Drawing.Color.Transparent;
			this.pText.Controls.Add(this.cbSearchMod);
			this.pText.Controls.Add(this.tSearchScope);
			this.pText.Controls.Add(this.tSearchQuery);
			this.pText.ForeColor = System.Drawing.SystemColors.ControlText;
			this.pText.Location = new System.Drawing.Point(0, 0);
			this.pText.Name = "pText";
			this.pText.Size = new System.Drawing.Size(426, 28);
			this.pText.TabIndex = 3;
			// 
			// cbSearchMod
			// 
			this.cbSearchMod.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right; 
            this.cbSearchMod.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbSearchMod.FlatAppearance.BorderSize = 0;
			this.cbSearchMod.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cbSearchMod.Location = new System.Drawing.Point(392, 2);
			this.cbSearchMod.Name = "cbSearchMod";
			this.cbSearchMod.Size = new System.Drawing.Size(30, 20);
			this.cbSearchMod.TabIndex = 6;
			this.cbSearchMod.UseVisualStyleBackColor = true;
			this.cbSearchMod.CheckedChanged += new System.EventHandler(this.cbSearchMod_CheckedChanged);
			this.cbSearchMod.Click += new System.EventHandler(this.cbSearchMod_Click);
			// 
			// tSearchScope
			// 
			this.tSearchScope.BackColor = System.Drawing.SystemColors.Window;
			this.tSearchScope.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.tSearchScope.ForeColor = System.Drawing.SystemColors.GrayText;
			this.tSearchScope.Location = new System.Drawing.Point(3, 6);
			this.tSearchScope.Name = "tSearchScope";
			this.tSearchScope.ReadOnly = true;
			this.tSearchScope.Size = new System.Drawing.Size(126, 13);
			this.tSearchScope.TabIndex = 5;
			this.tSearchScope.Text = "Seach in";
			// 
			// tSearchQuery
			// 
			this.tSearchQuery.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right; 
            this.tSearchQuery.AutoCompleteControl = null;

			this.tSearchQuery.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.tSearchQuery.Location = new System.Drawing.Point(135, 6);
			this.tSearchQuery.Name = "tSearchQuery";
			this.tSearchQuery.Size = new System.Drawing.Size(254, 13);
			this.tSearchQuery.TabIndex = 4;
			this.tSearchQuery.Text = "";
			// 
			// pStartButtonPanel
			// 
			this.pStartButtonPanel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right;
			this.pStartButtonPanel.BackColor = System.Drawing.Color.Transparent;
			this.pStartButtonPanel.Controls.Add(this.bStartSearch);
			this.pStartButtonPanel.Location = new System.Drawing.Point(426, 0);
			this.pStartButtonPanel.Name = "pStartButtonPanel";
			this.pStartButtonPanel.Padding = new System.Windows.Forms.Padding(1);
			this.pStartButtonPanel.Size = new System.Drawing.Size(30, 28);
			this.pStartButtonPanel.TabIndex = 4;
			// 
			// bStartSearch
			// 
			this.bStartSearch.Dock = System.Windows.Forms.DockStyle.Fill;
			this.bStartSearch.FlatAppearance.BorderColor = System.Drawing.Color.DimGray;
			this.bStartSearch.FlatAppearance.BorderSize = 0;
			this.bStartSearch.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bStartSearch.ImageIndex = 0;
			this.bStartSearch.Location = new System.Drawing.Point(1, 1);
			this.bStartSearch.Name = "bStartSearch";
			this.bStartSearch.Size = new System.Drawing.Size(28, 26);
			this.bStartSearch.TabIndex = 2;
			this.bStartSearch.UseVisualStyleBackColor = true;
			this.bStartSearch.Click += new System.EventHandler(this.bStartSearch_Click);
			// 
			// UGSearchComboBox
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.Controls.Add(this.pStartButtonPanel);
			this.Controls.Add(this.pText);
			this.Name = "UGSearchComboBox";
			this.Size = new System.Drawing.Size(456, 28);
			this.pText.ResumeLayout(false);
			this.pText.PerformLayout();
			this.pStartButtonPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion

		private ToolTip bStartSearchTooltip;
		private Panel pText;
		/// <summary>
		/// Query editor; InitializeAutoComplete sets its AutoCompleteControl.
		/// </summary>
		private RichTextBoxPlain tSearchQuery;
		private TextBox tSearchScope;
		/// <summary>
		/// Mode toggle between Simplified and SearchForm in SQL mode; it is shown as a button and
		/// starts hidden.
		/// </summary>
		private CheckBox cbSearchMod;
		private Panel pStartButtonPanel;
		private Button bStartSearch;
		#endregion
	}
	// ReSharper restore LocalizableElement
}
