// Placeholder effect for the engine (the DirectX stand-in does no rendering).
float4x4 World;
float4x4 ViewProj;
technique t
{
    pass P0
    {
    }
}
technique tUV
{
    pass P0
    {
    }
}
technique t1
{
    pass P0
    {
    }
}
