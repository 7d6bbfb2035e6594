/*
 * Assigns fixed integer codes to input events: pointer moves, mouse buttons, clicks, scroll, keys
 * and Ctrl+Alt+Del. None is zero.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace NortaRel.Core;

public enum InputBinaryOpcode
{
	None = 0,

	Move = 1,
	LeftDown = 2,
	LeftUp = 3,
	RightDown = 4,
	RightUp = 5,
	LeftClick = 6,
	RightClick = 7,
	DoubleClick = 8,
	Scroll = 9,
	KeyDown = 10,
	KeyUp = 11,
	CtrlAltDel = 12,
	MiddleDown = 13,
	MiddleUp = 14,
	X1Down = 15,
	X1Up = 16,
	X2Down = 17,
	X2Up = 18,
}
