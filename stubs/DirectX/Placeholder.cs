// Stand-in for Managed DirectX 9: does no rendering or audio output.
namespace Microsoft.DirectX.Direct3DX { }
