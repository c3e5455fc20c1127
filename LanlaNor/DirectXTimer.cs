/*
 * Declares seven named values for choosing a timer command; it holds no logic.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.Direct3DX;

public enum DirectXTimer
{
	Reset,
	Start,
	Stop,
	Advance,
	GetAbsoluteTime,
	GetApplicationTime,
	GetElapsedTime
}
