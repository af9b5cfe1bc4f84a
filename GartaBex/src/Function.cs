/*
 * Stores a device's service URL under its name in an XML configuration file in the user's
 * application-data folder, then reads it back to open an HTTP client that registers the device
 * with a PUT to devices/{name} and removes it with a DELETE. Calls must come in order:
 * UpdateConfiguration sets the name that the other two methods use, and CreateDeviceClient creates
 * the client that CloseDeviceClient sends with.
 */
using System;
using System.IO;
using System.Net.Http;

namespace GartaBex
{
	class Function
	{
		private static string configFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GartaBex", "configuration.xml");

		private string name;
		private HttpClient client;

		public void UpdateConfiguration(string name, ScsSetting setting)
		{
			this.name = name;
			// The lock is taken before the document is opened and released after it, so the file
			// is read and written only while the lock is held.
			using (new SimpleMutex("GartaBex"))
			using (XmlDocumentExt config = new XmlDocumentExt(configFileName))
			using (config.Element("configuration"))
			{
				config.WriteElement(name, "Url", setting.Url);
			}
		}

		public void CreateDeviceClient()
		{
			string url;
			using (new SimpleMutex("GartaBex"))
			using (XmlDocumentExt config = new XmlDocumentExt(configFileName))
			using (config.Element("configuration"))
			{
				url = config.ReadElement(name, "Url");
			}
			client = new HttpClient();
			client.BaseAddress = new Uri(url);
			// A non-success status throws here, after client has already been assigned.
			client.Send(new HttpRequestMessage(HttpMethod.Put, "devices/" + name)).EnsureSuccessStatusCode();
		}

		public void CloseDeviceClient()
		{
			// The DELETE response status is not checked.
			client.Send(new HttpRequestMessage(HttpMethod.Delete, "devices/" + name));
			client.Dispose();
		}
	}
}
