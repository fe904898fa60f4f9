/*
 * Base user control that registers with a UGController publisher and reacts to commands delivered
 * through Notification: hiding, showing and enabling itself and every control it has collected,
 * and asking the publisher to collapse or expand splitter panels. ControlFiller flattens the child
 * tree into a private list by recursing through AddControl, and AddSingleControl appends single
 * entries. ContainerName and ControlOwned decide which commands a container answers, and
 * InitDelegates is the hook derived classes override; it runs when a publisher arrives through the
 * one-argument SetPublisher or the SetPublisher command. It also forwards mouse-wheel scrolling to
 * the child under the cursor and finds the id of the enclosing UGWorkspace.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LordaRio.ServiceClasses;
using LordaRio.UI;
using Win32Types;
using Microsoft.API;
using LordaRio.UI.Controls;
using LordaRio.Resources;

namespace LordaRio.UI.UserControls
{
    public class UGContainer : UserControl, IContainer
    {
        public delegate void EmptyDel();

        public delegate void LogDelegate(LogType type, string message);

        /// <summary>
        /// Flat list of descendant controls that ShowAll, HideAll and the EnableCtrl command walk;
        /// entries are only ever appended, so each ControlFiller call adds the whole tree again.
        /// </summary>
        private readonly List<Control> _controlsCollection;
        /// <summary>
        /// Compared with the string carried by HideCtrl, ShowCtrl and EnableCtrl; protected so a
        /// derived class can give itself a different name, otherwise it answers only to
        /// "UGContainer".
        /// </summary>
        protected string ContainerName = "UGContainer";

        protected UGController mPublisher;

        public bool FromEs;

        public UGContainer()
        {
            _controlsCollection = new List<Control>();
        }

        /// <summary>
        /// Adds each direct child and then, through AddControl, that child's whole subtree, depth
        /// first; must run after the child controls exist, or the list stays empty.
        /// </summary>
        protected void ControlFiller()
        {
            foreach (Control c in Controls)
            {
                _controlsCollection.Add(c);
                AddControl(c);
            }
        }

        public ControlOwned ControlOwned { get; set; }

        public static SplitterInfo ConstructSplitterInfo(SplitterInfo.SplitterId splitNum, int panelNum, bool state)
        {
            return new SplitterInfo()
            {
                Splitter = splitNum,
                PanelNum = panelNum,
                Collapsed = state
            };
        }

        public UGController GetPublisher()
        {
            return mPublisher;
        }

        /// <summary>
        /// Registers this container with the publisher and then runs InitDelegates, so overrides
        /// can rely on mPublisher being set.
        /// </summary>
        private void SetPublisher(UGController publisher)
        {
            mPublisher = publisher;
            mPublisher.AddOneControl(this);
            InitDelegates();
        }

        /// <summary>
        /// With setForChildCtrl true the container is also passed to AddControl and a SetPublisher
        /// command is broadcast with an empty toElement, which passes the addressing check in
        /// Notification; InitDelegates is not called directly on this path.
        /// </summary>
        public void SetPublisher(UGController publisher, bool setForChildCtrl)
        {
            if (setForChildCtrl == false)
            {
                SetPublisher(publisher);
                return;
            }

            mPublisher = publisher;
            mPublisher.AddOneControl(this);
            mPublisher.AddControl(this);
            mPublisher.Notify(UGCommand.SetPublisher, mPublisher, "");

        }


        /// <summary>
        /// Adds only the descendants of ctrl, not ctrl itself; recursion depth equals the depth of
        /// the control tree.
        /// </summary>
        private void AddControl(Control ctrl)
        {

            foreach (Control childctrl in ctrl.Controls)
            {
                _controlsCollection.Add(childctrl);
                AddControl(childctrl);
            }


        }

        public void AddSingleControl(Control ctrl)
        {
            _controlsCollection.Add(ctrl);
        }

        public void InitDeleg()
        {
            InitDelegates();
        }

        protected virtual void InitDelegates()
        {
        }

        /// <summary>
        /// Children are shown before the container itself, and Visible is set explicitly after
        /// Show.
        /// </summary>
        protected void ShowAll()
        {
            foreach (var c in _controlsCollection)
            {
                c.Show();
            }
            Show();
            Visible = true;
        }

        private void HideAll()
        {
            foreach (var c in _controlsCollection)
            {
                c.Hide();
            }
            Hide();
            Visible = false;
        }
        /// <summary>
        /// A command is skipped only when toElement is non-empty, differs from
        /// ControlOwned.ToString() and the command is not ControllerInitialized; for example
        /// toElement "" or one equal to this container's ControlOwned name is handled.
        /// </summary>
        public virtual void Notification(UGCommand command, object obj, string toElement = "")
        {
            if (
                ControlOwned.ToString() != toElement       //! it's not my subscriber
                && !string.IsNullOrEmpty(toElement)        //! send to all devices
                && command != UGCommand.ControllerInitialized
                ) return;

            switch (command)
            {
                case UGCommand.SetPublisher:
                    // Only the first publisher is adopted; a later SetPublisher command leaves
                    // mPublisher and the delegates unchanged.
                    if (mPublisher == null)
                    {
                        mPublisher = (UGController)obj;
                        InitDelegates();
                    }
                    break;


                // A null obj hides the container unconditionally; a name hides it only when it
                // equals ContainerName. UGListControl maps to panel 1 and UGPreviewTab to panel 2
                // of the Preview splitter, or of EsPreview when ControlOwned is Destination, and
                // the request is addressed back to this container's own ControlOwned.
                case UGCommand.HideCtrl:
                    if (obj != null)
                    {
                        string containerName = obj as string;
                        if (containerName != ContainerName)
                        {
                            return;
                        }
                        if (containerName == "UGListControl")
                        {
                            SplitterInfo splitterInfo = ConstructSplitterInfo(SplitterInfo.SplitterId.Preview, 1, true);
                            if (ControlOwned == ControlOwned.Destination)
                            {
                                splitterInfo = ConstructSplitterInfo(SplitterInfo.SplitterId.EsPreview, 1, true);
                            }
                            mPublisher.Notify(UGCommand.SetSplitterInfo, splitterInfo, ControlOwned.ToString());
                        }
                        if (containerName == "UGPreviewTab")
                        {
                            SplitterInfo splitterInfo = ConstructSplitterInfo(SplitterInfo.SplitterId.Preview, 2, true);
                            if (ControlOwned == ControlOwned.Destination)
                            {
                                splitterInfo = ConstructSplitterInfo(SplitterInfo.SplitterId.EsPreview, 2, true);
                            }
                            mPublisher.Notify(UGCommand.SetSplitterInfo, splitterInfo, ControlOwned.ToString());
                        }
                    }

                    // HideAll touches controls, so it is marshalled with Invoke when called off
                    // the UI thread; Invoke blocks until it finishes.
                    var hideEasy = new EmptyDel(HideAll);
                    if (InvokeRequired)
                        Invoke(hideEasy);
                    else
                        hideEasy();
                    break;


                // Mirrors HideCtrl with Collapsed false; the splitter expansion is sent before the
                // NeedStopActions check, so a Source container can expand its panel yet stay
                // hidden.
                case UGCommand.ShowCtrl:

                    if (obj != null)
                    {
                        string containerName = obj as string;
                        if (containerName != ContainerName)
                        {
                            return;
                        }
                        if (containerName == "UGListControl")
                        {
                            SplitterInfo splitterInfo = ConstructSplitterInfo(SplitterInfo.SplitterId.Preview, 1, false);
                            if (ControlOwned == ControlOwned.Destination)
                            {
                                splitterInfo = ConstructSplitterInfo(SplitterInfo.SplitterId.EsPreview, 1, false);
                            }
                            mPublisher.Notify(UGCommand.SetSplitterInfo, splitterInfo, ControlOwned.ToString());
                        }
                        if (containerName == "UGPreviewTab")
                        {
                            SplitterInfo splitterInfo = ConstructSplitterInfo(SplitterInfo.SplitterId.Preview, 2, false);
                            if (ControlOwned == ControlOwned.Destination)
                            {
                                splitterInfo = ConstructSplitterInfo(SplitterInfo.SplitterId.EsPreview, 2, false);
                            }
                            mPublisher.Notify(UGCommand.SetSplitterInfo, splitterInfo, ControlOwned.ToString());
                        }
                    }

                    var showEasy = new EmptyDel(ShowAll);
                    // While the publisher reports NeedStopActions, Source containers skip ShowAll;
                    // Destination containers still show.
                    if (mPublisher.NeedStopActions && ControlOwned == ControlOwned.Source)
                    {
                        return;
                    }
                    if (InvokeRequired)
                        Invoke(showEasy);
                    else
                        showEasy();
                    break;

                // Unlike hide and show, a null obj does nothing here; only a matching name enables
                // the container and every collected control, and no command here disables them.
                case UGCommand.EnableCtrl:
                    if (obj != null)
                    {
                        if (obj as string != ContainerName)
                        {
                            return;
                        }
                        Enabled = true;

                        foreach (var c in _controlsCollection)
                        {
                            c.Enabled = true;
                        }
                    }
                    break;

                // Passes the addressing check for any toElement but has no action in this class;
                // overrides of Notification can handle it.
                case UGCommand.ControllerInitialized:
                    break;

            }
        }

        /// <summary>
        /// Default reply for derived classes that do not answer queries.
        /// </summary>
        public virtual object Query(UGCommand command, object obj, string toElement = "")
        {
            return null;
        }


        /// <summary>
        /// Draws a fully transparent 32 by 32 bitmap and turns it into an Icon; the clone is taken
        /// before DestroyIcon so the returned Icon survives the native handle, and the caller owns
        /// it.
        /// </summary>
        protected Icon CreateTransparentIcon()
        {
            var transCurBitmap = new Bitmap(32, 32);
            Graphics transCurGraphics = Graphics.FromImage(transCurBitmap);
            transCurGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            transCurGraphics.FillRectangle(Brushes.Transparent, new Rectangle(0, 0, transCurBitmap.Width, transCurBitmap.Height));
            IntPtr iconHandle = transCurBitmap.GetHicon();
            /* create a garbage collectable copy of the unmanaged icon */
            Icon transparentCur = Icon.FromHandle(iconHandle).Clone() as Icon;
            /* destroy the unmanaged icon */
            NativeMethods.DestroyIcon(iconHandle);
            transCurGraphics.Dispose();
            transCurBitmap.Dispose();
            return transparentCur;
        }
        public enum ScrollDirection
        {
            Up,
            Down
        }

        /// <summary>
        /// p is in screen coordinates and is converted to client coordinates; only a direct child
        /// is found. Each 120-unit wheel notch sends MouseWheelScrollLines WM_VSCROLL messages:
        /// delta -240 with 3 lines sends 6 SB_LINEDOWN messages, while delta 60 sends none because
        /// of integer division.
        /// </summary>
        public virtual void PerformContextScroll(Point p, int delta)
        {
            var control = GetChildAtPoint(PointToClient(p));
            if (control == null) return;

            // Tab controls do their own hit testing, so the screen point is passed on unchanged.
            if (control is UGTabControl)
            {
                ((UGTabControl)control).PerformContextScroll(p, delta);
                return;
            }

            var direction = GetScrollDirection(delta);
            switch (direction)
            {
                case ScrollDirection.Up:
                    for (var i = 0; i < (Math.Abs(delta / 120) * SystemInformation.MouseWheelScrollLines); i++)
                    {
                        // wParam 0 is SB_LINEUP.
                        Win32.SendMessage(control.Handle, Win32.WM_VSCROLL, 0, 0);
                    }
                    break;

                case ScrollDirection.Down:
                    for (var i = 0; i < (Math.Abs(delta / 120) * SystemInformation.MouseWheelScrollLines); i++)
                    {
                        Win32.SendMessage(control.Handle, Win32.WM_VSCROLL, Win32.SB_LINEDOWN, 0);
                    }
                    break;
            }
        }

        /// <summary>
        /// A delta of zero counts as Up.
        /// </summary>
        public static ScrollDirection GetScrollDirection(int delta)
        {
            return delta >= 0
                 ? ScrollDirection.Up
                 : ScrollDirection.Down;

        }


        /// <summary>
        /// Walks up the Parent chain from ctrl itself and returns the first UGWorkspace found, or
        /// null at the top of the tree.
        /// </summary>
        private UGWorkspace GetWorkspace(Control ctrl)
        {
            /* 1.find first if control is UGWorkspace */
            UGWorkspace ugWorkspace = ctrl as UGWorkspace;
            if (ugWorkspace != null)
            {
                return ugWorkspace;
            }

            if (ctrl.Parent == null) 
                return null;

            UGWorkspace workspaceParent = ctrl.Parent as UGWorkspace;

            if (workspaceParent != null)
            {
                return workspaceParent;
            }

            return GetWorkspace(ctrl.Parent);
        }

        public int WorkspaceId
        {
            get
            {
                var ws = GetWorkspace(this);
                // -1 means the container is not inside any UGWorkspace.
                return ws != null ? ws.Id : -1;
            }
        }

        /// <summary>
        /// Runs method synchronously on the control's thread; if the handle does not exist yet or
        /// the control is disposed, method is skipped and only a warning naming it is logged.
        /// </summary>
        public static void InvokeIfRequired(MethodInvoker method, Control control)
        {
            if (control.IsHandleCreated && !control.IsDisposed)
            {
                if (control.InvokeRequired)
                    control.Invoke(method);
                else
                    method();
            }
            else
            {
                Logger.Log(LogType.Warning, string.Format("[WARNING]Couldn't invoke {0}.", method.Method), false);
            }
        }

        /// <summary>
        /// Same as the static overload, with this container as the target control.
        /// </summary>
        protected void InvokeIfRequired(MethodInvoker method)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                if (InvokeRequired)
                    Invoke(method);
                else
                    method();
            }
            else
            {
                Logger.Log(LogType.Warning, string.Format("[WARNING]Couldn't invoke {0}.", method.Method), false);
            }
        }
    }
}
