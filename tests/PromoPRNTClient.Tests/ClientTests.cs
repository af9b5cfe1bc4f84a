using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PromoPRNTClient.Tests
{
	public class ClientTests : IDisposable
	{
		private PromoDeviceClient deviceClient = new PromoDeviceClient();
		private byte[] accountBefore;
		private Process standIn;
		private string url;

		public ClientTests()
		{
			if (deviceClient.IsExistAcountFile())
			{
				accountBefore = File.ReadAllBytes(deviceClient.GetAccountFileName());
			}
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
			free.Stop();
			ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ScsStandIn.dll") + " " + new Uri(url).Port);
			info.RedirectStandardOutput = true;
			standIn = Process.Start(info);
			Seen();
		}

		public void Dispose()
		{
			standIn.Kill();
			if (accountBefore != null)
			{
				File.WriteAllBytes(deviceClient.GetAccountFileName(), accountBefore);
			}
			else
			{
				File.Delete(deviceClient.GetAccountFileName());
			}
		}

		// The next line that the stand-in printed.
		private string Seen()
		{
			Task<string> line = standIn.StandardOutput.ReadLineAsync();
			// Fails the test if no line arrives within 30 seconds.
			Assert.True(line.Wait(30000));
			return line.Result;
		}

		private void WriteAccount(string json)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(deviceClient.GetAccountFileName()));
			using (Aes aes = Aes.Create())
			{
				// The JSON is stored AES-CBC encrypted with a fixed UTF-8 key and IV, not as plain
				// text.
				aes.Key = Encoding.UTF8.GetBytes("YOUR_AES_KEY_16B");
				File.WriteAllBytes(deviceClient.GetAccountFileName(), aes.EncryptCbc(Encoding.UTF8.GetBytes(json), Encoding.UTF8.GetBytes("FDECBA8967452310")));
			}
		}

		[Fact]
		public void MainConnectsEachDeviceAndDisconnectsThemWhenTheAccountFileChanges()
		{
			WriteAccount("{\"printer-1\":{\"Url\":\"" + url + "\"},\"printer-2\":{\"Url\":\"" + url + "\"}}");
			Environment.SetEnvironmentVariable("SCS_LOGIN_URL", url + "login");
			Thread main = new Thread(() => MainClass.Main(new string[0]));
			main.IsBackground = true;
			main.Start();
			Assert.Equal("PUT printer-1, online: printer-1", Seen());
			Assert.Equal("PUT printer-2, online: printer-1,printer-2", Seen());
			// Moving the account file's write time a minute ahead is the change that must make
			// Main return within 30 seconds.
			File.SetLastWriteTime(deviceClient.GetAccountFileName(), DateTime.Now.AddMinutes(1));
			Assert.True(main.Join(30000));
			// These lines are read after Main has returned; until then they wait in the redirected
			// output.
			Assert.Equal("DELETE printer-1, online: printer-2", Seen());
			Assert.Equal("DELETE printer-2, online: ", Seen());
		}

		[Fact]
		public void AnAccountWithoutDevicesPutsNothingOnline()
		{
			WriteAccount("{}");
			Assert.True(deviceClient.StartDeviceClient());
			Assert.True(deviceClient.CloseDeviceClient());
			new HttpClient().Send(new HttpRequestMessage(HttpMethod.Put, url + "devices/probe"));
			Assert.Equal("PUT probe, online: probe", Seen());
		}

		[Fact]
		public void IsInternetConnectedOnlyWhereTheLoginPageAnswers()
		{
			Environment.SetEnvironmentVariable("SCS_LOGIN_URL", url + "login");
			Assert.True(deviceClient.IsInternetConnected());
			standIn.Kill();
			standIn.WaitForExit();
			Assert.False(deviceClient.IsInternetConnected());
		}
	}
}
