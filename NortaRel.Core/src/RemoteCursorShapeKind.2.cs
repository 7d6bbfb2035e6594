/*
 * Fixed numeric codes for remote cursor shapes, from Arrow at 0 to Hidden at 14.
 */
namespace NortaRel.Core;

public enum RemoteCursorShapeKind
{
    Arrow = 0,
    IBeam = 1,
    Wait = 2,
    Cross = 3,
    UpArrow = 4,
    SizeNWSE = 5,
    SizeNESW = 6,
    SizeWE = 7,
    SizeNS = 8,
    SizeAll = 9,
    No = 10,
    Hand = 11,
    AppStarting = 12,
    Help = 13,
    Hidden = 14,
}
