// Stand-in for the maker's licence server, which cannot be had here. It refuses every key, so an
// instance stays the basic edition.
namespace Licensing
{
    public static class LicenseServer
    {
        /// <summary>
        /// Asks the server to allocate the key to the instance: always refused.
        /// </summary>
        public static bool Allocate(string licenseKey, string instanceName)
        {
            return false;
        }

        /// <summary>
        /// Asks the server whether the key still belongs to the instance: always refused.
        /// </summary>
        public static bool Check(string licenseKey, string instanceName)
        {
            return false;
        }
    }
}
