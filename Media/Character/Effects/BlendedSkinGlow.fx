// Placeholder effect for the engine (the DirectX stand-in does no rendering).
int MATRIX_PALETTE_SIZE = 26;
float4x4 World;
float4x4 ViewProj;
technique t0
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
technique t2
{
    pass P0
    {
    }
}
