float4x4 World;
float4x4 View;
float4x4 Proj;
float4 FlameColor;
float4 CoreColor;
float4 VS(float4 Pos : POSITION) : POSITION
{
	return mul(mul(mul(Pos, World), View), Proj);
}
float4 PS() : COLOR
{
	return FlameColor + CoreColor * 0.5;
}
technique Blur
{
	pass P0
	{
		AlphaBlendEnable = true;
		SrcBlend = SrcAlpha;
		DestBlend = One;
		VertexShader = compile vs_2_0 VS();
		PixelShader = compile ps_2_0 PS();
	}
}
