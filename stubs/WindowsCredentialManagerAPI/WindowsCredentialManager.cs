// A small replacement for the maker's Windows Credential Manager wrapper (not to be had here):
// reads a stored credential, handing on to Meziantou.Framework.Win32.CredentialManager. Only the
// members that aldaRio calls; it works on Windows only.
using Meziantou.Framework.Win32;

namespace WindowsCredentialManagerAPI;

public enum CredentialType
{
    Generic,
}

/// <summary>A stored user name and password.</summary>
public record NetworkCredential(string Username, string Password);

public static class WindowsCredentialManager
{
    /// <summary>The credential stored under the target name, or null when there is none.</summary>
    public static NetworkCredential? GetCredential(string target, CredentialType type = CredentialType.Generic)
    {
        Credential? credential = CredentialManager.ReadCredential(target);
        return credential == null ? null : new NetworkCredential(credential.UserName ?? "", credential.Password ?? "");
    }
}
