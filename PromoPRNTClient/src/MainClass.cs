/*
 * Runs device clients described by an encrypted account file. Main polls every 10 seconds until
 * the file exists and a HEAD request succeeds, records the file's write time, then starts the
 * clients. It keeps polling until the file is deleted or rewritten, then closes the clients and
 * returns. StartDeviceClient fills the shared dictionary and Function array that CloseDeviceClient
 * later walks, so it must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using GartaBex;
using System.Security.Cryptography;
using System.Net;

namespace PromoPRNTClient
{
	class MainClass
	{
		public static void Main(string[] args)
		{
			PromoDeviceClient deviceClient = new PromoDeviceClient();

			// Wait for the account setting and an Internet connection before starting.
			while (true)
			{
				if (deviceClient.IsExistAcountFile())
				{
					break;
				}
				Thread.Sleep(10000);
			}
			while (true)
			{
				if (deviceClient.IsInternetConnected())
				{
					break;
				}
				Thread.Sleep(10000);
			}
			// The time is taken before starting, so a rewrite during startup still counts as newer
			// and ends the loop below.
			DateTime beforeSettingDateTime = File.GetLastWriteTime(deviceClient.GetAccountFileName());
			deviceClient.StartDeviceClient();
			while (true)
			{
				if (!deviceClient.IsExistAcountFile())
				{
					// Account setting file was deleted
					break;
				}
				else if (beforeSettingDateTime < File.GetLastWriteTime(deviceClient.GetAccountFileName()))
				{
					// Account setting file was updated
					break;
				}
				Thread.Sleep(10000);
			}
			deviceClient.CloseDeviceClient();
			Thread.Sleep(1000);
		}
	}

	class PromoDeviceClient
	{
		private static string accountFileName = @"/Library/Application Support/StarMicronics/AllReceipts/account.json";

		private Dictionary<string, ScsSetting> scsDict;
		private Function[] scsFunctions;

		public PromoDeviceClient()
		{
		}

		public string GetAccountFileName()
		{
			return accountFileName;
		}

		public bool IsExistAcountFile()
		{
			bool bRet = false;

			if (File.Exists(accountFileName))
			{
				bRet = true;
			}

			return bRet;
		}

		public bool IsInternetConnected()
		{
			bool bRet = false;
			string url = @"https://dashboard.starcloudservices.com/login";
			// Only a null variable falls back to the default URL; a set but empty value still
			// replaces it.
			url = Environment.GetEnvironmentVariable("SCS_LOGIN_URL") ?? url;
			HttpWebResponse response = null;

			try
			{
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.Method = "HEAD";
				response = (HttpWebResponse)request.GetResponse();
				bRet = true;
			}
			catch (Exception)
			{
				// Any failure counts as not connected, including a bad URL or an HTTP error
				// status, which GetResponse raises as a WebException.
				bRet = false;
			}
			finally
			{
				if (response != null)
				{
					response.Close();
				}
			}

			return bRet;
		}

		public Boolean StartDeviceClient()
		{
			string cText = String.Empty;

			AesCryptoServiceProvider aesProvider = new AesCryptoServiceProvider();
			aesProvider.BlockSize = 128;
			aesProvider.KeySize = 128;
			aesProvider.Mode = CipherMode.CBC;
			aesProvider.Padding = PaddingMode.PKCS7;
			// Key and IV come from UTF-8 strings, so each must encode to exactly 16 bytes to match
			// the 128-bit sizes set above.
			aesProvider.IV = System.Text.Encoding.UTF8.GetBytes("FDECBA8967452310");
			aesProvider.Key = System.Text.Encoding.UTF8.GetBytes("YOUR_AES_KEY_16B");

			using (FileStream fileStream = new FileStream(accountFileName, FileMode.Open))
			{
				using (ICryptoTransform decryptor = aesProvider.CreateDecryptor())
				{
					using (CryptoStream cryptoStream = new CryptoStream(fileStream, decryptor, CryptoStreamMode.Read))
					{
						using (StreamReader reader = new StreamReader(cryptoStream))
						{
							// The whole file is decrypted into memory, with the PKCS7 padding
							// removed, before JSON parsing.
							cText = reader.ReadToEnd();

							scsDict = JsonConvert.DeserializeObject<Dictionary<string, ScsSetting>>(cText);

							if (0 < scsDict.Count)
							{
								// One slot per entry; the foreach below fills slots 0, 1, … in
								// enumeration order.
								scsFunctions = new Function[scsDict.Count];
								int loop = 0;

								for (int i = 0; i < scsDict.Count; i++)
								{
									scsFunctions[i] = new Function();
								}

								Console.WriteLine("DeviceClient Start");
								foreach (KeyValuePair<string, ScsSetting> item in scsDict)
								{
									scsFunctions[loop].UpdateConfiguration(item.Key, item.Value); // Applies the setting read from the file
									scsFunctions[loop].CreateDeviceClient();
									loop++;
								}
							}
							else
							{
								Console.WriteLine("no device");
							}
						}
					}
				}
			}

			// Returns true in every case; failures surface only as exceptions.
			return true;
		}

		public bool CloseDeviceClient()
		{
			if (0 < scsDict.Count)
			{
				int loop = 0;

				// The dictionary is walked only to advance the counter, so each array slot from
				// StartDeviceClient gets one close call.
				foreach (KeyValuePair<string, ScsSetting> item in scsDict)
				{
					scsFunctions[loop].CloseDeviceClient();
					loop++;
				}

				Console.WriteLine("DeviceClient End");
			}
			else
			{
				Console.WriteLine("no device");
			}

			return true;
		}
	}
}
