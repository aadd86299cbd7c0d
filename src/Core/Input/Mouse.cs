/*
 * Mouse actions and buttons used to describe pointer input events.
 */
namespace RemoteDesktop.Core.Input;

public enum MouseAction { Down, Up, Move, Wheel }

public enum MouseButton { Left, Right, Middle }
