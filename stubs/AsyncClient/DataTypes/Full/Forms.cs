// Stand-in for the recovery engine's client library (AsyncClient): engine dialogs and their
// controls. The stand-in engine sends none that need an answer; the program builds its own.
using System.Collections.Generic;
using AsyncClient.DataTypes.Enums;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>An engine dialog.</summary>
    public class UserForm
    {
        public List<Control> Controls = new List<Control>();
        /// <summary>uint.MaxValue marks a dialog built by the program.</summary>
        public uint IdDialog;
        /// <summary>0 Info, 1 Error, 2 Warning.</summary>
        public int FormRole;
        public string StringParam;
    }

    /// <summary>A control of an engine dialog.</summary>
    public class Control
    {
        public ControlType Type;
        public string Text;
        public bool DefaultButton;
        public GuiCommand CmdGui;
        /// <summary>Engine command (102 restart, 104 open with cache).</summary>
        public int Cmd;
        public TableEx Table;
    }

    /// <summary>A table shown in an engine dialog.</summary>
    public class TableEx
    {
        public List<string> Headers = new List<string>();
        public List<List<SimpleField>> Rows = new List<List<SimpleField>>();
        public int SelectedRow;
    }

    /// <summary>A table of fields.</summary>
    public class FieldTable : TableEx
    {
    }
}
