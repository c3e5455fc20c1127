float4x4 World;
float4x4 View;
float4x4 Proj;
float4 LightDir;
float4 EyeLocation;
float4 Mis;
float4 Mis2;
struct VS_OUT { float4 Pos : POSITION; float4 Diff : COLOR0; };
VS_OUT VS(float4 Pos : POSITION, float3 Normal : NORMAL)
{
	VS_OUT o;
	o.Pos = mul(mul(mul(Pos, World), View), Proj);
	o.Diff = float4(0.2, 0.2, 0.2, Mis2.x) * max(0.3, dot(normalize(mul(Normal, (float3x3)World)), LightDir.xyz));
	return o;
}
technique NoBlur
{
	pass P0
	{
		VertexShader = compile vs_1_1 VS();
		PixelShader = NULL;
	}
}
technique Blur
{
	pass P0
	{
		VertexShader = compile vs_1_1 VS();
		PixelShader = NULL;
	}
}
technique BladeBlur
{
	pass P0
	{
		VertexShader = compile vs_1_1 VS();
		PixelShader = NULL;
	}
}
technique BladeNoBlur
{
	pass P0
	{
		VertexShader = compile vs_1_1 VS();
		PixelShader = NULL;
	}
}
technique RoundBlur
{
	pass P0
	{
		VertexShader = compile vs_1_1 VS();
		PixelShader = NULL;
	}
}
