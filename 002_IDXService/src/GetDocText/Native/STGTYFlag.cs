/*
 * Storage element types as ints starting at 1, so a default-initialised value of 0 matches no
 * member.
 */
namespace GetDocText.Native
{
    internal enum STGTYFlag
    {
        /// <see cref="http://msdn.microsoft.com/en-us/library/windows/desktop/aa380368%28v=vs.85%29.aspx"/>
        STGTY_STORAGE = 1,
        STGTY_STREAM = 2,
        STGTY_LOCKBYTES = 3,
        STGTY_PROPERTY = 4,
    }
}
