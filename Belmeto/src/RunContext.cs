using System.Security.Principal;

namespace Belmeto.Env
{
    public static class RunContext
    {
        /// <summary>
        /// True when the process runs in the administrator role.
        /// </summary>
        public static bool IsElevated =>
            new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
