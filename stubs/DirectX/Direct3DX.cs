// Stand-in for Managed DirectX 9: does no rendering or audio output.
namespace Microsoft.DirectX.Direct3DX
{
    // The programs import this namespace but use none of its types; a namespace exists in an assembly only through a type.
    internal static class NamespaceMarker { }
}
