float4x4 World;
float4x4 View;
float4x4 Proj;
float4x4 WorldPrev;
float Trail;
float4 VS(float4 Pos : POSITION) : POSITION
{
	return mul(mul(mul(Pos, Pos.z < 0 ? World : WorldPrev), View), Proj);
}
float4 PS() : COLOR
{
	return float4(1.0, 0.6, 0.2, 0.5);
}
technique Thrust
{
	pass P0
	{
		AlphaBlendEnable = true;
		SrcBlend = One;
		DestBlend = One;
		VertexShader = compile vs_2_0 VS();
		PixelShader = compile ps_2_0 PS();
	}
}
