// Stands in for the outside UPnP stack (namespace OpenSource.UPnP), which no registry serves.
// Written from its callers: the service base that a service class derives from. It describes
// the actions in an SCPD, runs them for SOAP calls and sends events to GENA subscribers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace OpenSource.UPnP
{
	public abstract class UPnPService
	{
		static readonly XNamespace S = "urn:schemas-upnp-org:service-1-0";
		static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		static readonly XNamespace ControlNs = "urn:schemas-upnp-org:control-1-0";
		static readonly XNamespace Event = "urn:schemas-upnp-org:event-1-0";

		class Method
		{
			public ParameterInfo[] Arguments;
			public Func<Delegate> Handler;
			public string[] Related;
		}

		class Subscriber
		{
			public Uri Callback;
			public DateTime Expires;
			public uint Seq;
		}

		public readonly string ServiceURN, ServiceID;
		readonly Dictionary<string, Method> methods = new Dictionary<string, Method>();
		readonly Dictionary<string, string> evented = new Dictionary<string, string>();
		readonly Dictionary<string, Subscriber> subscribers = new Dictionary<string, Subscriber>();

		protected UPnPService(string serviceURN, string serviceID)
		{
			ServiceURN = serviceURN;
			ServiceID = serviceID;
		}

		/// <summary>
		/// The action's arguments are the parameters of the signature's Invoke, out parameters
		/// being out-arguments. Related names each argument's state variable, in the same order.
		/// The handler is read on each call.
		/// </summary>
		protected void AddMethod(string name, Type signature, Func<Delegate> handler, params string[] related)
		{
			methods[name] = new Method { Arguments = signature.GetMethod("Invoke").GetParameters(), Handler = handler, Related = related };
		}

		/// <summary>
		/// Sets an evented state variable and sends it to every live subscriber.
		/// </summary>
		protected void SetStateVariable(string name, string value)
		{
			List<string> sids;
			lock (subscribers)
			{
				evented[name] = value;
				sids = subscribers.Keys.ToList();
			}
			foreach (string sid in sids)
			{
				Notify(sid);
			}
		}

		internal XElement Scpd()
		{
			var variables = new Dictionary<string, Type>();
			foreach (Method method in methods.Values)
			{
				for (int i = 0; i < method.Arguments.Length; i++)
				{
					Type type = method.Arguments[i].ParameterType;
					variables[method.Related[i]] = type.IsByRef ? type.GetElementType() : type;
				}
			}
			return new XElement(S + "scpd",
				new XElement(S + "specVersion", new XElement(S + "major", 1), new XElement(S + "minor", 0)),
				new XElement(S + "actionList", methods.Select(m => new XElement(S + "action",
					new XElement(S + "name", m.Key),
					new XElement(S + "argumentList", m.Value.Arguments.Select(a => new XElement(S + "argument",
						new XElement(S + "name", a.Name),
						new XElement(S + "direction", a.IsOut ? "out" : "in"),
						new XElement(S + "relatedStateVariable", m.Value.Related[a.Position]))))))),
				new XElement(S + "serviceStateTable",
					variables.Select(v => new XElement(S + "stateVariable", new XAttribute("sendEvents", "no"),
						new XElement(S + "name", v.Key),
						new XElement(S + "dataType", v.Value == typeof(uint) ? "ui4" : v.Value == typeof(int) ? "i4" : "string"),
						v.Value.IsEnum ? new XElement(S + "allowedValueList", Enum.GetValues(v.Value).Cast<object>().Select(e => new XElement(S + "allowedValue", ToWire(e)))) : null)),
					evented.Keys.Select(name => new XElement(S + "stateVariable", new XAttribute("sendEvents", "yes"),
						new XElement(S + "name", name), new XElement(S + "dataType", "string")))));
		}

		/// <summary>
		/// Runs the action a SOAP request names and gives the SOAP answer, or a fault: 401 for an
		/// unknown action, 402 for an in-argument that does not convert, 501 when the handler throws.
		/// </summary>
		internal string Control(string request, out int status)
		{
			status = 500;
			XElement call;
			Method method;
			try
			{
				call = XDocument.Parse(request).Descendants(Soap + "Body").Elements().First();
			}
			catch (Exception)
			{
				return Fault(401, "Invalid Action");
			}
			if (!methods.TryGetValue(call.Name.LocalName, out method))
			{
				return Fault(401, "Invalid Action");
			}
			object[] args = new object[method.Arguments.Length];
			try
			{
				foreach (ParameterInfo argument in method.Arguments.Where(a => !a.IsOut))
				{
					string text = (string)call.Element(argument.Name) ?? throw new FormatException(argument.Name + " is missing");
					args[argument.Position] = argument.ParameterType.IsEnum
						? Enum.GetValues(argument.ParameterType).Cast<object>().First(e => ToWire(e) == text)
						: Convert.ChangeType(text, argument.ParameterType, CultureInfo.InvariantCulture);
				}
			}
			catch (Exception)
			{
				return Fault(402, "Invalid Args");
			}
			try
			{
				method.Handler().DynamicInvoke(args);
			}
			catch (Exception)
			{
				return Fault(501, "Action Failed");
			}
			status = 200;
			XNamespace u = ServiceURN;
			return Envelope(new XElement(u + call.Name.LocalName + "Response", new XAttribute(XNamespace.Xmlns + "u", ServiceURN),
				method.Arguments.Where(a => a.IsOut).Select(a => new XElement(a.Name, ToWire(args[a.Position])))));
		}

		/// <summary>
		/// SUBSCRIBE with CALLBACK and NT subscribes and sends the initial event afterwards,
		/// SUBSCRIBE with SID renews, UNSUBSCRIBE ends. Extra gets the SID and TIMEOUT headers.
		/// </summary>
		internal int Subscription(string method, Dictionary<string, string> headers, out string extra, out Action after)
		{
			extra = "";
			after = null;
			string sid, callback, nt, timeout;
			int seconds = 1800;
			if (headers.TryGetValue("TIMEOUT", out timeout) && timeout.StartsWith("Second-"))
			{
				int.TryParse(timeout.Substring(7), out seconds);
			}
			lock (subscribers)
			{
				if (method == "UNSUBSCRIBE")
				{
					return headers.TryGetValue("SID", out sid) && subscribers.Remove(sid) ? 200 : 412;
				}
				if (headers.TryGetValue("SID", out sid))
				{
					if (!subscribers.ContainsKey(sid))
					{
						return 412;
					}
					subscribers[sid].Expires = DateTime.UtcNow.AddSeconds(seconds);
				}
				else
				{
					if (!headers.TryGetValue("CALLBACK", out callback) || !headers.TryGetValue("NT", out nt) || nt != "upnp:event")
					{
						return 412;
					}
					sid = "uuid:" + Guid.NewGuid();
					subscribers[sid] = new Subscriber { Callback = new Uri(callback.TrimStart('<').Split('>')[0]), Expires = DateTime.UtcNow.AddSeconds(seconds) };
					after = () => Notify(sid);
				}
			}
			extra = "SID: " + sid + "\r\nTIMEOUT: Second-" + seconds + "\r\n";
			return 200;
		}

		/// <summary>
		/// Sends every evented variable to one subscriber, or drops it when it has expired.
		/// </summary>
		void Notify(string sid)
		{
			Subscriber subscriber;
			string body;
			uint seq;
			lock (subscribers)
			{
				if (!subscribers.TryGetValue(sid, out subscriber) || subscriber.Expires < DateTime.UtcNow)
				{
					subscribers.Remove(sid);
					return;
				}
				body = new XElement(Event + "propertyset", new XAttribute(XNamespace.Xmlns + "e", Event),
					evented.Select(v => new XElement(Event + "property", new XElement(v.Key, v.Value)))).ToString();
				seq = subscriber.Seq++;
			}
			try
			{
				using (var client = new TcpClient(subscriber.Callback.Host, subscriber.Callback.Port))
				{
					byte[] content = Encoding.UTF8.GetBytes(body);
					byte[] data = Encoding.ASCII.GetBytes("NOTIFY " + subscriber.Callback.PathAndQuery + " HTTP/1.1\r\nHOST: " + subscriber.Callback.Authority
						+ "\r\nCONTENT-TYPE: text/xml; charset=\"utf-8\"\r\nNT: upnp:event\r\nNTS: upnp:propchange\r\nSID: " + sid + "\r\nSEQ: " + seq
						+ "\r\nCONTENT-LENGTH: " + content.Length + "\r\nCONNECTION: close\r\n\r\n").Concat(content).ToArray();
					client.GetStream().Write(data, 0, data.Length);
					client.GetStream().ReadByte();
				}
			}
			catch (Exception)
			{
				// A subscriber that cannot be reached misses this event.
			}
		}

		/// <summary>
		/// An enum value goes on the wire as its XmlEnum name, else as its name without a leading
		/// underscore, so _1 is "1".
		/// </summary>
		static string ToWire(object value)
		{
			if (!(value is Enum))
			{
				return Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			FieldInfo field = value.GetType().GetField(value.ToString());
			XmlEnumAttribute name = field.GetCustomAttribute<XmlEnumAttribute>();
			return name != null ? name.Name : field.Name.TrimStart('_');
		}

		static string Envelope(XElement body)
		{
			return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(Soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
				new XElement(Soap + "Body", body)).ToString();
		}

		static string Fault(int code, string description)
		{
			return Envelope(new XElement(Soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", "UPnPError"),
				new XElement("detail", new XElement(ControlNs + "UPnPError", new XElement(ControlNs + "errorCode", code), new XElement(ControlNs + "errorDescription", description)))));
		}
	}
}
