/*
 * Defines four message kinds with explicit numeric values from 0 to 3.
 */
namespace ComponentesComunLib.Components;

public enum MessageType
{
    Error = 0,
    Info = 1,
    Warning = 2,
    Success = 3
}
