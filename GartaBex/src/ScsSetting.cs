namespace GartaBex
{
	class ScsSetting
	{
		// Base address of the device service that the device's client connects to.
		public string Url;
	}
}
