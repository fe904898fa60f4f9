using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LordaRio.ServiceClasses;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// Shows the table in Form.Controls[1] as a list. ReturnValue is 3 for OK and 2 for Cancel.
    /// </summary>
    public class UGListOptionsForm : UGForm
    {
        private Panel panel1;
        private Button btOk;
        private Button btCancel;
        private ListView lstData;

        public UGListOptionsForm(AsyncClient.DataTypes.Full.UserForm form, Icon ic, string caption, ImageList imList)
            :base (form, ic, caption)
        {            
            InitializeComponent();

            lstData.SmallImageList = imList;

            CreateFormAppearence();
        }
        
        public override sealed void CreateFormAppearence()
        {
            AsyncClient.DataTypes.Full.Control chooseBox = Form.Controls[1];
            // If Controls[1] is not a ListView, the list stays empty and the buttons keep their
            // designer text.
            if (chooseBox.Type != AsyncClient.DataTypes.Enums.ControlType.ListView)
                return;
 
            AsyncClient.DataTypes.Full.TableEx currTable = chooseBox.Table;

            int size = currTable.Headers.Count;
            for (int i = 0; i < size; i ++ )
            {
                ColumnHeader header = lstData.Columns.Add(currTable.Headers[i]);
                // The first column is fixed at 40 px and the rest split the remaining width. With
                // width 286 and 3 headers: (286-4-40)/2 = 121. With a single header the division
                // never runs.
                if (i == 0)
                    header.Width = 40;
                else
                    header.Width = (lstData.Width - 4 - 40)/(size - 1);
            }

            foreach (List<AsyncClient.DataTypes.Full.SimpleField> row in currTable.Rows)
            {
                ListViewItem item = new ListViewItem();
                bool firstField = true;
                foreach (AsyncClient.DataTypes.Full.SimpleField field in row)
                {
                    // Only the first field sets the item's own text and icon. Its icon is used
                    // only when HasIcon is true and the index is non-negative.
                    if (firstField)
                    {
                        item.SubItems[0].Text = field.Text;
                        if (field.Icon >= 0 && field.HasIcon)
                        item.ImageIndex = field.Icon;
                        
                        firstField = false;
                    }
                    else
                        item.SubItems.Add(field.Text);
                }

                lstData.Items.Add(item);
            }

            // The first row is preselected so OK always has a selection. An empty list disables
            // OK.
            if (lstData.Items.Count > 0)
            {
                lstData.Items[0].Selected = true;
                btOk.Enabled = true;
            }
            else
                btOk.Enabled = false;

            // Controls[3] holds the OK text and Controls[2] the Cancel text.
            btOk.Text = Form.Controls[3].Text;
            btCancel.Text = Form.Controls[2].Text;
            btOk.BackColor = Resources.Colors.ButtonBackColor;
            btCancel.BackColor = Resources.Colors.ButtonBackColor;
        }
         
        private void btOk_Click(object sender, EventArgs e)
        {
            ReturnValue = 3;
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();      
        }

        private void btCancel_Click(object sender, EventArgs e)
        {
            ReturnValue = 2;
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        private void UGListOptionsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A close without either button, such as the title bar, leaves ReturnValue at -1 and
            // is treated as Cancel.
            if (ReturnValue == -1)
            {
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                ReturnValue = 2;
            }
        }

        private void lstData_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {

            AsyncClient.DataTypes.Full.Control chooseBox = Form.Controls[1];
            AsyncClient.DataTypes.Full.TableEx currTable = chooseBox.Table;
            // Deselection leaves SelectedRow unchanged, so it keeps the last row selected.
            if (e.IsSelected)
                currTable.SelectedRow = e.ItemIndex;
            chooseBox.Table = currTable;
        }

        private void lstData_ItemActivate(object sender, EventArgs e)
        {
            // Activating an item, by double-click or Enter, counts as OK.
            btOk_Click(sender, e);
        }

        private void InitializeComponent()
        {
            panel1 = new Panel();
            btOk = new Button();
            btCancel = new Button();
            lstData = new ListView();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panel1.Controls.Add(btOk);
            panel1.Controls.Add(btCancel);
            panel1.Controls.Add(lstData);
            panel1.Location = new Point(13, 13);
            panel1.Name = "panel1";
            panel1.Size = new Size(313, 271);
            panel1.TabIndex = 0;
            // 
            // btOk
            // 
            btOk.Location = new Point(129, 226);
            btOk.Name = "btOk";
            btOk.Size = new Size(75, 26);
            btOk.TabIndex = 2;
            btOk.Text = "&OK";
            btOk.UseVisualStyleBackColor = true;
            btOk.Click += btOk_Click;
            // 
            // btCancel
            // 
            btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btCancel.Location = new Point(210, 226);
            btCancel.Name = "btCancel";
            btCancel.Size = new Size(75, 26);
            btCancel.TabIndex = 1;
            btCancel.Text = "&Cancel";
            btCancel.UseVisualStyleBackColor = true;
            btCancel.Click += btCancel_Click;
            // 
            // lstData
            // 
            lstData.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lstData.AutoArrange = false;
            lstData.FullRowSelect = true;
            lstData.Location = new Point(0, 0);
            lstData.MultiSelect = false;
            lstData.Name = "lstData";
            lstData.Size = new Size(286, 222);
            lstData.TabIndex = 0;
            lstData.UseCompatibleStateImageBehavior = false;
            lstData.View = View.Details;
            lstData.ItemActivate += lstData_ItemActivate;
            lstData.ItemSelectionChanged += lstData_ItemSelectionChanged;
            // 
            // UGListOptionsForm
            // 
            AcceptButton = btOk;
            AutoScaleDimensions = new SizeF(6F, 13F);
            CancelButton = btCancel;
            ClientSize = new Size(314, 276);
            Controls.Add(panel1);
            Name = "UGListOptionsForm";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            FormClosing += UGListOptionsForm_FormClosing;
            panel1.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
