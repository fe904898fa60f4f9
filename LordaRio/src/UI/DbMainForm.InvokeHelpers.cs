/*
 * Moves updates from other threads onto the main form's UI thread, so these methods touch menu
 * items, the notification splitter, the debug log switch and tab captions only there. Invoke
 * blocks the caller until the delegate has run, while BeginInvoke queues the delegate and returns
 * at once; InvokeSplitterInfo, InvokeAllowConnections and InvokeChangingTabName use BeginInvoke
 * despite their names. Most delegates read state from the shared controller. A small event-args
 * type carries an action for each menu item.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using LordaRio;
using LordaRio.ServiceClasses;
using LordaRio.UI.UserControls;
using LordaRio.UI.UserForms;
using UiCommon.src;

namespace LordaRio.UI
{
	#region EventAargs
	public class UGVisibilityEventArgs : EventArgs
	{
		/// <summary>
		/// Created empty, so readers can enumerate it even when no entries are added.
		/// </summary>
		public Dictionary<UGMenuItems, UGMenuItemsActions> ItemsActions = new Dictionary<UGMenuItems, UGMenuItemsActions>();
	}
	#endregion

	public partial class DbMainForm : Form, IContainer, IMessageFilter, IAutoUpdateMainForm
	{
		private enum TaskBarLocation
		{
			Top = 0,
			Bottom = 1,
			Left = 2,
			Right = 3,
		}
		public void BeginInvokeRemovePassword()
		{

			this.BeginInvoke(new MethodInvoker(delegate()
			{
				this._controller.UpdateLiveServerMode();
			}));
		}

		public void InvokeShowWindow()
		{
			Invoke(new MethodInvoker(delegate()
			{
				this.mShowNotificationPanel.Checked = true;
				this.splitMessages.Panel2Collapsed = false;
			}));
		}
		public void InvokeStateChanged(object state)
		{
			Invoke(new MethodInvoker(delegate()
			{
				// Disconnect items stay enabled unless the state is ST_SAVING during injection;
				// for example, ST_SAVING with IsInjection false still enables them.
				EnableMenuItems(this._disconnectItemsList, (LordaRio.ServiceClasses.State)state != LordaRio.ServiceClasses.State.ST_SAVING || !this._controller.IsInjection);
				// Closing the file is allowed only when idle (ST_NONE) and the client is
				// connected.
				if ((LordaRio.ServiceClasses.State)state == LordaRio.ServiceClasses.State.ST_NONE && this._controller.Client.IsConnected)
				{
					this.mCloseFile.Enabled = true;
				}
				else
				{
					this.mCloseFile.Enabled = false;
				}
				// Help and removal of the log and temp database are enabled only while the state
				// is ST_NONE.
				this.mHelpLM.Enabled = (LordaRio.ServiceClasses.State)state == LordaRio.ServiceClasses.State.ST_NONE;
				this.mRemoveLogAndTempDatabase.Enabled = (LordaRio.ServiceClasses.State)state == LordaRio.ServiceClasses.State.ST_NONE;
			}));
		}

		public void BeginInvokeRequestPassword()
		{
			this.BeginInvoke(new MethodInvoker(delegate()
			{
				UserForms.RequestPasswordForm pr = new UserForms.RequestPasswordForm(this._controller, this.Icon);
				pr.StartPosition = FormStartPosition.CenterParent;
				// Shows the incorrect-password message only for a repeat request on the current
				// file after a password has already been set.
				if (!string.IsNullOrEmpty(this._controller.LastRequestedPasswordFileName)
					&& this._controller.LastRequestedPasswordFileName == this._controller.FileName && !string.IsNullOrEmpty(this._controller.PstPassword))
				{
					pr.ShowIncorrectPasswordMsg();
				}
				// Either way the file is closed: OK stores the password and flags the file for
				// reopening, while cancel clears the password and the flag, both before CloseFile
				// is called.
				if (pr.ShowDialog(this) == DialogResult.OK)
				{
					this._controller.PstPassword = pr.Password;
					this._controller.ReopenPasswordProtectionPstAfterClose = true;
					this._controller.CloseFile(false);
				}
				else
				{
					this._controller.PstPassword = string.Empty;
					this._controller.ReopenPasswordProtectionPstAfterClose = false;
					this._controller.CloseFile(false);
				}
			}));
		}

		public void InvokeSplitterInfo(LordaRio.ServiceClasses.SplitterInfo splitterInfo)
		{
			BeginInvoke(new MethodInvoker(delegate()
			{
				SetSplitterInfoNotify(splitterInfo);
			}));

		}

		public void BeginInvokeMessagePanel(bool enable)
		{
			BeginInvoke(new MethodInvoker(delegate()
			{
				this.mShowNotificationPanel.Checked = enable;
				this.splitMessages.Panel2Collapsed = !enable;
			}));
		}

		public void BeginInvokeExtendedLog(bool enable)
		{
			BeginInvoke(new MethodInvoker(delegate()
			{
				// Convert.ToInt32 turns the flag into 1 or 0 for SetDebug.
				this.serviceButtons1.SetDebug(this._controller, Convert.ToInt32(enable));
				this.mExtendedLogPanel.Checked = enable;
			})); 
		}

		/// <summary>
		/// Same as BeginInvokeExtendedLog, but the caller waits until the UI thread has applied it.
		/// </summary>
		public void InvokeExtendedLog(bool enable)
		{
			Invoke(new MethodInvoker(delegate()
			{
				this.serviceButtons1.SetDebug(this._controller, Convert.ToInt32(enable));
				this.mExtendedLogPanel.Checked = enable;
			}));
		}

		public void InvokeAllowConnections(bool state)
		{
			BeginInvoke(new MethodInvoker(delegate()
			{
				// The menu item is enabled when state is false and disabled when it is true.
				this.mAllowConnections.Enabled = !state;
			}));
		}

		public void InvokeChangingTabName(TabPage tabPage, string caption)
		{
			// Queued, so the caption may change only after this method has returned.
			BeginInvoke(new MethodInvoker(delegate()
			{
				tabPage.Text = caption;
			}));
		}
	}
}
