/*
 * Captures the Windows identity name of the running process once, on first use, and returns that
 * cached value.
 */
using System.Security.Principal;

namespace GarleVik.Session
{
    public static class ActiveUser
    {
        private static readonly string ActiveUserUserName;

        static ActiveUser()
        {
            ActiveUserUserName = WindowsIdentity.GetCurrent().Name;

        }

        public static string UserName => ActiveUserUserName;
    }
}
