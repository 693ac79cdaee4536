using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AntInterface;

/// <summary>
/// Baut einen <see cref="NamedPipeServerStream"/>, dessen Sicherheitsdeskriptor dem aktuellen
/// Benutzer explizit ReadWrite-Zugriff gewährt.
/// </summary>
internal static class PipeServerFactory
{
    /// <summary>
    /// Creates a new server instance with a single-instance limit, so only one client can be
    /// connected to a given name at a time.
    /// </summary>
    public static NamedPipeServerStream Create(string pipeName)
    {
        // Other systems have no pipe ACLs; the pipe is a Unix socket owned by the current user.
        if (!OperatingSystem.IsWindows()) return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1);
        // Uses the Windows identity of the process, so this call depends on Windows.
        var sid = WindowsIdentity.GetCurrent().User!;
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
    }
}
