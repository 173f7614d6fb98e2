namespace MsgReader.Outlook
{
    /// <summary>
    /// The FlagStatus enumeration defines the followup status of an item
    /// http://msdn.microsoft.com/en-us/library/microsoft.office.interop.outlook.olflagstatus.aspx
    /// </summary>
    public enum FlagStatus
    {
        /// <summary>
        /// No member has the value 0, so a default FlagStatus matches neither Complete nor Marked.
        /// </summary>
        Complete = 0x00000001,
        Marked = 0x00000002
    }
}
