/*
 * Address book entry types as 32-bit codes: 0 to 6 for users, lists and mailboxes, then 0x100 to
 * 0x102 for containers, templates and one-off users, and 0x200 for search.
 */
namespace MsgReader.Outlook
{
    /// <summary>
    /// Specifies the type of Address Book entry.
    /// http://msdn.microsoft.com/en-us/library/cc842307.aspx
    /// </summary>
    public enum AddressBookEntryIdType
    {
        LocalMailUser = 0x00000000,
        DistributionList = 0x00000001,
        BulletinBoardOrPublicFolder = 0x00000002,
        AutomatedMailBox = 0x00000003,
        OrganizationalMailBox = 0x00000004,
        PrivateDistributionList = 0x00000005,
        RemoteMailUser = 0x00000006,
        Container = 0x00000100,
        Template = 0x00000101,
        OneOffUser = 0x00000102,
        Search = 0x00000200
    }
}
