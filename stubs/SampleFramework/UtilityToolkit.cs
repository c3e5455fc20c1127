// Stand-in for the DirectX SDK sample framework (Microsoft.Samples.DirectX.UtilityToolkit): no rendering or audio output.
// Four Air Battle files import this namespace but use none of its types.
namespace Microsoft.Samples.DirectX.UtilityToolkit
{
}
