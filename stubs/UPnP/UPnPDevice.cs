// Stands in for the outside UPnP stack (namespace OpenSource.UPnP), which no registry serves.
// Written from its callers: a UPnP 1.0 root device that serves its description, icons and
// services over HTTP and announces itself by SSDP.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace OpenSource.UPnP
{
	public class UPnPDevice
	{
		static readonly IPEndPoint Group = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
		static readonly XNamespace D = "urn:schemas-upnp-org:device-1-0";

		public string FriendlyName, Manufacturer, ManufacturerURL, ModelName, ModelDescription, ModelNumber, DeviceURN;
		public bool HasPresentation;
		public Icon favicon;
		public Image Icon;

		readonly int expiration;
		readonly double version;
		readonly string udn = "uuid:" + Guid.NewGuid();
		readonly List<UPnPService> services = new List<UPnPService>();
		TcpListener listener;
		UdpClient ssdp;
		Timer timer;
		string location;

		UPnPDevice(int expiration, double version)
		{
			this.expiration = expiration;
			this.version = version;
		}

		/// <summary>
		/// Expiration is the SSDP max-age in seconds. This stand-in serves no presentation pages,
		/// so the web root is not read.
		/// </summary>
		public static UPnPDevice CreateRootDevice(int expiration, double version, string webRoot)
		{
			return new UPnPDevice(expiration, version);
		}

		public void AddService(UPnPService service)
		{
			services.Add(service);
		}

		public void StartDevice(IPEndPoint endPoint)
		{
			listener = new TcpListener(endPoint);
			listener.Start();
			location = "http://" + listener.LocalEndpoint + "/";
			new Thread(Accept) { IsBackground = true }.Start();

			ssdp = new UdpClient { ExclusiveAddressUse = false };
			ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			ssdp.Client.Bind(new IPEndPoint(IPAddress.Any, Group.Port));
			ssdp.JoinMulticastGroup(Group.Address, endPoint.Address);
			ssdp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, endPoint.Address.GetAddressBytes());
			new Thread(Search) { IsBackground = true }.Start();

			Advertise();
			// Announce again well before max-age runs out.
			timer = new Timer(state => Advertise(), null, expiration * 500, expiration * 500);
		}

		public void StopDevice()
		{
			timer.Dispose();
			foreach (string[] target in Targets())
			{
				Send(Group, "NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nNT: " + target[0] + "\r\nNTS: ssdp:byebye\r\nUSN: " + target[1] + "\r\n\r\n");
			}
			ssdp.Close();
			listener.Stop();
		}

		public void Advertise()
		{
			foreach (string[] target in Targets())
			{
				Send(Group, "NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\n" + Announcement() + "NT: " + target[0] + "\r\nNTS: ssdp:alive\r\nUSN: " + target[1] + "\r\n\r\n");
			}
		}

		/// <summary>
		/// Each pair is a notification type or search target and its unique service name.
		/// </summary>
		IEnumerable<string[]> Targets()
		{
			yield return new[] { "upnp:rootdevice", udn + "::upnp:rootdevice" };
			yield return new[] { udn, udn };
			yield return new[] { DeviceURN, udn + "::" + DeviceURN };
			foreach (UPnPService service in services)
			{
				yield return new[] { service.ServiceURN, udn + "::" + service.ServiceURN };
			}
		}

		string Announcement()
		{
			return "CACHE-CONTROL: max-age=" + expiration + "\r\nLOCATION: " + location + "\r\nSERVER: " + Environment.OSVersion.Platform + "/" + Environment.OSVersion.Version + " UPnP/1.0 UPnPSampleDevice/1.0\r\n";
		}

		void Send(IPEndPoint to, string message)
		{
			byte[] data = Encoding.ASCII.GetBytes(message);
			ssdp.Send(data, data.Length, to);
		}

		void Search()
		{
			try
			{
				while (true)
				{
					IPEndPoint from = null;
					string message = Encoding.ASCII.GetString(ssdp.Receive(ref from));
					Match st = Regex.Match(message, @"^ST:\s*(.*?)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
					if (!message.StartsWith("M-SEARCH ") || !st.Success)
					{
						continue;
					}
					foreach (string[] target in Targets().Where(t => st.Groups[1].Value == "ssdp:all" || st.Groups[1].Value == t[0]))
					{
						Send(from, "HTTP/1.1 200 OK\r\n" + Announcement() + "EXT:\r\nST: " + target[0] + "\r\nUSN: " + target[1] + "\r\n\r\n");
					}
				}
			}
			catch (Exception)
			{
				// StopDevice closed the socket.
			}
		}

		void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					ThreadPool.QueueUserWorkItem(state =>
					{
						try
						{
							Serve(client);
						}
						catch (Exception)
						{
							// A client that breaks off its request gets no answer.
						}
					});
				}
			}
			catch (Exception)
			{
				// StopDevice stopped the listener.
			}
		}

		/// <summary>
		/// Answers one HTTP request and closes the connection.
		/// </summary>
		void Serve(TcpClient client)
		{
			Action after = null;
			using (client)
			{
				NetworkStream stream = client.GetStream();
				var head = new List<byte>();
				int b;
				while (!Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0)
				{
					head.Add((byte)b);
				}
				string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
				string[] request = lines[0].Split(' ');
				var headers = new Dictionary<string, string>();
				foreach (string[] header in lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2)).Where(h => h.Length == 2))
				{
					headers[header[0].Trim().ToUpperInvariant()] = header[1].Trim();
				}
				string length;
				byte[] body = new BinaryReader(stream).ReadBytes(headers.TryGetValue("CONTENT-LENGTH", out length) ? int.Parse(length) : 0);

				string method = request[0], path = request.Length > 1 ? request[1] : "", type = "text/xml; charset=\"utf-8\"", extra = "";
				int status = 200;
				byte[] content = new byte[0];
				var image = new MemoryStream();
				// A service's paths are /service<index>/scpd.xml, /control and /event.
				string part = path.Substring(Math.Max(0, path.IndexOf('/', 1)));
				UPnPService service = services.FirstOrDefault(s => path == "/service" + services.IndexOf(s) + part);
				if (method == "GET" && path == "/")
				{
					content = Encoding.UTF8.GetBytes(Description().ToString());
				}
				else if (method == "GET" && path == "/favicon.ico")
				{
					favicon.Save(image);
					content = image.ToArray();
					type = "image/x-icon";
				}
				else if (method == "GET" && path == "/icon.png")
				{
					Icon.Save(image, ImageFormat.Png);
					content = image.ToArray();
					type = "image/png";
				}
				else if (method == "GET" && part == "/scpd.xml" && service != null)
				{
					content = Encoding.UTF8.GetBytes(service.Scpd().ToString());
				}
				else if (method == "POST" && part == "/control" && service != null)
				{
					content = Encoding.UTF8.GetBytes(service.Control(Encoding.UTF8.GetString(body), out status));
				}
				else if ((method == "SUBSCRIBE" || method == "UNSUBSCRIBE") && part == "/event" && service != null)
				{
					status = service.Subscription(method, headers, out extra, out after);
				}
				else
				{
					status = 404;
				}

				string response = "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : status == 404 ? "Not Found" : status == 412 ? "Precondition Failed" : "Internal Server Error") + "\r\n"
					+ "CONTENT-TYPE: " + type + "\r\nCONTENT-LENGTH: " + content.Length + "\r\nCONNECTION: close\r\nEXT:\r\n" + extra + "\r\n";
				byte[] data = Encoding.ASCII.GetBytes(response).Concat(content).ToArray();
				stream.Write(data, 0, data.Length);
			}
			// An initial event goes out only once its subscriber has the SID.
			if (after != null)
			{
				after();
			}
		}

		XElement Description()
		{
			int major = (int)version;
			return new XElement(D + "root",
				new XElement(D + "specVersion", new XElement(D + "major", major), new XElement(D + "minor", (int)Math.Round((version - major) * 10))),
				new XElement(D + "device",
					new XElement(D + "deviceType", DeviceURN),
					new XElement(D + "friendlyName", FriendlyName),
					new XElement(D + "manufacturer", Manufacturer),
					new XElement(D + "manufacturerURL", ManufacturerURL),
					new XElement(D + "modelDescription", ModelDescription),
					new XElement(D + "modelName", ModelName),
					new XElement(D + "modelNumber", ModelNumber),
					new XElement(D + "UDN", udn),
					new XElement(D + "iconList", new XElement(D + "icon",
						new XElement(D + "mimetype", "image/png"), new XElement(D + "width", Icon.Width), new XElement(D + "height", Icon.Height),
						new XElement(D + "depth", Image.GetPixelFormatSize(Icon.PixelFormat)), new XElement(D + "url", "/icon.png"))),
					new XElement(D + "serviceList", services.Select((s, i) => new XElement(D + "service",
						new XElement(D + "serviceType", s.ServiceURN),
						new XElement(D + "serviceId", s.ServiceID),
						new XElement(D + "SCPDURL", "/service" + i + "/scpd.xml"),
						new XElement(D + "controlURL", "/service" + i + "/control"),
						new XElement(D + "eventSubURL", "/service" + i + "/event"))))));
		}
	}
}
