namespace DiskScan.Disks;

/// <summary>
/// <para>
/// <b>Which part of a scanner an empty glass is of.</b>
/// </para>
/// </summary>
public enum Lid
{
	/// <summary>
	/// <para>
	/// <b>Lifted off a flat bed's glass.</b>
	/// </para>
	/// </summary>
	Open,

	/// <summary>
	/// <para>
	/// <b>Shut down on a flat bed's glass.</b>
	/// </para>
	/// </summary>
	Closed,
}
