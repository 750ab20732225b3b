// Stand-in for the UACHelper library (UAC elevation checks), which is not served: only the member
// the program calls. Elevated means the process runs in the Administrators role, which under Mono
// is the root account.
using System.Security.Principal;

namespace UACHelper
{
    public static class UACHelper
    {
        public static bool IsElevated =>
            new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
