// Stand-in for Beckhoff's TwinCAT.Ads library and the TwinCAT PLC behind it (a device that is not attached here),
// so that CalteLor's automatic mode (CalteLor/XLiteProCap/src/Main.Automatik.cs) can run its ADS trigger on this machine.
// Only the members CalteLor calls. The PLC is the device-state file (STUB_DEVICE_FILE, see ../DeviceFile.cs):
//   ads.port=851                  the ADS port of the one reachable PLC (no such key: no router, IsConnected is false)
//   ads.netid=5.1.2.3.1.1         optional: the PLC's AMS net id (Connect(netId, port) must match it)
//   ads.<symbol>=<value>          a PLC symbol, e.g. ads.MAIN.bStart=True, ads.MAIN.fSpeed=12.5, ads.MAIN.nCount=42
// Connect only keeps the address; calls on a port/net id the file does not list, or on a symbol it does not hold,
// throw AdsErrorException as the real client does. A poll thread reads the file every cycle (at least 10 ms) and raises
// AdsNotificationEx / AdsNotification for each notification once at start and then when its value changes (OnChange);
// AddDeviceNotification writes the value's bytes (length 1: BOOL/BYTE, 2: INT, 4: DINT or REAL, 8: LREAL, little endian)
// into the AdsStream at its offset (the stream is left behind the bytes written; the handler seeks to e.Offset).
// WriteAny writes the value back to the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using StubDevices;

namespace TwinCAT.Ads
{
	public enum AdsTransMode { None = 0, ClientCycle = 1, ClientOnChange = 2, Cyclic = 3, OnChange = 4 }

	public class AdsStream : MemoryStream
	{
	}

	public class AdsErrorException : Exception
	{
		public AdsErrorException(string message) : base(message) { }
	}

	public class AdsNotificationExEventArgs : EventArgs
	{
		public int NotificationHandle { get; internal set; }
		public object Value { get; internal set; }
		public object UserData { get; internal set; }
	}

	public class AdsNotificationEventArgs : EventArgs
	{
		public int NotificationHandle { get; internal set; }
		public AdsStream DataStream { get; internal set; }
		public int Offset { get; internal set; }
		public int Length { get; internal set; }
		public object UserData { get; internal set; }
	}

	public delegate void AdsNotificationExEventHandler(object sender, AdsNotificationExEventArgs e);
	public delegate void AdsNotificationEventHandler(object sender, AdsNotificationEventArgs e);

	public class TcAdsClient : IDisposable
	{
		class Notification
		{
			public string Symbol, Last;
			public Type Type;
			public AdsStream Stream;
			public int Offset, Length, Cycle;
			public object UserData;
		}

		readonly Dictionary<int, Notification> notifications = new Dictionary<int, Notification>();
		readonly Dictionary<int, string> handles = new Dictionary<int, string>();
		string netId;
		int port, nextHandle = 1;
		bool connected;
		Thread poll;

		public event AdsNotificationExEventHandler AdsNotificationEx;
		public event AdsNotificationEventHandler AdsNotification;

		public bool IsConnected { get { return connected && Device().ContainsKey("ads.port"); } }

		public void Connect(int port)
		{
			Connect(null, port);
		}

		public void Connect(string netId, int port)
		{
			this.netId = netId;
			this.port = port;
			connected = true;
		}

		public int CreateVariableHandle(string variableName)
		{
			ReadSymbol(variableName);
			lock (notifications) { handles[nextHandle] = variableName; return nextHandle++; }
		}

		public int AddDeviceNotificationEx(string variableName, AdsTransMode transMode, int cycleTime, int maxDelay, object userData, Type type)
		{
			return Add(new Notification { Symbol = variableName, Type = type, Cycle = cycleTime, UserData = userData });
		}

		public int AddDeviceNotification(string variableName, AdsStream dataStream, int offset, int length, AdsTransMode transMode, int cycleTime, int maxDelay, object userData)
		{
			return Add(new Notification { Symbol = variableName, Stream = dataStream, Offset = offset, Length = length, Cycle = cycleTime, UserData = userData });
		}

