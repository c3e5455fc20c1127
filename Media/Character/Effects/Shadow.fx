// Placeholder effect for the engine (the DirectX stand-in does no rendering).
float4x4 World;
float4x4 ViewProj;
technique TN
{
    pass P0
    {
    }
}
technique TB
{
    pass P0
    {
    }
}
