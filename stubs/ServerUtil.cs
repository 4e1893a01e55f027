// Stand-in for the media server's utilities: the file system path and the delegate user are read from the
// ServerUtil registry key beside XmlImport, and are empty when absent (NAS-attached storage).
using Microsoft.Win32;

namespace GrassValley.Utility.ServerUtil
{
    public static class ServerUtil
    {
        private const string RegKeyServerUtil = @"HKEY_LOCAL_MACHINE\Software\Grass Valley Group\ServerUtil";

        public static void GetFileSystemPath(out string hostName, out string shareName)
        {
            hostName = GetValue("HostName");
            shareName = GetValue("ShareName");
        }

        public static void GetDelegateUserInfo(out string domain, out string userName, out string password)
        {
            domain = GetValue("Domain");
            userName = GetValue("UserName");
            password = GetValue("Password");
        }

        private static string GetValue(string valueName)
        {
            return (string)Registry.GetValue(RegKeyServerUtil, valueName, "") ?? "";
        }
    }
}