		public void WriteAny(int variableHandle, object value)
		{
			string symbol;
			lock (notifications)
				if (!handles.TryGetValue(variableHandle, out symbol)) throw new AdsErrorException("Ads-Error 0x710 : Symbol could not be found.");
			ReadSymbol(symbol);
			for (int i = 0; ; i++)
				try { DeviceFile.Set("ads." + symbol, Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
				catch (IOException) when (i < 50) { Thread.Sleep(5); }
		}

		public void Dispose()
		{
			connected = false;
			lock (notifications) { notifications.Clear(); handles.Clear(); poll = null; }
		}

		int Add(Notification n)
		{
			ReadSymbol(n.Symbol);
			lock (notifications)
			{
				notifications[nextHandle] = n;
				if (poll == null)
				{
					poll = new Thread(Poll) { IsBackground = true, Name = "ADS notifications" };
					poll.Start();
				}
				return nextHandle++;
			}
		}

		/// <summary>The symbol's value on the reachable PLC; throws as the real client does when there is none.</summary>
		string ReadSymbol(string symbol)
		{
			if (!connected) throw new AdsErrorException("Ads-Error 0x745 : Timeout elapsed.");
			Dictionary<string, string> values = Device();
			string value;
			if (!values.TryGetValue("ads.port", out value) || value != port.ToString())
				throw new AdsErrorException("Ads-Error 0x6 : Target port could not be found.");
			if (netId != null && values.TryGetValue("ads.netid", out value) && value != netId)
				throw new AdsErrorException("Ads-Error 0x7 : Target machine could not be found.");
			if (!values.TryGetValue("ads." + symbol, out value))
				throw new AdsErrorException("Ads-Error 0x710 : Symbol could not be found.");
			return value;
		}

		void Poll()
		{
			while (connected)
			{
				int cycle = 10;
				List<KeyValuePair<int, Notification>> list;
				lock (notifications) list = new List<KeyValuePair<int, Notification>>(notifications);
				Dictionary<string, string> values;
				try { values = Device(); }
				catch (Exception) { values = new Dictionary<string, string>(); } // no file (any more): nothing to notify
				foreach (KeyValuePair<int, Notification> entry in list)
				{
					Notification n = entry.Value;
					cycle = Math.Max(10, Math.Min(cycle, n.Cycle));
					string value;
					if (!values.TryGetValue("ads." + n.Symbol, out value) || value == n.Last)
						continue;
					object typed;
					byte[] data;
					try
					{
						typed = n.Type == typeof(bool) ? (value == "1" || value.Equals("True", StringComparison.OrdinalIgnoreCase)) : Convert.ChangeType(value, n.Type ?? typeof(string), CultureInfo.InvariantCulture);
						data = ToBytes(value, n.Length);
					}
					catch (Exception) { continue; } // a value the symbol's type can't hold: the PLC would not have it
					if (n.Stream == null && AdsNotificationEx != null)
					{
						n.Last = value;
						AdsNotificationEx(this, new AdsNotificationExEventArgs { NotificationHandle = entry.Key, Value = typed, UserData = n.UserData });
					}
					else if (n.Stream != null && AdsNotification != null)
					{
						n.Last = value;
						n.Stream.Position = n.Offset;
						n.Stream.Write(data, 0, data.Length);
						AdsNotification(this, new AdsNotificationEventArgs { NotificationHandle = entry.Key, DataStream = n.Stream, Offset = n.Offset, Length = n.Length, UserData = n.UserData });
					}
				}
				Thread.Sleep(cycle);
			}
		}

		/// <summary>The device-state file; under Mono another thread's open of it may briefly refuse sharing: read again.</summary>
		static Dictionary<string, string> Device()
		{
			for (int i = 0; ; i++)
				try { return DeviceFile.ReadAll(); }
				catch (IOException) when (i < 50) { Thread.Sleep(5); }
		}

		/// <summary>The value in the PLC's memory layout for the length asked.</summary>
		static byte[] ToBytes(string value, int length)
		{
			CultureInfo c = CultureInfo.InvariantCulture;
			bool boolValue;
			if (bool.TryParse(value, out boolValue)) value = boolValue ? "1" : "0";
			switch (length)
			{
				case 1: return new byte[] { (byte)Convert.ToInt32(value, c) };
				case 2: return BitConverter.GetBytes(Convert.ToInt16(value, c));
				case 4:
					int i;
					return int.TryParse(value, NumberStyles.Integer, c, out i) ? BitConverter.GetBytes(i) : BitConverter.GetBytes(Convert.ToSingle(value, c));
				case 8: return BitConverter.GetBytes(Convert.ToDouble(value, c));
				default: return new byte[length];
			}
		}
	}
}
