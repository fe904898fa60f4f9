/*
 * A concrete search control that hides its popup form on request, unless the shared
 * PreventCloseOnLoseFocus flag is set, and then sends SearchFormClosed to the publisher. It also
 * saves and restores the state of a form's input controls. CollectControlsSettings walks the
 * control tree and builds detached copies keyed by control Name. RestoreControlsSettings walks a
 * tree again and copies values back from those copies by Name. Both walks test types in the same
 * order and descend only into GroupBox, Panel and UserControl children, so a saved state lines up
 * with a restore only when control names are unique across the whole tree.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LordaRio.ServiceClasses;

namespace LordaRio.UI.UserControls
{
    public class MiddleSearchControlClass : UGCommonSearchControl
    {
        /// <summary>
        /// Escape in the form's KeyDown handler ends here. While the static flag is set, the form
        /// stays open and no notification is sent.
        /// </summary>
        public override void HideAdvancedSearch()
        {
            if (PreventCloseOnLoseFocus)
                return;
            AdvancedSearchForm.Hide();
            mPublisher.Notify(UGCommand.SearchFormClosed, null, "");
        }

        /// <summary>
        /// Enter and Escape seen by the base ProcessKeyPreview reach these two empty overrides, so
        /// in this class they do nothing beyond the base Escape handling.
        /// </summary>
        public override void CheckStartSearch()
        {
        }

        public override void OnEscapePressed()
        {
        }

        public Dictionary<string, Control> CollectControlsSettings(Control mainControl)
        {
            // Keys are control Names, and nested containers are flattened into the same map. Add
            // throws on a repeated name, and the catch below then returns whatever was collected
            // up to that point.
            Dictionary<string, Control> controlsSettings = new Dictionary<string, Control>();
            try
            {
                foreach (Control control in mainControl.Controls)
                {
                    // Each branch ends with continue, so a control that matches one type is copied
                    // once and is never also descended into as a container.
                    if (control is RadioButton)
                    {
                        RadioButton rb = (RadioButton) control;
                        controlsSettings.Add(rb.Name, new RadioButton {Checked = rb.Checked});
                        continue;
                    }
                    if (control is ComboBox)
                    {
                        ComboBox cb = (ComboBox) control;
                        // Items are copied before SelectedIndex because setting a non-negative
                        // index on an empty ComboBox would be out of range.
                        ComboBox newCb = new ComboBox();
                        foreach (object o in cb.Items)
                        {
                            newCb.Items.Add(o);
                        }
                        newCb.SelectedIndex = cb.SelectedIndex;
                        controlsSettings.Add(cb.Name, newCb);
                        continue;
                    }
                    if (control is RichTextBox)
                    {
                        RichTextBox rtb = (RichTextBox)control;
                        controlsSettings.Add(rtb.Name, new RichTextBox { Text = rtb.Text });
                        continue;
                    }
                    if (control is SqlTableField)
                    {
                        SqlTableField stf = (SqlTableField)control;
                        SqlTableField newSTF = new SqlTableField(stf.Table);
                        newSTF.SetControlCheckState(stf.IsChecked);
                        controlsSettings.Add(stf.Name, newSTF);
                        continue;
                    }
                    if (control is TextBox)
                    {
                        TextBox tb = (TextBox)control;
                        controlsSettings.Add(tb.Name, new TextBox { Text = tb.Text });
                        continue;
                    }
                    if (control is SqlField)
                    {
                        SqlField sf = (SqlField)control;
                        SqlField newSF = new SqlField(sf.KeyField, true) {Value = sf.Value};
                        newSF.SetControlCheckState(sf.Checked);
                        newSF.ConditionIndex = sf.ConditionIndex;
                        newSF.Value = sf.Value;
                        controlsSettings.Add(sf.Name, newSF);
                        continue;
                    }
                    if (control is GroupBox || control is Panel || control is UserControl)
                    {
                        // The nested call has its own catch, so a failure inside a child container
                        // is logged there and its partial results are still merged here.
                        foreach (KeyValuePair<string, Control> _pair in CollectControlsSettings(control))
                        {
                            controlsSettings.Add(_pair.Key, _pair.Value);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                const string v = "Error saving sql search form state: ";
                Logger.Log(LogType.Error, v + exc.Message, false);
            }
            return controlsSettings;
        }

        /// <summary>
        /// Controls whose Name is not in the map are left unchanged. Because the catch wraps the
        /// whole loop, an exception stops restoring the remaining siblings at this level, though
        /// nested calls catch their own.
        /// </summary>
        public void RestoreControlsSettings(Control restoringControl, Dictionary<string, Control> controlsSettings)
        {
            try
            {
                foreach (Control control in restoringControl.Controls)
                {
                    if (control is RadioButton)
                    {
                        RadioButton rb = (RadioButton)control;
                        if (controlsSettings.ContainsKey(rb.Name))
                        {
                            rb.Checked = ((RadioButton)controlsSettings[rb.Name]).Checked;
                        }
                        continue;
                    }
                    if (control is ComboBox)
                    {
                        ComboBox cb = (ComboBox)control;
                        if (controlsSettings.ContainsKey(cb.Name))
                        {
                            ComboBox newcb = (ComboBox) controlsSettings[cb.Name];
                            // The stored index is applied only if the current list has at least as
                            // many items as the saved one, which keeps it in range. Saved 3 items
                            // with index 2 against 5 current items sets index 2; against 2 items
                            // it is skipped. Only the position is restored, not the item.
                            if (newcb.Items.Count <= cb.Items.Count)
                            {
                                cb.SelectedIndex = newcb.SelectedIndex;
                            }
                        }
                        continue;
                    }
                    if (control is RichTextBox)
                    {
                        RichTextBox rtb = (RichTextBox)control;
                        if (controlsSettings.ContainsKey(control.Name))
                        {
                            rtb.Text = ((RichTextBox) controlsSettings[rtb.Name]).Text;
                        }
                        continue;
                    }
                    if (control is SqlTableField)
                    {
                        SqlTableField stf = (SqlTableField)control;
                        if (controlsSettings.ContainsKey(stf.Name))
                        {
                            stf.SetControlCheckState(((SqlTableField)controlsSettings[stf.Name]).IsChecked);
                        }
                        continue;
                    }
                    if (control is TextBox)
                    {
                        TextBox tb = (TextBox)control;
                        if (controlsSettings.ContainsKey(tb.Name))
                        {
                            tb.Text = ((TextBox)controlsSettings[tb.Name]).Text;
                        }
                        continue;
                    }
                    if (control is SqlField)
                    {
                        SqlField sf = (SqlField)control;
                        if (controlsSettings.ContainsKey(sf.Name))
                        {
                            SqlField newSF = (SqlField)controlsSettings[sf.Name];
                            sf.SetControlCheckState(newSF.Checked);
                            sf.ConditionIndex = newSF.ConditionIndex;
                            sf.Value = newSF.Value;
                            sf.Visible = newSF.Visible;
                        }
                        continue;
                    }
                    if (control is GroupBox || control is Panel || control is UserControl)
                    {
                        RestoreControlsSettings(control, controlsSettings);
                    }
                }
            }
            catch (Exception exc)
            {
                const string v = "Error restoring sql search form state: ";
                Logger.Log(LogType.Error, v + exc.Message, false);
            }
        }
    }
}
