using System.Runtime.InteropServices;

namespace GetDocText.Native
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/aa380142.aspx
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0000000D-0000-0000-C000-000000000046")]
    internal interface IEnumSTATSTG
    {
        /// <see cref="https://msdn.microsoft.com/en-us/library/aa380154.aspx"/>
        int Next(uint celt, out System.Runtime.InteropServices.STATSTG rgelt, out uint pceltFetched);

        /// <see cref="https://msdn.microsoft.com/en-us/library/aa380164.aspx"/>
        int RemoteNext(uint celt, out System.Runtime.InteropServices.STATSTG rgelt, out uint pceltFetched);

        /// <see cref="https://msdn.microsoft.com/en-us/library/aa380168.aspx"/>
        int Skip(uint celt);

        /// <see cref="https://msdn.microsoft.com/en-us/library/aa380156.aspx"/>
        int Reset();

        /// <see cref="https://msdn.microsoft.com/en-us/library/aa380151.aspx"/>
        int Clone(out IEnumSTATSTG ppenum);
    }
}
