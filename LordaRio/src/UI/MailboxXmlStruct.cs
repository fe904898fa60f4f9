using LordaRio.UI.Controls;

namespace LordaRio.UI
{
    /// <summary>
    /// A source mailbox and the XML the engine sent for it (for the export back to the original
    /// mailboxes).
    /// </summary>
    public struct MailboxXmlStruct
    {
        public UGTreeNode Mailbox;
        public string XmlText;
    }
}
