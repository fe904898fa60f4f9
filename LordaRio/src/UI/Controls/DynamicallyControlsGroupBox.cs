using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LordaRio.UI.Props;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// A group box of the related SQL search that holds a scrolling list of rows: key fields with
    /// their values, or tables with check boxes. With SetDinamicallyHeight the box grows with its
    /// rows, up to the panel's FieldsCountOnPage rows.
    /// </summary>
    public class DynamicallyControlsGroupBox : GroupBox
    {
        public enum PanelsType
        {
            SqlSimpleFields,
            SqlTables
        }

        private PanelsType _panelType;

        public DynamicallyControlsGroupBox()
        {
            PanelType = PanelsType.SqlSimpleFields;
        }

        /// <summary>Setting it replaces the rows panel by one of that kind.</summary>
        public PanelsType PanelType
        {
            get { return _panelType; }
            set
            {
                _panelType = value;
                if (ControlsPanel != null)
                {
                    Controls.Remove(ControlsPanel);
                    ControlsPanel.Dispose();
                }
                ControlsPanel = value == PanelsType.SqlTables ? new SqlTableFieldsPanel() : new SqlSimpleFieldsPanel();
                ControlsPanel.Dock = DockStyle.Fill;
                ControlsPanel.RowsChanged += (s, e) => AdjustHeight();
                Controls.Add(ControlsPanel);
            }
        }

        /// <summary>The panel that holds the rows.</summary>
        public DynamicallyControlsPanel ControlsPanel { get; private set; }

        /// <summary>When set, the box height follows the number of rows shown.</summary>
        public bool SetDinamicallyHeight { get; set; }

        public void SetGroupBoxText(string text)
        {
            Text = text;
        }

        private void AdjustHeight()
        {
            if (SetDinamicallyHeight)
            {
                Height = Height - ControlsPanel.ClientSize.Height + ControlsPanel.GetRowsHeight();
            }
        }
    }

    /// <summary>
    /// A scrolling stack of rows (<see cref="ControlToDynamicallyPanel"/>), one per loaded item.
    /// </summary>
    public abstract class DynamicallyControlsPanel : Panel
    {
        private int _fieldsCountOnPage;

        protected DynamicallyControlsPanel()
        {
            AutoScroll = true;
        }

        /// <summary>Raised after rows were loaded or the rows per page changed.</summary>
        public event EventHandler RowsChanged;

        /// <summary>The rows, top to bottom.</summary>
        public List<Control> ControlsList { get; } = new List<Control>();

        /// <summary>How many rows are shown without scrolling; 0 shows all.</summary>
        public int FieldsCountOnPage
        {
            get { return _fieldsCountOnPage; }
            set
            {
                _fieldsCountOnPage = value;
                RowsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Replaces the rows by one row per item.</summary>
        public void LoadFields(List<object> items, EventHandler valueChanged, EventHandler checkChanged = null)
        {
            SuspendLayout();
            foreach (var control in ControlsList)
            {
                Controls.Remove(control);
                control.Dispose();
            }
            ControlsList.Clear();
            AutoScrollPosition = new System.Drawing.Point(0, 0);
            var top = 0;
            foreach (var item in items)
            {
                var row = CreateField(item, valueChanged, checkChanged);
                row.Location = new System.Drawing.Point(0, top);
                top += row.Height;
                ControlsList.Add(row);
                Controls.Add(row);
            }
            ResumeLayout();
            InitializeFieldsWidth();
            RowsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Checks or unchecks every row.</summary>
        public void CheckAllFields(bool state)
        {
            foreach (ControlToDynamicallyPanel row in ControlsList)
            {
                row.SetControlCheckState(state);
            }
        }

        /// <summary>Fits the rows to the panel width, leaving room for the scroll bar when one is needed.</summary>
        public void InitializeFieldsWidth()
        {
            var scrollbar = GetRowsHeight(ControlsList.Count) > ClientSize.Height;
            foreach (ControlToDynamicallyPanel row in ControlsList)
            {
                row.InitializeFieldWidth(ClientSize.Width, scrollbar);
            }
        }

        /// <summary>The height of the rows shown without scrolling.</summary>
        public int GetRowsHeight()
        {
            var count = _fieldsCountOnPage > 0 ? Math.Min(_fieldsCountOnPage, ControlsList.Count) : ControlsList.Count;
            return GetRowsHeight(count);
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            InitializeFieldsWidth();
        }

        /// <summary>Makes the row of one item.</summary>
        protected abstract Control CreateField(object item, EventHandler valueChanged, EventHandler checkChanged);

        private int GetRowsHeight(int count)
        {
            var height = 0;
            for (var i = 0; i < count; i++)
            {
                height += ControlsList[i].Height;
            }
            return height;
        }
    }
}
