using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace TelroVo.SPChainGang.Core.Util
{
    /// <summary>
    /// Numeric values match the Win32 LOGON32_PROVIDER constants that LogonUser expects.
    /// </summary>
    public enum LogonProvider
    {
        /// <summary>
        /// Use the standard logon provider for the system. 
        /// The default security provider is negotiate, unless you pass NULL for the domain name and the user name 
        /// is not in UPN format. In this case, the default provider is NTLM. 
        /// NOTE: Windows 2000/NT:   The default security provider is NTLM.
        /// </summary>
        Default = 0
    }

    /// <summary>
    /// Numeric values are the Win32 LOGON32_LOGON constants; gaps such as 6 are not defined here,
    /// so the values must not be renumbered.
    /// </summary>
    public enum LogonType
    {
        // This logon type is intended for users who will be interactively using the computer, such as a user being 
        // logged on by a terminal server, remote shell, or similar process. 
        // This logon type has the additional expense of caching logon information for disconnected operations, and is 
        // therefore inappropriate for some client/server applications, such as a mail server.
        Interactive = 2,

        // This logon type is intended for high performance servers to authenticate clear text passwords.
        // LogonUser does not cache credentials for this logon type.
        Network = 3,

        // This logon type is intended for batch servers, where processes may be executing on behalf of a user without 
        // their direct intervention. This type is also for higher performance servers that process many clear-text
        // authentication attempts at a time, such as mail or Web servers. 
        // LogonUser does not cache credentials for this logon type.
        Batch = 4,

        // Indicates a service-type logon. The account provided must have the service privilege enabled. 
        Service = 5,

        // This logon type is for GINA DLLs that log on users who will be interactively using the computer. 
        // This logon type can generate a unique audit record that shows when the workstation was unlocked. 
        Unlock = 7,

        // This logon type preserves the name and password in the authentication package, which allows the server to make 
        // connections to other network servers while impersonating the client. A server can accept plaintext credentials 
        // from a client, call LogonUser, verify that the user can access the system across the network, and still 
        // communicate with other servers.
        // NOTE: Windows NT:  This value is not supported. 
        NetworkCleartText = 8,

        // This logon type allows the caller to clone its current token and specify new credentials for outbound connections.
        // The new logon session has the same local identity, but uses different credentials for other network connections. 
        // NOTE: This logon type is supported only by the LOGON32_PROVIDER_WINNT50 logon provider.
        // NOTE: Windows NT:  This value is not supported. 
        NewCredentials = 9
    }

    /// <summary>
    /// None is 0, so a default-initialised value means no built-in account is chosen.
    /// </summary>
    public enum BuiltinUser
    {
        None = 0,
        LocalService,
        NetworkService
    }
}
