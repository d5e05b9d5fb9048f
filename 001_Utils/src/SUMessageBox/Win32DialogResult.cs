namespace SUMessageBox
{
    /// <summary>
    /// The answer of Win32Dialog, SUMessageBox's exit code; the System Update add-in maps the exit code back.
    /// </summary>
    public enum Win32DialogResult
    {
        /// <summary>
        /// Closed by its close button
        /// </summary>
        Close = -3,
        /// <summary>
        /// Primary button
        /// </summary>
        OK_YES = -4,
        /// <summary>
        /// Secondary button
        /// </summary>
        NO_Cancel = -5,
        /// <summary>
        /// No answer came from the dialog
        /// </summary>
        UnExpected = -6,
        /// <summary>
        /// Not shown, the user is in do not disturb mode
        /// </summary>
        CanceledForDND = -7,
        /// <summary>
        /// Third button
        /// </summary>
        Later = -8,
        /// <summary>
        /// Closed by itself, with a Later button
        /// </summary>
        Timeout_Later = -9,
        /// <summary>
        /// Closed by itself, without a Later button
        /// </summary>
        Timeout_Cancel = -10,
        /// <summary>
        /// OK or Yes of the plain message box shown in place of the dialog
        /// </summary>
        OK = OK_YES,
        /// <summary>
        /// Other answers of the plain message box shown in place of the dialog
        /// </summary>
        UserCancel = NO_Cancel
    }
}
