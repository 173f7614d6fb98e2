namespace MsgReader.Outlook
{
    /// <summary>
    /// Specifies a type of appointment recurrence.
    /// http://msdn.microsoft.com/en-us/library/microsoft.office.interop.outlook.olrecurrencetype%28v=office.15%29.aspx
    /// </summary>
    public enum AppointmentRecurrenceType
    {
        /// <summary>
        /// None is -1, so a default value of 0 means Daily, not None.
        /// </summary>
        None = -1,
        Daily = 0,
        Weekly = 1,
        Monthly = 2,
        Yearly = 3
    }
}
