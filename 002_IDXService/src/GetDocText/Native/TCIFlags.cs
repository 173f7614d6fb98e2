namespace GetDocText.Native
{
    /// <summary>
    /// These are alternative choices, not bits: TCI_SRCFONTSIG is 3, which equals the other two
    /// ORed together.
    /// </summary>
    internal enum TCIFlags
    {
        // http://msdn.microsoft.com/en-us/library/windows/desktop/dd317756%28v=vs.85%29.aspx

        // The lpSrc parameter is a character set value.
        TCI_SRCCHARSET = 0x00000001,

        //The lpSrc parameter is a code page value.
        TCI_SRCCODEPAGE = 0x00000002,

        // The lpSrc parameter is a pointer to a FONTSIGNATURE structure.
        TCI_SRCFONTSIG = 0x00000003
    }
}
