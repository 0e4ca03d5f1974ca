/// <summary>
/// Selects how the program runs; Unknown is the default value, zero.
/// </summary>
public enum OperatingMode
{
	Unknown,
	File,
	DDPS,
	UnixSocket,
}
