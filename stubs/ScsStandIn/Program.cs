// Stand-in for the cloud service that the device clients log in to and connect their devices to.
using System;
using System.Collections.Generic;
using System.Net;

namespace ScsStandIn
{
	class Program
	{
		static void Main(string[] args)
		{
			SortedSet<string> online = new SortedSet<string>();
			HttpListener listener = new HttpListener();
			string prefix = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8080") + "/";
			listener.Prefixes.Add(prefix);
			listener.Start();
			Console.WriteLine("Listening on " + prefix);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				string method = context.Request.HttpMethod;
				string path = context.Request.Url.AbsolutePath;
				context.Response.StatusCode = 404;
				if (path == "/login")
				{
					context.Response.StatusCode = 200;
				}
				else if (path.StartsWith("/devices/") && (method == "PUT" || method == "DELETE"))
				{
					string name = Uri.UnescapeDataString(path.Substring("/devices/".Length));
					if (method == "PUT")
					{
						online.Add(name);
					}
					else
					{
						online.Remove(name);
					}
					Console.WriteLine(method + " " + name + ", online: " + String.Join(",", online));
					context.Response.StatusCode = 200;
				}
				context.Response.Close();
			}
		}
	}
}
