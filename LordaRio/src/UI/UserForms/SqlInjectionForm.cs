/*
 * Runs the dialog that exports the selected objects of a source tree into a chosen destination
 * database on a live SQL Server. Initialize walks the selected part of the source tree and asks
 * the controller for any missing sub-layers and creation scripts. The controller's NodesGot and
 * GotCreationScript callbacks re-enter CheckAllDataRequested and OnGotCreationScript until every
 * node and script is present. InitializeInjectionMode then works out a target name and a status
 * for each grid row on a background thread, and sends grid updates back through Invoke. Edited
 * names are checked against the destination and against the other rows, _currentState drives the
 * Start button and the info link, and Start hands the rows that are not in error to
 * SqlInjectionController.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using AsyncClient;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using injector.sqlwrapper;
using Control = System.Windows.Forms.Control;

namespace LordaRio.UI.UserForms
{
    public partial class SqlInjectionForm : Form
    {
        #region Variables

        /// <summary>
        /// Overall readiness of the dialog, shown by the info label and used to enable Start. No is
        /// only the starting value of _previousLabelState, so the first SetLableText call is never
        /// skipped.
        /// </summary>
        private enum StateTypes
        {
            No,
            LoadingObjects,
            AllNamesValid,
            HaveInvalidNames,
            NoObjects
        }

        /// <summary>
        /// Export mode that row names were last computed for. None means no computation has
        /// happened yet, so resetting to None forces InitializeInjectionMode to recompute for
        /// whichever radio button is checked.
        /// </summary>
        private enum InjectionModes
        {
            None,
            Original,
            Separated,
            SchemeOnly
        }

        /// <summary>
        /// Recomputed by SetCurrentState. SetButtonStartState, SetLableText and lInfo_LinkClicked
        /// all read it.
        /// </summary>
        private StateTypes _currentState = StateTypes.LoadingObjects;
        /// <summary>
        /// State last written to the info label, so SetLableText rewrites the label only when the
        /// state actually changes.
        /// </summary>
        private StateTypes _previousLabelState = StateTypes.No;
        private readonly UGController _controller;
        /// <summary>
        /// Destination database nodes in the same order as the items in cmbDestination, so a combo
        /// index maps directly to a node.
        /// </summary>
        private List<UGTreeNode> _destinationDatabases;
        private UGTreeNode _sourceRootNode;
        private TreeNodeCollection _destinationsNodes;
        /// <summary>
        /// Selected table and search nodes. Together with _objectsList this decides row order:
        /// tables come first.
        /// </summary>
        private List<UGTreeNode> _tablesList = new List<UGTreeNode>();
        private List<UGTreeNode> _objectsList = new List<UGTreeNode>();
        /// <summary>
        /// Selected non-object nodes that have no children. They are passed to StartSqlInjection
        /// only when the unselect checkbox is checked.
        /// </summary>
        private List<UGTreeNode> _emptyNodesList = new List<UGTreeNode>();
        private InjectionModes _selectedMode = InjectionModes.None;
        /// <summary>
        /// Set while code writes row values, so that dgvTables_CellValueChanged and
        /// Value_TextChanged do not treat those writes as user edits and validate them again.
        /// </summary>
        private bool _skipValueChangeEvent;
        /// <summary>
        /// Set while InitializeDestinationDatabases rebuilds the combo, so the selection handler
        /// does not recompute names against a half-built list.
        /// </summary>
        private bool _skipDestinationIndexChangeEvent;
        /// <summary>
        /// Mirrors the last EnableControls call. EnableControls uses it to skip redundant calls,
        /// and SetCurrentState reports LoadingObjects while it is false.
        /// </summary>
        private bool _controlsEnabled = true;
        /// <summary>
        /// Makes sure the row list is built only once per Initialize call, even though
        /// CheckAllDataRequested runs again on each NodesGot callback.
        /// </summary>
        private bool _controlsLoaded;

        /// <summary>
        /// Info label texts. A {0} placeholder is replaced with the matching link word, and
        /// FormLinkLableText turns that word into the clickable part. InitializeStrings replaces
        /// all of them from resources.
        /// </summary>
        private string _loadingObjects = "Loading objects to export.";
        private string _allNamesValid = "Object names are valid. Click '{0}' to begin export.";
        private string _haveInvalidNames = "Some objects have invalid names. Please modify their names or {0}.";
        private string _noObjects = "No objects to export. {0}.";
        private string _allNamesValidLink = "Start";
        private string _haveInvalidNamesLink = "remove these objects";
        private string _noObjectsLink = "Reload selected objects";

        /// <summary>
        /// Builds a new list on each read: tables first, then other objects. Changing the result
        /// does not touch the backing lists. LoadTablesAndObjects creates rows in this order.
        /// </summary>
        private List<UGTreeNode> AllObjectsList
        {
            get
            {
                var list = new List<UGTreeNode>();
                list.AddRange(_tablesList);
                list.AddRange(_objectsList);
                return list;
            }
        }

        /// <summary>
        /// Uses the combo index as an index into _destinationDatabases. This needs a selection,
        /// because an index of -1 would throw.
        /// </summary>
        private UGTreeNode SelectedDestinationDatabaseNode => _destinationDatabases[cmbDestination.SelectedIndex];

        private ObjId SelectedDestinationDatabase => _destinationDatabases[cmbDestination.SelectedIndex].NodeInfo.Description.obj_id;

        #endregion
        #region Constructors

        /// <summary>
        /// Builds the form once. Initialize is then called each time the dialog is prepared, and
        /// the controller events stay subscribed for the life of the form.
        /// </summary>
        public SqlInjectionForm(UGController controller)
        {
            // Keeps value-change handlers quiet while the designer and string setup assign values.
            _skipValueChangeEvent = true;
            InitializeComponent();
            InitializeStrings();

            // Borrows the icon of the first open form so the dialog matches the main window.
            if (Application.OpenForms.Count > 0)
            {
                Icon = Application.OpenForms[0].Icon;
            }

            _controller = controller;
            // NodesGot and GotCreationScript are how asynchronous node loads and script requests
            // come back to this form.
            _controller.NodesGot += OnGetNodes;
            _controller.GotCreationScript += OnGotCreationScript;
            // Rows are handled as CustomDataGridViewRow in every handler. The template keeps any
            // row the grid creates itself of that type.
            dgvTables.RowTemplate = new CustomDataGridViewRow();
            colStatus.DefaultCellStyle.NullValue = null;
            SetFormSize();
            _skipValueChangeEvent = false;
            // _previousLabelState is still No here, so this always writes the loading text.
            SetLableText();
        }

        #endregion
        #region Form Strings

        /// <summary>
        /// Tags each message with the form name before passing it to the shared Logger.
        /// </summary>
        private void Log(LogType type, string text)
        {
            Logger.Log(type, $@"[SqlInjectionForm]{text}", true);
        }

        private void InitializeStrings()
        {
            Text = GetString("Caption");
            lDestination.Text = GetString("DestinationDatabase");
            rbToOriginal.Text = GetString("ExportToOriginal");
            rbToSeparated.Text = GetString("ExportToSeparated");
            rbSchemeOnly.Text = GetString("SchemeOnly");
            colTableName.HeaderText = GetString("SourceTableNameColumn");
            colTableNewName.HeaderText = GetString("ExportToColumn");
            colStatus.HeaderText = GetString("StatusColumn");
            colRemove.HeaderText = GetString("RemoveColumn");
            // The same text goes to the button and to the link word of the all-valid message, so
            // the label names the button it will click.
            btStart.Text = _allNamesValidLink = GetString("Start");
            btCancel.Text = GetString("Cancel");

            // These texts are static members of CustomDataGridViewRow, so they are shared by every
            // row in the grid.
            CustomDataGridViewRow.SourceTableFoundText = GetString("SourceTableFound");
            CustomDataGridViewRow.TableWillBeCreatedText = GetString("TableWillBeCreated");
            CustomDataGridViewRow.TableExistsText = GetString("TableExists");
            CustomDataGridViewRow.InvalidTableNameText = GetString("InvalidTableName");
            CustomDataGridViewRow.HasSameNameTableText = GetString("TableNameAlreadyDefined");
            CustomDataGridViewRow.ObjectExistsText = GetString("ObjectExists");
            CustomDataGridViewRow.ObjectWillBeCreatedText = GetString("ObjectWillBeCreated");
            CustomDataGridViewRow.InvalidObjectNameText = GetString("InvalidObjectName");
            CustomDataGridViewRow.HasSameNameObjectText = GetString("ObjectNameAlreadyDefined");
            CustomDataGridViewRow.RemoveText = GetString("RemoveRow");
            cbUnselectExported.Text = GetString("UnselectSuccessfullyExportedItems");

            _loadingObjects = GetString("LoadingObjects");
            _allNamesValid = GetString("ObjectNamesValid");
            _haveInvalidNames = GetString("HaveInvalidNames");
            _noObjects = GetString("NoObjectsToExport");
            _haveInvalidNamesLink = GetString("RemoveObjects");
            _noObjectsLink = GetString("ReloadObjects");
        }

        /// <summary>
        /// Reads a localized string from the product resources under the folder for this form.
        /// </summary>
        private string GetString(string path)
        {
            return ProductManager.ReadResource($@"App/Strings/SqlInjectionForm/{path}");
        }

        #endregion
        #region Initialize

        /// <summary>
        /// Prepares the dialog for a new export. It resets the mode and loading flags, disables
        /// controls, rebuilds the destination list, and starts or finishes collecting the selected
        /// objects.
        /// </summary>
        public void Initialize(UGTreeNode sourceRootNode, TreeNodeCollection destinationsNodes)
        {
            // The checks below reach the form from worker threads; under Mono a closed dialog has
            // lost its window, so it gets a new one before it is shown again.
            if (!IsHandleCreated)
            {
                CreateHandle();
            }
            // Cleared so CheckAllDataRequested rebuilds the rows for this source tree.
            _controlsLoaded = false;
            _selectedMode = InjectionModes.None;
            // Forced to true first so that EnableControls(false), which returns early when the
            // state is unchanged, really disables the controls and shows the loading state.
            _controlsEnabled = true;
            EnableControls(false);
            _sourceRootNode = sourceRootNode;
            _destinationsNodes = destinationsNodes;
            // Must run before CheckAllDataRequested, because name computation reads the selected
            // destination.
            InitializeDestinationDatabases(_destinationsNodes);
            CheckAllDataRequested();
            InitializeUnselectCheckbox();
        }

        /// <summary>
        /// Fills the destination combo with every database node whose ObjectSource is osSource,
        /// under each type node. It keeps the previous choice when a node with the same obj_id is
        /// still present, and otherwise selects the first entry.
        /// </summary>
        private void InitializeDestinationDatabases(TreeNodeCollection destinationsNodes)
        {
            _skipDestinationIndexChangeEvent = true;
            ObjId previousSelectedDestination = null;

            // Only a combo that already has items has a selection worth carrying over. On the
            // first call it is empty.
            if (cmbDestination.Items.Count > 0)
            {
                previousSelectedDestination = SelectedDestinationDatabase;
            }

            _destinationDatabases = new List<UGTreeNode>();
            cmbDestination.Items.Clear();

            foreach (UGTreeNode databasesTypeNode in destinationsNodes)
            {
                foreach (UGTreeNode databaseNode in databasesTypeNode.Nodes)
                {
                    if (databaseNode.NodeInfo.ObjectSource == ObjectSourcesTypes.osSource)
                    {
                        _destinationDatabases.Add(databaseNode);
                        // Shown as type name, backslash, database name, for example "TypeA\Db1".
                        cmbDestination.Items.Add($@"{databasesTypeNode.NodeInfo.Name}\{databaseNode.NodeInfo.Name}");
                    }
                }
            }

            bool databaseFounded = false;

            if (previousSelectedDestination != null)
            {
                for (int i = 0; i < _destinationDatabases.Count; i++)
                {
                    // Matches by obj_id rather than by index, because the new list can be in a
                    // different order or have a different length.
                    if (_destinationDatabases[i].NodeInfo.Description.obj_id == previousSelectedDestination)
                    {
                        databaseFounded = true;
                        cmbDestination.SelectedIndex = i;
                        break;
                    }
                }
            }

            if (!databaseFounded)
            {
                cmbDestination.SelectedIndex = 0;
            }

            _skipDestinationIndexChangeEvent = false;
        }

        /// <summary>
        /// Starts new object lists, marks the rows as loaded, collects the selected nodes from the
        /// source root, and fills the grid.
        /// </summary>
        private void InitializeObjects()
        {
            _tablesList = new List<UGTreeNode>();
            _objectsList = new List<UGTreeNode>();
            _emptyNodesList = new List<UGTreeNode>();
            _controlsLoaded = true;
            InitializeObjects(_sourceRootNode);
            LoadTablesAndObjects();
        }

        /// <summary>
        /// Walks only into nodes whose state is Selected or SelectedInherited, so unselected
        /// branches are skipped whole. Object nodes become rows, and selected leaf containers are
        /// remembered in _emptyNodesList.
        /// </summary>
        private void InitializeObjects(UGTreeNode objectNode)
        {
            if (objectNode.StateImageIndex == (int) ObjectState.Selected ||
                objectNode.StateImageIndex == (int) ObjectState.SelectedInherited)
            {
                if (NodeIsObject(objectNode))
                {
                    // && binds tighter than ||. A node is taken when it is Selected itself, or
                    // when it is SelectedInherited and its StateBeforeUnknown was Selected.
                    if (objectNode.StateImageIndex == (int) ObjectState.Selected ||
                        objectNode.StateImageIndex == (int) ObjectState.SelectedInherited &&
                        objectNode.StateBeforeUnknown == (int) ObjectState.Selected)
                    {
                        // Tables and searches share one list, because both are checked and named
                        // as tables.
                        if (UGTree.NodeIsTable(objectNode) || UGTree.NodeIsSearch(objectNode))
                        {
                            AddTableNode(objectNode);
                        }
                        else
                        {
                            AddObjectNode(objectNode);
                        }
                    }
                }
                else if (objectNode.StateImageIndex == (int) ObjectState.Selected && objectNode.Nodes.Count == 0)
                {
                    _emptyNodesList.Add(objectNode);
                }

                foreach (UGTreeNode childNode in objectNode.Nodes)
                {
                    InitializeObjects(childNode);
                }
            }
        }

        /// <summary>
        /// True for every node type except the three container types: server, database and tables
        /// with shortcuts or max values.
        /// </summary>
        private bool NodeIsObject(UGTreeNode node)
        {
            if (node.NodeInfo.Description.obj_id.Type != (uint) ObjType.ot_ServerWithShortcuts &&
                node.NodeInfo.Description.obj_id.Type != (uint) ObjType.ot_DBWithShortcuts &&
                node.NodeInfo.Description.obj_id.Type != (uint) ObjType.ot_TablesWithMaxValues)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Finds the grid row whose node is the source table of the given search row, matched by
        /// obj_id. It returns null when that table is not among the rows.
        /// </summary>
        private CustomDataGridViewRow TableNodeForSearch(CustomDataGridViewRow search)
        {
            foreach (CustomDataGridViewRow row in dgvTables.Rows)
            {
                if (row.TableNode.NodeInfo.Description.obj_id == search.TableNode.NodeInfo.SqlSearchSourceNode.Description.obj_id)
                {
                    return row;
                }
            }

            return null;
        }
        /// <summary>
        /// Records a table or search node and, if it has no creation script yet, gets one. The
        /// script arrives later through OnGotCreationScript.
        /// </summary>
        private void AddTableNode(UGTreeNode node)
        {
            _tablesList.Add(node);

            if (string.IsNullOrEmpty(node.SqlScript))
            {
                if (UGTree.NodeIsSearch(node))
                {
                    // A search first tries to reuse the script already loaded on its parent table
                    // node in the main tree. Only when that is empty does it ask the controller
                    // for the script of the search's source node.
                    string sqlScript = string.Empty;
                    UGTreeNode tableNode = (UGTreeNode) _controller.Request(UGCommand.FindNode, node.NodeInfo.Description.Parent, ControlOwned.Main.ToString());

                    if (tableNode != null)
                    {
                        sqlScript = tableNode.SqlScript;
                    }

                    if (string.IsNullOrEmpty(sqlScript))
                    {
                        _controller.GetSqlCreationScript(node.NodeInfo.SqlSearchSourceNode.Description.obj_id);
                    }
                    else
                    {
                        node.SqlScript = sqlScript;
                    }
                }
                else
                {
                    // A plain table requests its own script by obj_id.
                    _controller.GetSqlCreationScript(node.NodeInfo.Description.obj_id);
                }
            }
        }

        private void AddObjectNode(UGTreeNode node)
        {
            _objectsList.Add(node);

            if (string.IsNullOrEmpty(node.SqlScript))
            {
                _controller.GetSqlCreationScript(node.NodeInfo.Description.obj_id);
            }
        }

        #endregion
        #region GetNodes

        /// <summary>
        /// Called by the controller whenever a sub-layer arrives. Layers for other targets, and any
        /// that arrive while the form has no source root (after closing), are ignored. Otherwise it
        /// checks again whether loading has finished.
        /// </summary>
        private QueryState OnGetNodes(List<NodeInfo> nodes, string toElement)
        {
            try
            {
                if (_sourceRootNode == null || toElement != ControlOwned.Main.ToString())
                {
                    return QueryState.qsContinue;
                }

                CheckAllDataRequested();
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"OnGetNodes Error: {ex.Message} {ex.StackTrace}");
            }

            return QueryState.qsContinue;
        }

        /// <summary>
        /// Stores an arriving script on every listed node that it belongs to. For searches that is
        /// matched through the search source node, so one script can fill several rows. When
        /// nothing is left outstanding, it starts mode initialization.
        /// </summary>
        private QueryState OnGotCreationScript(ObjId objId, string script)
        {
            foreach (UGTreeNode objectNode in AllObjectsList)
            {
                if (UGTree.NodeIsSearch(objectNode))
                {
                    if (objectNode.NodeInfo.SqlSearchSourceNode.Description.obj_id == objId)
                    {
                        objectNode.SqlScript = script;
                    }
                }
                else
                {
                    if (objectNode.NodeInfo.Description.obj_id == objId)
                    {
                        objectNode.SqlScript = script;
                    }
                }
            }

            if (AllNodesRequested() && AllCreationScriptsRequested())
            {
                InitializeInjectionMode();
            }

            return QueryState.qsContinue;
        }

        /// <summary>
        /// Moves the load forward. Once the whole selected tree is present, the rows are built
        /// once. Once every row also has a script, names are computed. If anything is still
        /// missing, a later callback calls this again.
        /// </summary>
        private void CheckAllDataRequested()
        {
            if (AllNodesRequested())
            {
                if (!_controlsLoaded)
                {
                    InitializeObjects();
                }

                if (AllCreationScriptsRequested())
                {
                    InitializeInjectionMode();
                }
            }
        }

        /// <summary>
        /// Returns true when every selected descendant of node has all its children loaded. As a
        /// side effect, it requests the sub-layer of each selected child that has not been asked
        /// yet.
        /// </summary>
        private bool AllNodesRequested(UGTreeNode node)
        {
            bool result = true;

            foreach (UGTreeNode childNode in node.Nodes)
            {
                // A positive state index covers Selected and SelectedInherited. Unselected
                // children are neither checked nor loaded.
                if (childNode.StateImageIndex > 0)
                {
                    if (childNode.NodesAsked || childNode.TotalNodesCount == 0)
                    {
                        // Already asked but not fully received means the load is still in
                        // progress. An empty node or a fully loaded one is checked recursively
                        // instead.
                        if (!childNode.AllNodesGot && childNode.TotalNodesCount > 0)
                        {
                            result = false;
                        }
                        else if (!AllNodesRequested(childNode))
                        {
                            result = false;
                        }
                    }
                    else
                    {
                        // The loop keeps going after setting false, so one pass issues requests
                        // for every missing child at once rather than one at a time.
                        result = false;
                        childNode.NodesAsked = true;
                        _controller.GetSubLayer(childNode.NodeInfo.Description.obj_id);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lazy loading only happens for the main tree. For other owners the nodes are treated as
        /// already present.
        /// </summary>
        private bool AllNodesRequested()
        {
            if (_controller.InjectionControlOwned != ControlOwned.Main)
            {
                return true;
            }

            return AllNodesRequested(_sourceRootNode);
        }

        /// <summary>
        /// True only when every listed node has a non-empty SqlScript. An empty list gives true.
        /// </summary>
        private bool AllCreationScriptsRequested()
        {
            bool result = true;

            foreach (UGTreeNode objectNode in AllObjectsList)
            {
                if (string.IsNullOrEmpty(objectNode.SqlScript))
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        #endregion
        #region Load and Build Table

        /// <summary>
        /// Rebuilds all grid rows from AllObjectsList on the UI thread. Value-change handling is
        /// suppressed while rows are added in one batch.
        /// </summary>
        private void LoadTablesAndObjects()
        {
            try
            {
                MethodInvoker mi = delegate
                {
                    dgvTables.SuspendLayout();
                    _skipValueChangeEvent = true;
                    dgvTables.Rows.Clear();
                    var objectRows = new List<CustomDataGridViewRow>();

                    foreach (UGTreeNode tableNode in AllObjectsList)
                    {
                        var objectRow = CreateRow(tableNode);
                        objectRows.Add(objectRow);
                    }

                    dgvTables.Rows.AddRange(objectRows.ToArray());
                    _skipValueChangeEvent = false;
                    dgvTables.ResumeLayout();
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
                Log(LogType.FILE_AND_CONSOLE, $@"LoadTables Error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Creates a row bound to the node and tells it which column index holds each cell. The
        /// starting name uses GetNameWithIndex with -1, the base name without a numeric suffix.
        /// </summary>
        private CustomDataGridViewRow CreateRow(UGTreeNode tableNode)
        {
            var objectRow = new CustomDataGridViewRow();
            objectRow.SetController(_controller);
            objectRow.InitializeColumnsIndexes(colTableName.Index, colTableNewName.Index, colStatus.Index, colRemove.Index);
            objectRow.TableNode = tableNode;
            var name = GetNameWithIndex(tableNode, -1);
            objectRow.SetTableName(name);
            return objectRow;
        }

        /// <summary>
        /// Decides on the UI thread whether row names need computing for the checked mode. If they
        /// do, it starts InitializeInjectionModeThread. It runs at most one computation for each
        /// real mode change.
        /// </summary>
        private void InitializeInjectionMode()
        {
            MethodInvoker mi = delegate
            {
                // With no radio button checked, it checks Original and returns. That raises
                // CheckedChanged, and ModeCheckChange calls this method again with a mode set.
                if (!rbToOriginal.Checked && !rbToSeparated.Checked && !rbSchemeOnly.Checked)
                {
                    rbToOriginal.Checked = true;
                    return;
                }

                InjectionModes currentMode = InjectionModes.None;

                // If Original is already the computed mode, currentMode stays None and nothing
                // runs again. This absorbs the second CheckedChanged raised by the radio button
                // being unchecked.
                if (rbToOriginal.Checked && _selectedMode != InjectionModes.Original)
                {
                    currentMode = InjectionModes.Original;
                }
                else if (rbToSeparated.Checked || rbSchemeOnly.Checked)
                {
                    InjectionModes tmpMode = rbToSeparated.Checked ? InjectionModes.Separated : InjectionModes.SchemeOnly;

                    // Separated and SchemeOnly name rows the same way, so switching between them
                    // only records the new mode and keeps the names already computed.
                    if (_selectedMode == InjectionModes.Separated || _selectedMode == InjectionModes.SchemeOnly)
                    {
                        _selectedMode = tmpMode;
                        return;
                    }

                    currentMode = tmpMode;
                }

                if (_selectedMode != currentMode && currentMode != InjectionModes.None)
                {
                    _selectedMode = currentMode;
                    // Name checks query the destination server, so they run off the UI thread. The
                    // thread is a background thread so it does not keep the process alive.
                    var initializeImports = new Thread(InitializeInjectionModeThread) { Name = "InitializeInjectionMode", IsBackground = true };
                    initializeImports.SetApartmentState(ApartmentState.STA);
                    initializeImports.Start();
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
        /// Reads the selected destination on the UI thread, disables the controls, and computes
        /// names for the current mode. It enables the controls again only when that computation
        /// finishes without aborting.
        /// </summary>
        private void InitializeInjectionModeThread()
        {
            try
            {
                ObjId selectedDestinationDatabase = null;

                MethodInvoker mi = delegate
                {
                    // SelectedDestinationDatabase reads cmbDestination, so it is read through
                    // Invoke when called from this worker thread.
                    selectedDestinationDatabase = SelectedDestinationDatabase;
                };

                if (InvokeRequired)
                {
                    Invoke(mi);
                }
                else
                {
                    mi();
                }

                EnableControls(false);
                bool done = false;

                if (_selectedMode == InjectionModes.Original)
                {
                    done = InitializeOriginalInjection(selectedDestinationDatabase);
                }
                else if (_selectedMode == InjectionModes.Separated || _selectedMode == InjectionModes.SchemeOnly)
                {
                    done = InitializeSeparatedAndSchemeOnlyInjection(selectedDestinationDatabase);
                }

                // On an abort, the controls are left disabled and the dialog result has already
                // been set to Abort.
                if (done)
                {
                    EnableControls(true);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"InitializeInjectionModeThread Error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Original mode. Rows whose object already exists in the destination are locked with their
        /// original name and SuccessLock status. The other rows get the first free name and are
        /// left editable. Returns false after setting Abort if the destination server's connection
        /// is not open.
        /// </summary>
        private bool InitializeOriginalInjection(ObjId selectedDestinationDatabase)
        {
            var existingObjects = new List<CustomDataGridViewRow>();
            var notExistingObjects = new List<CustomDataGridViewRow>();
            var objectsNewNames = new List<string>();

            foreach (CustomDataGridViewRow row in dgvTables.Rows)
            {
                row.IsOriginalDifferentName = false;
                row.InvalidObjectName = false;
                row.ObjectNameAlreadyDefinded = false;

                // Tables and searches are matched by their creation script, and other objects by
                // their original name (see ObjectIsExists).
                if (ObjectIsExists(selectedDestinationDatabase, row.TableNode))
                {
                    existingObjects.Add(row);
                }
                else
                {
                    SQLServerManager destinationServer =
                        _controller.SqlWrapper.GetServerByChildId(selectedDestinationDatabase.Id);

                    // The connection is checked only for rows that need a new name, because
                    // FormObjectName must query the server for them.
                    if (destinationServer != null && destinationServer.State != System.Data.ConnectionState.Open)
                    {
                        DialogResult = DialogResult.Abort;
                        return false;
                    }

                    notExistingObjects.Add(row);
                    var newName = FormObjectName(row.TableNode, selectedDestinationDatabase);
                    objectsNewNames.Add(newName);
                }
            }

            // Rows are updated on the UI thread in one batch, with value-change handling off, and
            // the state is then refreshed once.
            MethodInvoker mi = delegate
            {
                _skipValueChangeEvent = true;

                foreach (CustomDataGridViewRow row in existingObjects)
                {
                    row.SetOriginalValue(FormObjectName(row.TableNode, selectedDestinationDatabase, true));
                    row.Status = CustomDataGridViewRow.TableStatuses.SuccessLock;
                    row.Enable(false);
                }

                for (int i = 0; i < notExistingObjects.Count; i++)
                {
                    var row = notExistingObjects[i];
                    // objectsNewNames runs in parallel with notExistingObjects, so index i pairs
                    // each row with its computed name.
                    row.Value = objectsNewNames[i];
                    row.Enable(true);
                    // An empty name means FormObjectName found no free name, so that row starts in
                    // Error.
                    row.Status = string.IsNullOrEmpty(row.Value) ? CustomDataGridViewRow.TableStatuses.Error : CustomDataGridViewRow.TableStatuses.Success;
                }

                _skipValueChangeEvent = false;
                SetCurrentState();
            };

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

        /// <summary>
        /// Separated and SchemeOnly modes. Every row gets the first free name in the destination
        /// and stays editable. The connection is checked for each row, and the method aborts as in
        /// InitializeOriginalInjection.
        /// </summary>
        private bool InitializeSeparatedAndSchemeOnlyInjection(ObjId selectedDestinationDatabase)
        {
            var objectsNewNames = new List<string>();

            for (int i = 0; i < dgvTables.Rows.Count; i++)
            {
                var row = (CustomDataGridViewRow) dgvTables.Rows[i];
                row.IsOriginalDifferentName = false;
                row.InvalidObjectName = false;
                string newName = FormObjectName(row.TableNode, selectedDestinationDatabase);

                SQLServerManager destinationServer =
                    _controller.SqlWrapper.GetServerByChildId(selectedDestinationDatabase.Id);

                if (destinationServer != null && destinationServer.State != System.Data.ConnectionState.Open)
                {
                    DialogResult = DialogResult.Abort;
                    return false;
                }

                // Names are gathered first and written in a second pass on the UI thread. The list
                // index matches the row index, as long as the rows do not change in between.
                objectsNewNames.Add(newName);
            }

            MethodInvoker mi = delegate
            {
                _skipValueChangeEvent = true;

                for (int i = 0; i < dgvTables.Rows.Count; i++)
                {
                    var row = (CustomDataGridViewRow) dgvTables.Rows[i];
                    row.Value = objectsNewNames[i];
                    row.Enable(true);

                    row.Status = string.IsNullOrEmpty(row.Value)
                        ? CustomDataGridViewRow.TableStatuses.Error
                        : CustomDataGridViewRow.TableStatuses.Success;
                }

                _skipValueChangeEvent = false;
                SetCurrentState();
            };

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

        /// <summary>
        /// Returns the base name if isOriginal is set. Otherwise it returns the first name, from
        /// the base name and then suffixes (1) through (9999), that does not yet exist in the
        /// destination for this object type. If all are taken, it returns an empty string.
        /// </summary>
        private string FormObjectName(UGTreeNode sqlObject, ObjId selectedDestinationDatabase, bool isOriginal = false)
        {
            string name = GetNameWithIndex(sqlObject, -1);

            if (isOriginal)
            {
                return name;
            }

            // For example, if "[S].[D]" and "[S].[D_(1)]" both exist, the loop tries suffix 1 and
            // then 2, and returns "[S].[D_(2)]".
            for (int i = 1; i < 1000 * 10; i++)
            {
                if (!_controller.SqlWrapper.ObjectNameIsExists(selectedDestinationDatabase, name, SqlInjectionController.GetType(sqlObject)))
                {
                    return name;
                }

                name = GetNameWithIndex(sqlObject, i);
            }

            return "";
        }

        /// <summary>
        /// Builds a target name from the source server and database names. index -1 means no
        /// suffix. Any other index adds "_(index)" before the closing bracket.
        /// </summary>
        private string GetNameWithIndex(UGTreeNode sqlObject, int index)
        {
            // Only a search, in the main tree and outside Original mode, adds its own node name to
            // the database part. This keeps searches from one database apart from each other.
            bool notOriginal = UGTree.NodeIsSearch(sqlObject) && _controller.InjectionControlOwned == ControlOwned.Main && _selectedMode != InjectionModes.Original;
            string sourceServerName;
            string sourceDatabaseName;

            // A search takes its server and database names from the source node it searches, not
            // from itself.
            if (UGTree.NodeIsSearch(sqlObject))
            {
                sourceServerName = sqlObject.NodeInfo.SqlSearchSourceNode.SpecificNames[0];
                sourceDatabaseName = sqlObject.NodeInfo.SqlSearchSourceNode.SpecificNames[1];
            }
            else
            {
                sourceServerName = sqlObject.NodeInfo.SpecificNames[0];
                sourceDatabaseName = sqlObject.NodeInfo.SpecificNames[1];
            }

            if (index == -1)
            {
                // With server S and database D, a table gives "[S].[D]". A search named Q in
                // Separated mode gives "[S].[D_Q]", and with index 3 "[S].[D_Q_(3)]".
                return !notOriginal
                    ? $@"[{sourceServerName}].[{sourceDatabaseName}]"
                    : $@"[{sourceServerName}].[{sourceDatabaseName}_{sqlObject.NodeInfo.Name}]";
            }

            return !notOriginal
                ? $@"[{sourceServerName}].[{sourceDatabaseName}_({index})]"
                : $@"[{sourceServerName}].[{sourceDatabaseName}_{sqlObject.NodeInfo.Name}_({index})]";
        }

        /// <summary>
        /// Enables or disables every control in the main layout except the info link, sets the wait
        /// cursor, and refreshes the state. It does nothing when the form is disposed or already in
        /// the requested state.
        /// </summary>
        private void EnableControls(bool enable)
        {
            if (IsDisposed || enable == _controlsEnabled)
            {
                return;
            }

            _controlsEnabled = enable;

            MethodInvoker mi = delegate
            {
                foreach (Control control in tlpMain.Controls)
                {
                    // lInfo stays enabled so its text and link can still be read and clicked while
                    // the other controls are off.
                    if (control != lInfo)
                    {
                        control.Enabled = enable;
                    }
                }

                Cursor = enable ? Cursors.Default : Cursors.WaitCursor;
                SetCurrentState();
            };

            if (InvokeRequired)
            {
                Invoke(mi);
                return;
            }

            mi();
        }

        #endregion
        #region Events

        /// <summary>
        /// Shared by all three radio buttons. It recomputes only after loading has finished, and
        /// InitializeInjectionMode ignores the duplicate calls one switch produces.
        /// </summary>
        private void ModeCheckChange(object sender, EventArgs e)
        {
            try
            {
                if (AllNodesRequested() && AllCreationScriptsRequested())
                {
                    InitializeInjectionMode();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"TableField_ValueChanged Error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// A new destination changes which names are free, so the mode is reset to None to force a
        /// full recompute, even if the mode itself did not change.
        /// </summary>
        private void cmbDestination_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (_skipDestinationIndexChangeEvent)
                {
                    return;
                }

                if (AllNodesRequested() && AllCreationScriptsRequested())
                {
                    _selectedMode = InjectionModes.None;
                    InitializeInjectionMode();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"cmbDestination_SelectedIndexChanged Error: {ex.Message} {ex.StackTrace}");
            }
        }

        #endregion
        #region Check Controls

        /// <summary>
        /// Order of precedence: disabled controls mean loading, then an empty object list, then any
        /// row in Error, and otherwise all valid.
        /// </summary>
        private void SetCurrentState()
        {
            if (!_controlsEnabled)
            {
                _currentState = StateTypes.LoadingObjects;
            }
            else if (AllObjectsList.Count == 0)
            {
                _currentState = StateTypes.NoObjects;
            }
            else if (!AllFieldsSuccess())
            {
                _currentState = StateTypes.HaveInvalidNames;
            }
            else
            {
                _currentState = StateTypes.AllNamesValid;
            }

            SetButtonStartState();
            SetLableText();
        }

        /// <summary>
        /// Start is enabled only in the AllNamesValid state. It is set through Invoke when called
        /// off the UI thread.
        /// </summary>
        private void SetButtonStartState()
        {
            MethodInvoker mi = delegate
            {
                btStart.Enabled = _currentState == StateTypes.AllNamesValid;
            };

            if (InvokeRequired)
            {
                Invoke(mi);
                return;
            }

            mi();
        }

        /// <summary>
        /// True when no row has Error status. An empty grid also gives true.
        /// </summary>
        private bool AllFieldsSuccess()
        {
            bool result = true;

            foreach (CustomDataGridViewRow row in dgvTables.Rows)
            {
                if (row.Status == CustomDataGridViewRow.TableStatuses.Error)
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        #endregion
        #region Injection

        /// <summary>
        /// Also reached through AcceptButton and through the info link. If StartInjection throws,
        /// Close is skipped and the dialog stays open.
        /// </summary>
        private void btStart_Click(object sender, EventArgs e)
        {
            try
            {
                StartInjection();
                Close();
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"btStart_Click Error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Turns each row that is not in Error into an export request for the selected destination.
        /// It skips searches already covered by their source table's row, and existing objects kept
        /// as they are in Original mode. It then starts unselecting those objects and hands
        /// everything to the controller.
        /// </summary>
        private void StartInjection()
        {
            var scripts = new List<SqlInjectionController.InjectionNodeStruct>();
            var tablesList = new List<UGTreeNode>();
            var unselectedList = new List<UGTreeNode>();

            foreach (CustomDataGridViewRow row in dgvTables.Rows)
            {
                if (row.Status != CustomDataGridViewRow.TableStatuses.Error)
                {
                    bool toInjection = true;

                    if (UGTree.NodeIsSearch(row.TableNode))
                    {
                        var sourseTableRow = TableNodeForSearch(row);

                        // A search that targets the same name as its source table's row is passed
                        // in tablesList instead of as a separate export.
                        if (sourseTableRow != null && sourseTableRow.Value == row.Value)
                        {
                            tablesList.Add(row.TableNode);
                            toInjection = false;
                        }
                    }

                    // In Original mode, non-table objects that already exist or were accepted
                    // under an existing name are not exported. If the visible unselect box is
                    // checked, they are queued to be unselected.
                    if (_selectedMode == InjectionModes.Original && !row.IsTableOrSearch)
                    {
                        if (row.IsOriginal || row.IsOriginalDifferentName)
                        {
                            toInjection = false;

                            if (cbUnselectExported.Checked && cbUnselectExported.Visible)
                            {
                                unselectedList.Add(row.TableNode);
                            }
                        }
                    }

                    if (toInjection)
                    {
                        var injectionNode = new SqlInjectionController.InjectionNodeStruct
                                            {
                                                DestinationNode = SelectedDestinationDatabaseNode,
                                                SchemeOnly = _selectedMode == InjectionModes.SchemeOnly,
                                                SourceNode = row.TableNode,
                                                IsOriginal = _selectedMode == InjectionModes.Original && row.IsOriginal,
                                                ObjectNewName = row.Value,
                                                UnselectSuccessfullyExportedItems = cbUnselectExported.Checked && cbUnselectExported.Visible
                                            };

                        // For tables in Original mode that reuse an existing, equal table, the
                        // request is marked original and carries that table's name.
                        if (_selectedMode == InjectionModes.Original && row.IsOriginalDifferentName)
                        {
                            injectionNode.IsOriginal = true;
                            injectionNode.OriginalTableName = row.Value;
                        }

                        scripts.Add(injectionNode);
                    }
                }
            }

            // Unselecting runs on its own background thread, while the export starts right away on
            // this thread.
            var unselectObjects = new Thread(UnselectObjects) { Name = "Unselecting thread", IsBackground = true };
            unselectObjects.SetApartmentState(ApartmentState.STA);
            unselectObjects.Start(unselectedList);

            var unselectEmptyNodesList = new List<UGTreeNode>();

            // Unlike the object unselect list, empty container nodes depend only on Checked,
            // whether or not the box is visible.
            if (cbUnselectExported.Checked)
            {
                unselectEmptyNodesList.AddRange(_emptyNodesList);
            }

            _controller.SqlInjectionController.StartSqlInjection(scripts, tablesList, unselectEmptyNodesList);
        }

        /// <summary>
        /// Takes an object because Thread.Start passes its argument that way. Each node is
        /// unselected through the controller in turn.
        /// </summary>
        private void UnselectObjects(object obj)
        {
            try
            {
                var unselectedList = (List<UGTreeNode>) obj;

                if (unselectedList.Count == 0)
                {
                    return;
                }

                foreach (var node in unselectedList)
                {
                    _controller.SqlInjectionController.UnselectItem(node);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"UnselectObjects Error: {ex.Message} {ex.StackTrace}");
            }
        }

        #endregion
        #region Events

        /// <summary>
        /// Paints the header of the last column itself: it fills with the column's back color,
        /// paints the usual content, and adds a one-pixel right border in the grid color.
        /// </summary>
        private void dgvTables_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            try
            {
                DataGridViewColumn lastColumn = dgvTables.Columns[dgvTables.ColumnCount - 1];

                if (lastColumn.Index == e.ColumnIndex && e.RowIndex == -1)
                {
                    Rectangle newRect = e.CellBounds;

                    using (
                        var gridBrush = new SolidBrush(lastColumn.DefaultCellStyle.BackColor))
                    {
                        e.Graphics.FillRectangle(gridBrush, newRect);
                    }

                    e.Paint(newRect, DataGridViewPaintParts.All);

                    // DrawBorder takes widths in the order left, top, right, bottom, so only the
                    // right edge is drawn.
                    ControlPaint.DrawBorder(e.Graphics, newRect, dgvTables.GridColor, 0, ButtonBorderStyle.Solid,
                        dgvTables.GridColor, 0, ButtonBorderStyle.Solid, dgvTables.GridColor, 1,
                        ButtonBorderStyle.Solid, dgvTables.GridColor, 0, ButtonBorderStyle.Solid);

                    // Handled stops the grid from painting over this header again.
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"dgvTables_CellPainting Error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Runs when a user commits an edit to the target-name column. It checks that row again,
        /// then checks every row flagged as a duplicate, since this edit may have resolved their
        /// clash.
        /// </summary>
        private void dgvTables_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                if (_skipValueChangeEvent)
                {
                    return;
                }

                if (e.ColumnIndex == colTableNewName.Index)
                {
                    var row = (CustomDataGridViewRow) dgvTables.Rows[e.RowIndex];
                    SetObjectState(row, row.Value);
                    CheckSameNameTable();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"dgvTables_CellValueChanged Error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Attaches live validation to the text box the grid uses for editing target names. The
        /// grid reuses that text box, so the handler is removed before it is added to avoid firing
        /// twice.
        /// </summary>
        private void dgvTables_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            try
            {
                if (dgvTables.CurrentCell.ColumnIndex == colTableNewName.Index)
                {
                    var textBox = (TextBox) e.Control;
                    textBox.ContextMenuStrip = UGController.TextBoxMenu;
                    textBox.TextChanged -= Value_TextChanged;
                    textBox.TextChanged += Value_TextChanged;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"dgvTables_EditingControlShowing Error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Checks the name on each keystroke, using the text box's current text because the cell
        /// value is not committed yet, and colors that text.
        /// </summary>
        private void Value_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (_skipValueChangeEvent)
                {
                    return;
                }

                var row = dgvTables.CurrentRow as CustomDataGridViewRow;

                if (row != null)
                {
                    var textBox = (TextBox) sender;
                    string objectName = textBox.Text;
                    SetObjectState(row, objectName, textBox);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"Value_TextChanged Error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Sets the row's flags and Status for a candidate name, then refreshes the form state. An
        /// empty name is always an Error marked as an invalid name.
        /// </summary>
        private void SetObjectState(CustomDataGridViewRow currentRow, string objectName, TextBox textBox = null)
        {
            if (!string.IsNullOrEmpty(objectName))
            {
                bool objectIsExists = _controller.SqlWrapper.ObjectNameIsExists(SelectedDestinationDatabase, objectName, SqlInjectionController.GetType(currentRow.TableNode));

                bool isOriginalDifferentName = false;

                // In Original mode, an existing name is acceptable for a non-table object. A table
                // is acceptable only when TableIsEquals reports that the destination table matches
                // its script.
                if (_selectedMode == InjectionModes.Original & objectIsExists)
                {
                    isOriginalDifferentName = !currentRow.IsTableOrSearch || _controller.SqlWrapper.TableIsEquals(SelectedDestinationDatabase, objectName, currentRow.TableNode.SqlScript);
                }

                currentRow.IsOriginalDifferentName = isOriginalDifferentName;
                currentRow.InvalidObjectName = false;
                bool haveSameName = false;

                // Duplicates among rows are checked only for names that are free or acceptable,
                // because an unacceptable existing name is already an error.
                if (!objectIsExists || isOriginalDifferentName)
                {
                    haveSameName = HasSameName(currentRow, objectName);
                }

                currentRow.ObjectNameAlreadyDefinded = haveSameName;
                // || binds looser than &&. Error means the name exists and is not acceptable, or
                // another row already uses it. For example, in Separated mode an existing name
                // gives Error.
                currentRow.Status = objectIsExists && !isOriginalDifferentName || haveSameName
                                        ? CustomDataGridViewRow.TableStatuses.Error
                                        : CustomDataGridViewRow.TableStatuses.Success;

                if (textBox != null)
                {
                    textBox.ForeColor = currentRow.Status == CustomDataGridViewRow.TableStatuses.Error
                                            ? CustomDataGridViewRow.ErrorColor
                                            : CustomDataGridViewRow.NormalColor;
                }
            }
            else
            {
                currentRow.IsOriginalDifferentName = false;
                currentRow.InvalidObjectName = true;
                currentRow.ObjectNameAlreadyDefinded = false;
                currentRow.Status = CustomDataGridViewRow.TableStatuses.Error;
            }

            SetCurrentState();
        }

        /// <summary>
        /// True when another row has the same target name, ignoring case. Rows with an identical
        /// SqlScript do not count, so the same source can appear twice under one name.
        /// </summary>
        private bool HasSameName(CustomDataGridViewRow row, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            foreach (CustomDataGridViewRow dgRow in dgvTables.Rows)
            {
                if (row != dgRow && string.Equals(dgRow.Value, text, StringComparison.OrdinalIgnoreCase) && dgRow.TableNode.SqlScript != row.TableNode.SqlScript)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks again only the rows flagged as duplicates, so removing or renaming one member of
        /// a clash clears the flag on the others.
        /// </summary>
        private void CheckSameNameTable()
        {
            foreach (CustomDataGridViewRow row in dgvTables.Rows)
            {
                if (row.ObjectNameAlreadyDefinded)
                {
                    SetObjectState(row, row.Value);
                }
            }
        }

        /// <summary>
        /// Sizes the window to fit the layout panel. With the designer values, the panel's 376
        /// height plus its top of 9 gives 385 client pixels, and the caption and border difference
        /// is added on top.
        /// </summary>
        private void SetFormSize()
        {
            try
            {
                SuspendLayout();
                Height = tlpMain.Height + tlpMain.Location.Y + (Height - ClientSize.Height);
                ResumeLayout(false);
                PerformLayout();
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"SetFormSize Error: {ex.Message} {ex.StackTrace}");
            }
        }

        private void dgvTables_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                if (e.ColumnIndex == colRemove.Index)
                {
                    RemoveObject(e.RowIndex);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"dgvTables_CellContentClick Error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Removes the row's node from whichever list holds it, so AllObjectsList and the export
        /// stay in step with the grid. It then removes the row and, unless told not to, refreshes
        /// duplicate flags and the state.
        /// </summary>
        private void RemoveObject(int rowIndex, bool refreshState = true)
        {
            UGTreeNode node = ((CustomDataGridViewRow) dgvTables.Rows[rowIndex]).TableNode;

            if (_tablesList.Contains(node))
            {
                _tablesList.Remove(node);
            }
            else if (_objectsList.Contains(node))
            {
                _objectsList.Remove(node);
            }

            dgvTables.Rows.RemoveAt(rowIndex);

            if (refreshState)
            {
                RefreshStateAfterRemove();
            }
        }

        private void RefreshStateAfterRemove()
        {
            CheckSameNameTable();
            SetCurrentState();
        }

        private void dgvTables_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Keys are ignored while the grid is disabled or empty, because the Home and End
                // branches index row 0 and the last row.
                if (!dgvTables.Enabled || dgvTables.Rows.Count == 0)
                {
                    return;
                }

                if (e.KeyCode == Keys.Delete && !e.Alt)
                {
                    // Rows are removed without refreshing, and the state is refreshed once after
                    // the loop.
                    foreach (DataGridViewRow row in dgvTables.SelectedRows)
                    {
                        RemoveObject(row.Index, false);
                    }

                    RefreshStateAfterRemove();
                }
                else if (e.KeyCode == Keys.Home && !e.Alt && !e.Control && !e.Shift)
                {
                    // Home and End without modifiers jump to the first or last row and keep the
                    // current column.
                    dgvTables.CurrentCell = dgvTables.Rows[0].Cells[dgvTables.CurrentCell.ColumnIndex];
                }
                else if (e.KeyCode == Keys.End && !e.Alt && !e.Control && !e.Shift)
                {
                    dgvTables.CurrentCell = dgvTables.Rows[dgvTables.Rows.Count - 1].Cells[dgvTables.CurrentCell.ColumnIndex];
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"dgvTables_KeyDown Error: {ex.Message} {ex.StackTrace}");
            }
        }

        #endregion
        #region Table is exists

        /// <summary>
        /// A table or search counts as existing when the destination has a table matching its
        /// creation script. Other objects count as existing when their original name is taken for
        /// their type.
        /// </summary>
        private bool ObjectIsExists(ObjId selectedDestinationDatabase, UGTreeNode objectNode)
        {
            if (UGTree.NodeIsTable(objectNode) || UGTree.NodeIsSearch(objectNode))
            {
                return _controller.SqlWrapper.TableIsExists(selectedDestinationDatabase, objectNode.SqlScript);
            }

            string objectName = FormObjectName(objectNode, selectedDestinationDatabase, true);
            return _controller.SqlWrapper.ObjectNameIsExists(selectedDestinationDatabase, objectName, SqlInjectionController.GetType(objectNode));
        }

        #endregion
        #region Delete link cells

        /// <summary>
        /// For link cells, sets the normal and visited colors to the selection text color on
        /// selected rows, so the link stays readable on the highlight. Otherwise it uses the
        /// column's link color.
        /// </summary>
        private void dgvTables_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            try
            {
                if (dgvTables.Columns[e.ColumnIndex].GetType() == typeof(DataGridViewLinkColumn))
                {
                    ((DataGridViewLinkCell) dgvTables.Rows[e.RowIndex].Cells[e.ColumnIndex]).LinkColor =
                        ((DataGridViewLinkCell) dgvTables.Rows[e.RowIndex].Cells[e.ColumnIndex]).VisitedLinkColor =
                            dgvTables.Rows[e.RowIndex].Selected ? SystemColors.HighlightText : ((DataGridViewLinkColumn) dgvTables.Columns[e.ColumnIndex]).LinkColor;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"dgvTables_CellFormatting Error: {ex.Message} {ex.StackTrace}");
            }
        }

        #endregion
        #region Clear objects

        /// <summary>
        /// Clears the rows and lists on close. Clearing _sourceRootNode also makes OnGetNodes
        /// ignore any layers that arrive later.
        /// </summary>
        private void SqlInjectionForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            ClearLists();
        }

        private void ClearLists()
        {
            try
            {
                dgvTables.Rows.Clear();
                _sourceRootNode = null;
                _tablesList.Clear();
                _objectsList.Clear();
                _emptyNodesList.Clear();
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"FormClosed Error: {ex.Message} {ex.StackTrace}");
            }
        }

        #endregion
        #region Info Labels

        /// <summary>
        /// Writes the info text for _currentState, but only when it differs from the last state
        /// written. A state without a case leaves the label unchanged.
        /// </summary>
        private void SetLableText()
        {
            try
            {
                if (_previousLabelState == _currentState)
                {
                    return;
                }

                _previousLabelState = _currentState;

                switch (_currentState)
                {
                    case StateTypes.LoadingObjects:
                        FormLinkLableText(_loadingObjects);
                        break;

                    case StateTypes.AllNamesValid:
                        FormLinkLableText(_allNamesValid, _allNamesValidLink);
                        break;

                    case StateTypes.HaveInvalidNames:
                        FormLinkLableText(_haveInvalidNames, _haveInvalidNamesLink);
                        break;

                    case StateTypes.NoObjects:
                        FormLinkLableText(_noObjects, _noObjectsLink);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"SetLableText Error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Formats text with linkText and makes only that word clickable. Text without a {0}
        /// placeholder, or with no link word, is shown with an empty link area.
        /// </summary>
        private void FormLinkLableText(string text, string linkText = "")
        {
            MethodInvoker mi = delegate
            {
                if (string.IsNullOrEmpty(text) || !text.Contains(@"{0}") || string.IsNullOrEmpty(linkText))
                {
                    SetInfoText(text ?? string.Empty);
                    lInfo.LinkArea = new LinkArea(0, 0);
                    return;
                }

                // The link starts where {0} was, as long as no other brace comes before it. For
                // "Object names are valid. Click '{0}' to begin export." with "Start", the link
                // area is index 31, length 5.
                int index = text.IndexOf(@"{0}", StringComparison.Ordinal);
                SetInfoText(string.Format(text, linkText));
                lInfo.LinkArea = new LinkArea(index, linkText.Length);
            };

            if (InvokeRequired)
            {
                Invoke(mi);
                return;
            }

            mi();
        }

        private void SetInfoText(string text)
        {
            try
            {
                lInfo.Text = text;
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"SetInfoText Error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// What the link does depends on the state: it clicks Start, removes the rows in error, or
        /// reloads the selection. In the loading state, it does nothing.
        /// </summary>
        private void lInfo_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                switch (_currentState)
                {
                    case StateTypes.AllNamesValid:
                        btStart.PerformClick();
                        break;

                    case StateTypes.HaveInvalidNames:
                        RemoveIncorrectObjects();
                        break;

                    case StateTypes.NoObjects:
                        ReloadObjects();
                        break;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"lInfo_LinkClicked Error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Collects the rows in error first, because removing them while going through Rows would
        /// change the collection. Only the last removal refreshes the state.
        /// </summary>
        private void RemoveIncorrectObjects()
        {
            var incorrectRows = new List<CustomDataGridViewRow>();

            foreach (CustomDataGridViewRow row in dgvTables.Rows)
            {
                if (row.Status == CustomDataGridViewRow.TableStatuses.Error)
                {
                    incorrectRows.Add(row);
                }
            }

            foreach (var row in incorrectRows)
            {
                // row.Index is read at the moment of removal, so it stays correct after earlier
                // rows have been removed.
                RemoveObject(row.Index, row == incorrectRows[incorrectRows.Count - 1]);
            }
        }

        /// <summary>
        /// Shows the loading text and lets the label repaint before running Initialize again on the
        /// same source and destinations.
        /// </summary>
        private void ReloadObjects()
        {
            _tablesList.Clear();
            _objectsList.Clear();

            _currentState = StateTypes.LoadingObjects;
            SetLableText();
            Application.DoEvents();

            Initialize(_sourceRootNode, _destinationsNodes);
        }

        #endregion
        #region Unselect Checkbox

        /// <summary>
        /// The unselect box is shown for the main tree, or for any source root that has children.
        /// </summary>
        private void InitializeUnselectCheckbox()
        {
            try
            {
                cbUnselectExported.Visible = _controller.InjectionControlOwned == ControlOwned.Main || _sourceRootNode.Nodes.Count > 0;
            }
            catch (Exception ex)
            {
                Log(LogType.FILE_AND_CONSOLE, $@"InitializeUnselectCheckbox Error: {ex.Message} {ex.StackTrace}");
            }
        }

        #endregion
        #region Form Events

        /// <summary>
        /// Puts focus on the layout panel rather than the destination combo, which has the first
        /// tab index.
        /// </summary>
        private void SqlInjectionForm_Shown(object sender, EventArgs e)
        {
            tlpMain.Focus();
        }

        /// <summary>
        /// While the list is closed, Down and Right open it. Up and Left are marked handled so they
        /// do not change the selection.
        /// </summary>
        private void cmbDestination_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Right)
            {
                if (!cmbDestination.DroppedDown)
                {
                    cmbDestination.DroppedDown = true;
                }
            }

            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Left)
            {
                if (!cmbDestination.DroppedDown)
                {
                    e.Handled = true;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Selection of a source tree node, as the tree's state image index: 1 selected, 2 selected
    /// through some of its children.
    /// </summary>
    public enum ObjectState
    {
        NotSelected,
        Selected,
        SelectedInherited
    }
}
