using LordaRio.ServiceClasses;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// A subscriber of the controller's message bus.
    /// </summary>
    public interface IContainer
    {
        /// <summary>
        /// Receives a command; an empty toElement means every panel.
        /// </summary>
        void Notification(UGCommand command, object obj, string toElement = "");

        /// <summary>
        /// Answers a question, or returns null when it is not this panel's.
        /// </summary>
        object Query(UGCommand command, object obj, string toElement = "");
    }
}
