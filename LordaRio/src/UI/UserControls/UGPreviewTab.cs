using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AsyncClient;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using Control = System.Windows.Forms.Control;
using FileInfo = AsyncClient.DataTypes.Full.FileInfo;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// The preview pane of a workspace. It asks the engine for the preview of the selected list
    /// item (RequestItemPreview) and shows what arrives through DataPreviewGot: an item whose
    /// view starts with a header table (th name / td value rows) goes into UGItemPreview (header
    /// fields, body, attachments); every other HTML view, and each view of a node preview, gets
    /// its own tab with a plain body.
    /// </summary>
    public class UGPreviewTab : UGContainer
    {
        private static readonly Regex HeaderRegex = new Regex(@"<table class=""header"">(.*?)</table>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex HeaderRowRegex = new Regex(@"<th>(.*?)</th>\s*<td>(.*?)</td>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex TagRegex = new Regex("<[^>]*>");

        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private UGItemPreview _itemPreview;
        private ObjId _pendingItem;
        private ObjId _pendingNode;
        private ObjId _lastNodeId;
        private DataInfo _lastNodeData;

        /// <summary>
        /// Workspaces whose list always shows the item preview (for example SQL script view).
        /// </summary>
        public static Dictionary<int, bool> ShowListPreviewBySearchId = new Dictionary<int, bool>();

        /// <summary>
        /// Set when the tree asks to show a node preview that it would otherwise skip (SQL tables
        /// and searches); cleared when an item preview is asked for.
        /// </summary>
        public static bool ShowTreePreview;

        /// <summary>
        /// Text shown while the items of a node are still on their way.
        /// </summary>
        public static string PendingNodeText
        {
            get { return ProductManager.ReadResource("App/Strings/UGPreviewTab/PendingNodeText"); }
        }

        public UGPreviewTab()
        {
            ContainerName = "UGPreviewTab";
            Controls.Add(_tabs);
        }

        /// <summary>
        /// Handle of the main window.
        /// </summary>
        public IntPtr MainFormHandle { get; set; }

        /// <summary>
        /// True when the pane shows (or waits for) a node preview rather than an item preview.
        /// </summary>
        public bool LastPreviewIsNode { get; private set; }

        /// <summary>
        /// The item preview when the pane shows an item, else null.
        /// </summary>
        public UGItemPreview CurrentItemPreview
        {
            get { return !LastPreviewIsNode && _itemPreview != null && _itemPreview.Parent != null ? _itemPreview : null; }
        }

        public TabControl GetTabControl()
        {
            return _tabs;
        }

        public static void AddShowListPreviewForWorkspace(int workspaceId, bool show)
        {
            ShowListPreviewBySearchId[workspaceId] = show;
        }

        public static void RemoveShowListPreviewForWorkspace(int workspaceId)
        {
            ShowListPreviewBySearchId.Remove(workspaceId);
        }

        /// <summary>
        /// Selects a preview tab by its hot key (1126..1132 are tabs 1..7, 1137, 1146 and 1150 the
        /// 8th to 10th).
        /// </summary>
        public void ActivateTab(int key)
        {
            var keys = new List<int> { 1126, 1127, 1128, 1129, 1130, 1131, 1132, 1137, 1146, 1150 };
            var index = keys.IndexOf(key);
            if (index >= 0 && index < _tabs.TabPages.Count)
            {
                _tabs.SelectedIndex = index;
            }
        }

        public void SaveAllAttachments()
        {
            if (CurrentItemPreview != null)
            {
                CurrentItemPreview.Notification(UGCommand.SaveAllAttachments, null, ControlOwned.ToString());
            }
        }

        public void SaveSelectedAttachments()
        {
            if (CurrentItemPreview != null)
            {
                CurrentItemPreview.Notification(UGCommand.SaveSelectedAttachments, null, ControlOwned.ToString());
            }
        }

        /// <summary>
        /// Re-reads the texts of the pane (the pending text, when shown).
        /// </summary>
        public void InitializeStrings()
        {
            foreach (TabPage page in _tabs.TabPages)
            {
                if (page.Tag as string == "pending")
                {
                    page.Controls[0].Text = PendingNodeText;
                }
            }
        }

        protected override void InitDelegates()
        {
            mPublisher.DataPreviewGot -= OnDataPreviewGot;
            mPublisher.DataPreviewGot += OnDataPreviewGot;
            mPublisher.FilteredWordsGot -= OnFilteredWordsGot;
            mPublisher.FilteredWordsGot += OnFilteredWordsGot;
        }

        /// <summary>
        /// Marks the words found by the item preview's find panel in its header fields and body;
        /// an empty word clears the marks.
        /// </summary>
        private QueryState OnFilteredWordsGot(FindQuery query, HighlightedWords data, string toElement)
        {
            InvokeIfRequired(() =>
            {
                var preview = CurrentItemPreview;
                if (toElement != ControlOwned.ToString() || preview == null || data == null)
                {
                    return;
                }
                var fields = new Dictionary<string, List<string>>
                {
                    { "tSubject", data.FoundInSubject }, { "tFrom", data.FoundInFrom }, { "tToList", data.FoundInTo },
                    { "tCcList", data.FoundInCc }, { "tBccList", data.FoundInBcc }, { "tDateValue", data.FoundInSent }
                };
                foreach (var field in fields)
                {
                    Highlight(preview.Controls.Find(field.Key, true).FirstOrDefault() as RichTextBox, field.Value);
                }
                Highlight(preview._bodyControl as RichTextBox, data.FoundInBody);
            });
            return QueryState.DELEGATION_COMPLETED;
        }

        private static void Highlight(RichTextBox box, List<string> words)
        {
            if (box == null || words == null)
            {
                return;
            }
            box.SelectAll();
            box.SelectionBackColor = box.BackColor;
            box.SelectionColor = box.ForeColor;
            foreach (var word in words.Where(w => !string.IsNullOrEmpty(w)))
            {
                for (var at = box.Text.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0;
                     at = box.Text.IndexOf(word, at + word.Length, StringComparison.OrdinalIgnoreCase))
                {
                    box.Select(at, word.Length);
                    // Mono draws no back colour in a rich text box, so the word is also coloured.
                    box.SelectionBackColor = Color.Yellow;
                    box.SelectionColor = Color.Red;
                }
            }
            box.Select(0, 0);
        }

        private void Log(LogType type, string text)
        {
            Logger.Log(type, string.Format("[UGPreviewTab][{0}]{1}", ControlOwned, text), false);
        }

        public override void Notification(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                if (ControlOwned.ToString() != toElement && !string.IsNullOrEmpty(toElement))
                {
                    return;
                }
                switch (command)
                {
                    case UGCommand.RequestItemPreview:
                        RequestItemPreview((ItemInfo)obj);
                        break;
                    case UGCommand.GettingPreviewNode:
                        _pendingNode = obj as ObjId;
                        LastPreviewIsNode = true;
                        break;
                    case UGCommand.ShowPreview:
                        LastPreviewIsNode = true;
                        InvokeIfRequired(() => ShowNode((DataInfo)obj));
                        break;
                    case UGCommand.SetTreePreview:
                        if (_lastNodeData != null)
                        {
                            LastPreviewIsNode = true;
                            InvokeIfRequired(() => ShowNode(_lastNodeData));
                        }
                        break;
                    case UGCommand.ClearCtrl:
                    case UGCommand.ClearList:
                    case UGCommand.ClosePreview:
                        if (obj == null || obj as string == ContainerName)
                        {
                            InvokeIfRequired(ClearTabs);
                            // Closing also folds the preview panel away, as HideCtrl does.
                            if (command == UGCommand.ClosePreview)
                            {
                                mPublisher.Notify(UGCommand.HideCtrl, ContainerName, ControlOwned.ToString());
                            }
                        }
                        break;
                    case UGCommand.ClearCurrentPreviewId:
                        _pendingItem = null;
                        _pendingNode = null;
                        break;
                    case UGCommand.ShowPreviewLable:
                        InvokeIfRequired(() => ShowText(obj as string));
                        break;
                    case UGCommand.SelectPreviewTabByIndex:
                        InvokeIfRequired(() =>
                        {
                            var index = (int)obj;
                            if (index >= 0 && index < _tabs.TabPages.Count)
                            {
                                _tabs.SelectedIndex = index;
                            }
                        });
                        break;
                    case UGCommand.RefreshRootNodePreview:
                        RefreshRootNodePreview();
                        break;
                    case UGCommand.SaveAttachments:
                        InvokeIfRequired(() => SaveAttachments((List<FileInfo>)obj));
                        break;
                    case UGCommand.OpenAttachment:
                        InvokeIfRequired(() => OpenAttachment((FileInfo)obj));
                        break;
                    case UGCommand.DoDragDropAttachments:
                        InvokeIfRequired(() => DragAttachments((List<FileInfo>)obj));
                        break;
                    default:
                        base.Notification(command, obj, toElement);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "Notification Error: " + command + " " + ex.Message + " " + ex.StackTrace);
            }
        }

        public override object Query(UGCommand command, object obj, string toElement = "")
        {
            if (command == UGCommand.GetLastPreviewIsNode && (ControlOwned.ToString() == toElement || string.IsNullOrEmpty(toElement)))
            {
                return LastPreviewIsNode;
            }
            return null;
        }

        private void RequestItemPreview(ItemInfo item)
        {
            ShowTreePreview = false;
            LastPreviewIsNode = false;
            _pendingItem = item.Description.obj_id;
            InvokeIfRequired(() =>
            {
                if (!Visible)
                {
                    ShowAll();
                }
            });
            mPublisher.GetDataItem(item.Description.obj_id, item.ObjectSource);
        }

        /// <summary>
        /// The root node preview holds the parse results, so it is asked again when they change
        /// while it is shown.
        /// </summary>
        private void RefreshRootNodePreview()
        {
            var root = mPublisher.Request(UGCommand.GetRootNode, null, ControlOwned.ToString()) as UGTreeNode;
            if (root == null || !LastPreviewIsNode || !SameId(_lastNodeId, root.NodeInfo.Description.obj_id))
            {
                return;
            }
            mPublisher.GetDataNode(root.NodeInfo.Description.obj_id, true, false, root.NodeInfo.ObjectSource);
        }

        private QueryState OnDataPreviewGot(ObjId obj, DataInfo data, bool isNode, string toElement)
        {
            try
            {
                if (toElement != ControlOwned.ToString() || data == null)
                {
                    return QueryState.DELEGATION_COMPLETED;
                }
                if (isNode)
                {
                    if (_pendingNode == null || SameId(_pendingNode, obj))
                    {
                        _lastNodeId = obj;
                        LastPreviewIsNode = true;
                        InvokeIfRequired(() => ShowNode(data));
                    }
                }
                else if (_pendingItem != null && SameId(_pendingItem, obj))
                {
                    LastPreviewIsNode = false;
                    InvokeIfRequired(() => ShowItem(data));
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OnDataPreviewGot Error: " + ex.Message + " " + ex.StackTrace);
            }
            return QueryState.DELEGATION_COMPLETED;
        }

        private static bool SameId(ObjId a, ObjId b)
        {
            return a != null && b != null && a.Id == b.Id && a.SubId == b.SubId && a.RootId == b.RootId;
        }

        private void ShowNode(DataInfo data)
        {
            _lastNodeData = data;
            ClearTabs();
            foreach (var view in data.Views.Where(v => v.Type == ViewMode.Html))
            {
                AddTab(view.Caption, CreateBody(view.StringValue));
            }
            ShowPane();
        }

        /// <summary>
        /// Opens the preview panel of the splitter and shows the pane, as ShowCtrl does.
        /// </summary>
        private void ShowPane()
        {
            mPublisher.Notify(UGCommand.ShowCtrl, ContainerName, ControlOwned.ToString());
        }

        private void ShowItem(DataInfo data)
        {
            ClearTabs();
            if (data.Description.DataState == DataState.DS_DATA_GONE && data.Views.Count == 0)
            {
                ShowText(ProductManager.ReadResource("App/Strings/UGPreviewTab/ItemNotFound"));
                ShowPane();
                return;
            }
            var first = true;
            foreach (var view in data.Views.Where(v => v.Type == ViewMode.Html))
            {
                var header = HeaderRegex.Match(view.StringValue ?? string.Empty);
                if (first && header.Success)
                {
                    ShowMessage(view, header, data);
                }
                else
                {
                    AddTab(view.Caption, CreateBody(view.StringValue));
                }
                first = false;
            }
            ShowPane();
        }

        /// <summary>
        /// Fills a new item preview: header fields from the header table, the rest of the view as
        /// the body, and the attachments of the data. UGItemPreview keeps its attachments, so
        /// each message gets its own.
        /// </summary>
        private void ShowMessage(Data view, Match header, DataInfo data)
        {
            _itemPreview = new UGItemPreview(mPublisher, ControlOwned) { Dock = DockStyle.Fill };
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match row in HeaderRowRegex.Matches(header.Groups[1].Value))
            {
                fields[PlainText(row.Groups[1].Value).TrimEnd(':', ' ')] = PlainText(row.Groups[2].Value);
            }
            Func<string, string> field = name => fields.ContainsKey(name) ? fields[name] : string.Empty;
            _itemPreview.CurrentObjId = data.Description.obj_id;
            _itemPreview.SetSubject(field("Subject"));
            _itemPreview.SetFrom(field("From"));
            _itemPreview.SetTo(field("To"));
            _itemPreview.SetCc(field("Cc"));
            _itemPreview.SetBcc(field("Bcc"));
            if (string.IsNullOrEmpty(field("Date")))
            {
                _itemPreview.SetNoneDate();
            }
            else
            {
                _itemPreview.SetDate(field("Date"));
            }
            AddTab(view.Caption, _itemPreview);
            _itemPreview.LoadAttachments(data);
            _itemPreview.AddBodyControl(CreateBody(view.StringValue.Remove(header.Index, header.Length)));
        }

        /// <summary>
        /// Writes the attachments into the folder the user picks, each under its own name.
        /// </summary>
        private void SaveAttachments(List<FileInfo> files)
        {
            if (files == null || files.Count == 0)
            {
                return;
            }
            var folder = new UGFolderBrowser().SelectFolder(Resources.FolderBrowser.DialogTitle, ProductManager.LastSaveDirectory,
                MainFormHandle, Resources.FolderBrowser.SelectDestinationFolder, UGController.PstEncodings.None, true);
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }
            ProductManager.LastSaveDirectory = folder;
            foreach (var file in files)
            {
                UGController.SaveAttachFile(file, Path.Combine(folder, file.Name), mPublisher);
            }
            Log(LogType.Info, "Saved " + files.Count + " attachment(s) to " + folder);
        }

        /// <summary>
        /// Writes the attachment to the temporary folder and opens it with its program.
        /// </summary>
        private void OpenAttachment(FileInfo file)
        {
            var path = Path.Combine(ProductManager.GetTempPath(), file.Name);
            UGController.SaveAttachFile(file, path, mPublisher);
            try
            {
                Process.Start(path);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OpenAttachment Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Drags the attachments out of the item preview as virtual files.
        /// </summary>
        private void DragAttachments(List<FileInfo> files)
        {
            if (CurrentItemPreview == null || files == null || files.Count == 0)
            {
                return;
            }
            var data = new DataObjectEx();
            data.SetFileList(files.Select(f => new DataObjectEx.DragFileInfo(f.Name, f.Body ?? new byte[0])).ToArray());
            Log(LogType.Info, "Dragging " + files.Count + " attachment(s)");
            CurrentItemPreview.AttachmentsGrid.DoDragDrop(data, DragDropEffects.Copy);
        }

        private static string PlainText(string html)
        {
            return WebUtility.HtmlDecode(TagRegex.Replace(html, string.Empty)).Trim();
        }

        /// <summary>
        /// A body control for HTML: the browser, or formatted text where the code takes its plain
        /// path.
        /// </summary>
        private static Control CreateBody(string html)
        {
            if (CommonUtils.CheckServerCoreOs())
            {
                var text = new RichTextBox50W();
                text.AppendHtml(html, SystemColors.WindowText);
                return text;
            }
            return new UGWebBrowser { DocumentText = html ?? string.Empty };
        }

        private void AddTab(string caption, Control content)
        {
            var page = new TabPage(string.IsNullOrEmpty(caption) ? " " : caption) { BackColor = SystemColors.Window };
            content.Dock = DockStyle.Fill;
            page.Controls.Add(content);
            var releaseFocus = KeepFocus();
            _tabs.TabPages.Add(page);
            releaseFocus();
        }

        /// <summary>
        /// Mono's TabControl takes the focus whenever its selected tab changes (the first page
        /// added, the selection cleared): it is kept from it until the action returned is run, so
        /// a control outside the tabs keeps the focus, as on Windows.
        /// </summary>
        private Action KeepFocus()
        {
            UGTabControl.HoldFocus(_tabs, true);
            return () => UGTabControl.HoldFocus(_tabs, false);
        }

        private void ShowText(string text)
        {
            ClearTabs();
            var label = new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            AddTab(" ", label);
            _tabs.TabPages[0].Tag = "pending";
        }

        /// <summary>
        /// Removes the tabs and disposes their controls; the item preview leaves the controller
        /// first.
        /// </summary>
        private void ClearTabs()
        {
            if (_itemPreview != null)
            {
                if (_itemPreview.IBodyControl != null)
                {
                    _itemPreview.RemoveEventHandlers();
                }
                mPublisher.RemoveControls(_itemPreview);
                _itemPreview = null;
            }
            var pages = _tabs.TabPages.Cast<TabPage>().ToList();
            var releaseFocus = KeepFocus();
            // Mono keeps the old selection after Clear and then fails to paint.
            _tabs.SelectedIndex = -1;
            _tabs.TabPages.Clear();
            foreach (var page in pages)
            {
                page.Dispose();
            }
            releaseFocus();
        }
    }
}
