using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AsyncClient.DataTypes.Full;
using LordaRio.Resources;

namespace LordaRio.UI.UserForms
{
    public class StandardInjectionStruct
    {
        public UI.Controls.UGTreeNode Mailbox;
        public bool Found;
        public AsyncClient.DataTypes.Full.ObjId DestinationId;
        public injector.ConnectionParameters ConnectParameters;
    }

    public class UGFormManager : UI.UserControls.UGContainer
    {
        public UGSplashScreen MActiveForm; 
        private readonly Form _parent;
        private readonly ImageList _imList = new ImageList();

        public UGFormManager(Form par)
        {
            _parent = par;
        }

        /// <summary>
        /// Dispatches on form.IdDialog. The checks are separate ifs, so an id that matches none of
        /// them still returns 0.
        /// </summary>
        public int ShowForm(UserForm form, Icon icon, string caption, Icon bodyIcon, bool pauseUi, Icon pictureIcon = null)
        {
            if (pauseUi)
                mPublisher.Notify(ServiceClasses.UGCommand.SendTimerInfo, ServiceClasses.TimerStateInfo.ST_PAUSE);

            int returnValue = 0;
            // The hyperlink form's result is ignored, and this branch always returns 0.
            if (form.IdDialog == UInt32.MaxValue)
            {
                UGForm loginForm = pictureIcon == null ? new UGHyperLinkForm(form, icon, caption, false) : new UGHyperLinkForm(form, icon, caption, false, pictureIcon);
                loginForm.ShowDialog(_parent);
                returnValue = 0;
            }

            if (form.IdDialog == 0 
                || form.IdDialog == 1
                || form.IdDialog == 3
                || form.IdDialog == 4)
            {
                if (form.IdDialog == 4)
                    caption += " | Licensing Advisory";

                if (form.IdDialog == 3)
                    caption += " | Database Size Limit Exceeded";

                UGYesNoForm yesNoForm = new UGYesNoForm(form, icon, caption, bodyIcon, false);
                // Published before ShowDialog, because ShowDialog blocks until the form closes.
                mPublisher.Notify(ServiceClasses.UGCommand.SetLastShownYesNoForm, yesNoForm);

                yesNoForm.ShowDialog(_parent);
                returnValue = yesNoForm.ReturnValue;
            }

            if (form.IdDialog == 2)
            {
                CustomSettingsForm customYesNoForm = new CustomSettingsForm(form, icon, caption);
                // Hotkeys stay off only while the settings form is modal and are switched back on
                // after it closes.
                mPublisher.Notify(ServiceClasses.UGCommand.EnableHotkeys, false);
                customYesNoForm.ShowDialog(_parent);
                mPublisher.Notify(ServiceClasses.UGCommand.EnableHotkeys, true);
                returnValue = customYesNoForm.ReturnValue;
            }

            if (form.IdDialog == 5)
            {
                System.Windows.Forms.OpenFileDialog folderBrowser = new System.Windows.Forms.OpenFileDialog();
                folderBrowser.Filter = GetFileFilter();
                // Controls[0] is the title and Controls[1] the start folder. Controls[4] receives
                // the chosen path, or "" on cancel.
                folderBrowser.InitialDirectory = form.Controls[1].Text;
                
                folderBrowser.Title = form.Controls[0].Text;
                if (folderBrowser.ShowDialog(_parent) == DialogResult.OK)
                {
                    form.Controls[4].Text = folderBrowser.FileName;
                    // 3 means chosen and 2 means cancelled, the same codes UGListOptionsForm
                    // returns.
                    returnValue = 3;
                }
                else
                {
                    form.Controls[4].Text = "";
                    returnValue = 2;
                }
            }

            if (form.IdDialog == 7  
                || form.IdDialog == 6)
            {
                 mPublisher.SetStatus(ServiceClasses.StatusMessagePriority.MP_NORMAL, UGStatusBar.ReadyText);
                UGListOptionsForm  chooseListForm = new UGListOptionsForm(form, icon, form.Controls[0].Text, _imList);
                // Cancelling the list also resets the publisher state to ST_NONE.
                if ( chooseListForm.ShowDialog(_parent) == DialogResult.Cancel)
                    mPublisher.CurrentState = ServiceClasses.State.ST_NONE;
                returnValue = chooseListForm.ReturnValue;
            }

            if (pauseUi)
                mPublisher.Notify(ServiceClasses.UGCommand.SendTimerInfo, ServiceClasses.TimerStateInfo.ST_PAUSE);

            return returnValue;
        }

        /// <summary>
        /// Joins the extension filters with "|" and always appends an all-files entry last. For
        /// example, "Text (*.txt)|*.txt" becomes "Text (*.txt)|*.txt|All Files (*.*)|*.*".
        /// </summary>
        private string GetFileFilter()
        {
            List<string> extensions = mPublisher.GetExtensions();
            extensions.Add("All Files (*.*)|*.*");
            string filter = "";

            foreach (string ext in extensions)
            {
                filter += ext;
                filter += "|";
            }

            // Drops the trailing "|". The string is never empty here because the all-files entry
            // is always added.
            filter = filter.Substring(0, filter.Length - 1);

            return filter;
        }

        public override void Notification(ServiceClasses.UGCommand command, object obj, string toElement = "")
        {
            if (command == ServiceClasses.UGCommand.PrepareToClearMailboxes) 
            {
                // Forwarded to the base only when mPublisher is null. Otherwise the command is
                // dropped.
                if (mPublisher == null)
                    base.Notification(command, obj);
                return;
            }

            if (command == ServiceClasses.UGCommand.SetImageList)
            {
                // Images are copied into _imList, which every list form shares as its small image
                // list.
                EmptyDel addImages = () =>
                {
                    foreach (Image image in ((ImageList)obj).Images)
                        _imList.Images.Add(image);
                };

                if (InvokeRequired)
                {
                    // Invoke runs the copy on the UI thread that owns the image list.
                    Invoke(addImages);
                    return;
                }

                addImages();
            }
        }
    }   
}
