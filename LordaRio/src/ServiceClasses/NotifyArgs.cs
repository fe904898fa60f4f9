using System.Windows.Forms;
using LordaRio.UI.Controls;

namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// Bus payload aimed at one workspace.
    /// </summary>
    public class NotifyArgs
    {
        public NotifyArgs(int workspaceId, object data)
        {
            WorkspaceId = workspaceId;
            Data = data;
        }

        public int WorkspaceId { get; }
        public object Data { get; }
    }

    /// <summary>
    /// Payload of UGCommand.ReloadFile: the file to open again and how.
    /// </summary>
    public class ReloadFileArgs
    {
        public ReloadFileArgs(string fileName, bool useCache, string logFilesPath = "")
        {
            FileName = fileName;
            UseCache = useCache;
            LogFilesPath = logFilesPath;
        }

        public string FileName { get; }
        public bool UseCache { get; }
        public string LogFilesPath { get; }
    }

    /// <summary>
    /// Payload of UGCommand.ItemsCountGot: a node's item count.
    /// </summary>
    public class ItemsCountNotifyArgs
    {
        public ItemsCountNotifyArgs(UGTreeNode node, int count)
        {
            Node = node;
            Count = count;
        }

        public UGTreeNode Node { get; }
        public int Count { get; }
    }

    /// <summary>
    /// What Utils.ShowWarning shows: a text over an owner window.
    /// </summary>
    public class MessageBoxStruct
    {
        public MessageBoxStruct(Form owner, string text)
        {
            Owner = owner;
            Text = text;
        }

        public Form Owner { get; }
        public string Text { get; }
    }
}
