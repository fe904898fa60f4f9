using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using LordaRio.UI;
using Control = System.Windows.Forms.Control;
using IContainer = LordaRio.UI.UserControls.IContainer;

namespace uicommon
{
    /// <summary>
    /// The message bus between the controller and the panels: registered panels receive every
    /// command (Notify) in registration order and are asked questions (Request). Safe to use from
    /// the engine's worker threads; handlers may register panels while a command is delivered.
    /// </summary>
    public class BaseController
    {
        private readonly object _sync = new object();

        /// <summary>
        /// The registered panels, in registration order.
        /// </summary>
        protected List<IContainer> Controls { get; } = new List<IContainer>();

        /// <summary>
        /// How many panels the main window registered; later ones (search workspaces) can be removed.
        /// </summary>
        protected int InitialControlsCount { get; set; }

        /// <summary>
        /// Sends a command to every registered panel; each panel filters on toElement itself.
        /// </summary>
        public void Notify(UGCommand command, object obj = null, string toElement = "")
        {
            // Once the main window is shown all of its panels are registered.
            if (command == UGCommand.ControllerInitialized)
            {
                InitialControlsCount = Controls.Count;
            }
            foreach (IContainer container in Snapshot())
            {
                try
                {
                    container.Notification(command, obj, toElement);
                }
                catch (Exception e)
                {
                    Log(LogType.Error, "Notify " + command + " failed in " + container.GetType().Name + ": " + e);
                }
            }
        }

        /// <summary>
        /// Asks the registered panels in order and returns the first answer, or null.
        /// </summary>
        public object Request(UGCommand command, object obj = null, string toElement = "")
        {
            foreach (IContainer container in Snapshot())
            {
                object answer = container.Query(command, obj, toElement);
                if (answer != null)
                {
                    return answer;
                }
            }
            return null;
        }

        /// <summary>
        /// Shows a status message.
        /// </summary>
        public void SetStatus(UGStatusInfo info)
        {
            Notify(UGCommand.SetStatus, info, "");
        }

        /// <summary>
        /// Shows a status message with optional progress; range -4 asks the status bar to step.
        /// </summary>
        public void SetStatus(StatusMessagePriority priority, string text, int progressValue = -1, int progressRange = -1,
            bool injection = false, ControlOwned owner = ControlOwned.Main)
        {
            SetStatus(new UGStatusInfo(priority, progressValue, progressRange, text, injection, (int)owner));
        }

        /// <summary>
        /// Shows a status message with a read speed and a report table.
        /// </summary>
        public void SetStatusEx(StatusMessagePriority priority, string text, int value, int range, uint readSpeed,
            List<ReportRow> report, bool injection, int workspaceId)
        {
            Notify(UGCommand.SetStatusEx, new UGStatusInfoEx(readSpeed, report, priority, value, range, text, injection, workspaceId), "");
        }

        /// <summary>
        /// Writes a controller log line.
        /// </summary>
        public void Log(LogType type, string text)
        {
            Logger.Log(type, "[UGController]" + text);
        }

        /// <summary>
        /// Registers one panel (once).
        /// </summary>
        public void AddOneControl(IContainer container)
        {
            lock (_sync)
            {
                if (!Controls.Contains(container))
                {
                    Controls.Add(container);
                }
            }
        }

        /// <summary>
        /// Registers a control, if it is a panel, and every panel nested in it.
        /// </summary>
        public void AddControl(Control control)
        {
            if (control is IContainer container)
            {
                AddOneControl(container);
            }
            // Mono lists a split container's Panel2 before its Panel1. Panels register in the
            // Windows order (Panel1 first), which handlers of one event rely on: the tree before
            // the list.
            var split = control as SplitContainer;
            foreach (Control child in split != null ? new Control[] { split.Panel1, split.Panel2 } : control.Controls.Cast<Control>())
            {
                AddControl(child);
            }
        }

        /// <summary>
        /// Unregisters a control and every panel nested in it.
        /// </summary>
        public void RemoveControls(Control control)
        {
            if (control is IContainer container)
            {
                lock (_sync)
                {
                    Controls.Remove(container);
                }
            }
            foreach (Control child in control.Controls)
            {
                RemoveControls(child);
            }
        }

        private List<IContainer> Snapshot()
        {
            lock (_sync)
            {
                return new List<IContainer>(Controls);
            }
        }
    }
}
