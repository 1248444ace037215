// Stands in for the native secured-invitation signature checker (RDPSecuredInvitationHashImpl, 037); the
// algorithm is not available, see Module1.akh.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public struct RDPSecuredInvitationHashImpl
{
}
