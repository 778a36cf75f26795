using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AlbeRo.LumenX.Utilities
{
    public static class FileSecurityUtility
    {
        /// <summary>
        /// Gives everyone read and execute access to a file: an ACL entry for Everyone on Windows, read, write and
        /// execute for the user and read and execute for group and others elsewhere.
        /// </summary>
        /// <returns>false when the access rights cannot be set</returns>
        public static bool SetEveryoneAccess(string path)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    var file = new FileInfo(path);
                    FileSecurity security = file.GetAccessControl();
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.ReadAndExecute, AccessControlType.Allow));
                    file.SetAccessControl(security);
                }
                else
                {
                    File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101); // rwxr-xr-x
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
