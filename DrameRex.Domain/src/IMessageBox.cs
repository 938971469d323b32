namespace DrameRex.Domain
{
    /// <summary>
    /// Message boxes shown to the user.
    /// </summary>
    public interface IMessageBox
    {
        /// <summary>
        /// Shows a message with an OK button.
        /// </summary>
        void Alert(string message, string caption);

        /// <summary>
        /// Asks OK / Cancel; true for OK.
        /// </summary>
        bool OKCancel(string message, string caption);

        /// <summary>
        /// Asks Yes / No; true for Yes.
        /// </summary>
        bool YesNo(string message, string caption);

        /// <summary>
        /// Shows a message without an owner window.
        /// </summary>
        void OwnerlessAlert(string message, string caption);
    }
}
