// Placeholder effect for the engine (the DirectX stand-in does no rendering).
float4x4 World;
float4x4 ViewProj;
technique T
{
    pass P0
    {
    }
}
