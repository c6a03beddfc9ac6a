namespace Entities
{
	public enum EActType
	{
		/// <summary>
		/// Raise event based on scan result of standard detectors (awareness, pci dss...)
		/// </summary>
		RaiseStandartEvents = 1,

		ContentSearch = 2,

		ScanTask = 3,

		/// <summary>
		/// The last two members are aliases sharing the values 2 and 3.
		/// </summary>
		Backup = ContentSearch,

		EsetScan = ScanTask
	}
}
