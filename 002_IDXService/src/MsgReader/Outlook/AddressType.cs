namespace MsgReader.Outlook
{
    /// <summary>
    /// Specifies the type of Address Book entry. 
    /// http://msdn.microsoft.com/en-us/library/cc820055.aspx
    /// </summary>
    public enum AddressType
    {
        /// <summary>
        /// NoType is 0. Members are numbered by position, so inserting one renumbers every later
        /// member.
        /// </summary>
        NoType,
        X500Dn,
        MsMail,
        Smtp,
        Fax,
        ProfessionalOfficeSystem,
        PersonalDistributionList1,
        PersonalDistributionList2
    }
}
