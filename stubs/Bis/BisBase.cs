// Stand-in for the platform's base library (BisBase.Core) and its secure info (Bis.SecureInfo).
// The encrypted database user store is neither rebuilt nor decoded: the user's name comes back
// with an empty password, and the stand-in database trusts local connections.
namespace BisBase.Core
{
    public static class BisDeclares
    {
        public const string BisRegistryPlatformPath = "SOFTWARE\\Platform";
        /// <summary>
        /// Name of the registry value that holds the installation folder.
        /// </summary>
        public const string LoginServerInstallationPath = "InstallationPath";
    }

    public static class BISEventLogDeclares
    {
        public const string BISEventLog_WriterUserName = "LogbuchWriter";
    }

    public static class BISDBUserHelper
    {
        /// <summary>
        /// Returns the user's name and password.
        /// </summary>
        public static string[] GetDBUserInfoFromFile(string user, string[] keys)
        {
            return new[] { user, string.Empty };
        }
    }
}

namespace Bis.SecureInfo
{
    public static class Declares
    {
        public static string BIS_CRYPTO_DBUSER_PWHASH() { return string.Empty; }

        public static string BIS_CRYPTO_DBUSER_VIKEY() { return string.Empty; }
    }
}
