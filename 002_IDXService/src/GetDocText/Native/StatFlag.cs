/*
 * Options for what a stat call returns: 0 is the default, and the other two are single bits.
 */
namespace GetDocText.Native
{
    internal enum StatFlag
    {
        /// <see cref="http://msdn.microsoft.com/en-us/library/windows/desktop/aa379317%28v=vs.85%29.aspx"/>
        STATFLAG_DEFAULT = 0,
        STATFLAG_NONAME = 1,
        STATFLAG_NOOPEN = 2,
    }
}
