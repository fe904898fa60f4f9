/*
 * Shows one table as a single check box whose caption holds the table name followed by its groups
 * of field names. CheckChanged is raised whenever the box toggles, whether the user clicks it or
 * SetControlCheckState sets it. The table's id is also appended to the control's Name.
 */
using System.Windows.Forms;
using System;
using System.Drawing;
using System.ComponentModel;
using System.Security.Principal;
using LordaRio.UI.Common;
using LordaRio.UI.Props;

using LordaRio.UI.Controls;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// This class represents the table and named fields for the Sql options
    /// </summary>
    public class SqlTableField : ControlToDynamicallyPanel
    {
        public SqlTableFieldsPanel.TableId Table;

        public EventHandler CheckChanged;

        public SqlTableField(SqlTableFieldsPanel.TableId table)
        {
            InitializeComponent();
            Table = table;
            // This must follow InitializeComponent, which sets Name to SqlTableField, so an id of
            // 7 gives SqlTableField7.
            Name += table.Id.ToString();
            ConstructTableName();
        }

        private void ConstructTableName()
        {
            try
            {
                // Groups are separated by "; " and fields within a group by ",", each field in
                // brackets: Orders with groups [a,b] and [c] gives "Orders [a],[b]; [c]".
                string tableName = Table.Name + " ";
                for(int i = 0; i < Table.FieldsNames.Count; i++)
                {
                    if (i > 0) tableName += "; ";
                    for (int j = 0; j < Table.FieldsNames[i].Count; j++)
                    {
                        if (j > 0) tableName += ",";
                        tableName += string.Format("[{0}]", Table.FieldsNames[i][j].RefName);
                    }
                }
                cbTableName.Text = tableName;
            }catch {
                cbTableName.Text = Table.Name;
            }
        }
        
        /// <summary>
        /// sets the the table width that fits to the scroller
        /// </summary>
        /// <param name="width">the parent width</param>
        public override void InitializeFieldWidth(int width, bool scrollbar)
        {
            if (scrollbar) width -= SystemInformation.VerticalScrollBarWidth - 5;
            Width = width; 
        }
        /// <summary>
        /// sets whether the inner control is checked 
        /// </summary>
        /// <param name="state">check state : false / true</param>
        public override void SetControlCheckState(bool state)
        {
            // A real change of state raises CheckedChanged, so CheckChanged also fires here, but
            // setting the current state again raises nothing.
            cbTableName.Checked = state;
        }

        public bool IsChecked{ get { return cbTableName.Checked; } }

        private void cbTableName_CheckedChanged(object sender, EventArgs e)
        {
            if (CheckChanged != null) CheckChanged(this, EventArgs.Empty);
        }

        private System.ComponentModel.IContainer components;
        private CheckBox cbTableName;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.cbTableName = new CheckBox();
            this.SuspendLayout();
            // 
            // cbTableName
            // 
            this.cbTableName.Anchor = (AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right;
            this.cbTableName.AutoEllipsis = true;
            this.cbTableName.Location = new Point(9, 3);
            this.cbTableName.Name = "cbTableName";
            this.cbTableName.Size = new Size(396, 17);
            this.cbTableName.TabIndex = 0;
            this.cbTableName.Text = "TableName";
            this.cbTableName.UseVisualStyleBackColor = true;
            this.cbTableName.CheckedChanged += new EventHandler(this.cbTableName_CheckedChanged);
            // 
            // SqlTableField
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.cbTableName);
            this.Name = "SqlTableField";
            this.Size = new Size(408, 29);
            this.ResumeLayout(false);
        }
    }
}
