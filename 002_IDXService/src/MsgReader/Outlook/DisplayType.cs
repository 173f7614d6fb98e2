#pragma warning disable 1591
namespace MsgReader.Outlook
{
    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/office/ff861930.aspx
    /// </summary>
    public enum DisplayType
    {
        /// <summary>
        /// Values run 0 to 6 without gaps. MessagingUser is 0, so a default value reads as
        /// MessagingUser.
        /// </summary>
        MessagingUser = 0x00000000,
        DistributionList = 0x00000001,
        Forum = 0x00000002,
        AutomatedAgent = 0x00000003,
        AddressBook = 0x00000004,
        PrivateDistributionList = 0x00000005,
        RemoteAddressBook = 0x00000006
    }
}
