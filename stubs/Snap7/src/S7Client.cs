// Stand-in for the Snap7 library and the Siemens S7 PLC behind it (a device that is not attached here),
// so that CalteLor's automatic mode (CalteLor/XLiteProCap/src/Main.Automatik.cs) can run its S7 trigger on this machine.
// Only the members CalteLor calls. The PLC is the device-state file (STUB_DEVICE_FILE, see ../DeviceFile.cs):
//   s7.ip=127.0.0.1                         the address of the one reachable PLC (ConnectTo must name it)
//   s7.rack=0, s7.slot=1                    optional: ConnectTo must name these too
//   s7.<area>.<db>.<byte>.<bit>=0|1         a bit, e.g. s7.132.5.0.0=1 is DB5.DBX0.0 (area 132 = 0x84 data blocks)
//   s7.<area>.<db>.<byte>=<value>           a REAL (4 bytes) when the value has a decimal point, else an INT (2 bytes)
// The keys repeat the machine config's "db byte bit" fields after the area (other areas take db 0).
// ReadArea/WriteArea take the word length codes the callers use (1 bit: Start is byte*8+bit, one byte 0/1 per bit;
// 2 byte; 4 word) and return 0, or an error code as the real client does (not connected, unknown word length);
// values are big endian as in an S7. WriteArea of bits writes the bit keys back to the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using StubDevices;

namespace Snap7
{
	public class S7Client
	{
		const int errTCPConnectionFailed = 0x00000003, errTCPNotConnected = 0x00090000, errIsoConnect = 0x00010000, errCliInvalidWordLen = 0x00500000;
		bool connected;
		string ip;

		public int ConnectTo(string Address, int Rack, int Slot)
		{
			connected = false;
			Dictionary<string, string> values = Device();
			string value;
			if (!values.TryGetValue("s7.ip", out value) || value != Address)
				return errTCPConnectionFailed;
			if ((values.TryGetValue("s7.rack", out value) && value != Rack.ToString()) || (values.TryGetValue("s7.slot", out value) && value != Slot.ToString()))
				return errIsoConnect;
			ip = Address;
			connected = true;
			return 0;
		}

		public int Disconnect()
		{
			connected = false;
			return 0;
		}

		public int ReadArea(int Area, int DBNumber, int Start, int Amount, int WordLen, byte[] Buffer)
		{
			Thread.Sleep(1); // the round trip to the PLC
			int size = Size(WordLen);
			if (!Reachable())
				return errTCPNotConnected;
			if (size == 0)
				return errCliInvalidWordLen;
			Dictionary<string, string> values = Device();
			string prefix = "s7." + Area + "." + DBNumber + ".";
			if (WordLen == 1)
			{
				for (int i = 0; i < Amount; i++)
				{
					string value;
					values.TryGetValue(prefix + (Start + i) / 8 + "." + (Start + i) % 8, out value);
					Buffer[i] = (byte)(value == "1" || "true".Equals(value, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
				}
				return 0;
			}
			byte[] memory = Memory(values, prefix, Start + Amount * size);
			Array.Copy(memory, Start, Buffer, 0, Amount * size);
			return 0;
		}

		public int WriteArea(int Area, int DBNumber, int Start, int Amount, int WordLen, byte[] Buffer)
		{
			if (!Reachable())
				return errTCPNotConnected;
			if (WordLen != 1)
				return errCliInvalidWordLen;
			for (int i = 0; i < Amount; i++)
				for (int t = 0; ; t++)
					try { DeviceFile.Set("s7." + Area + "." + DBNumber + "." + (Start + i) / 8 + "." + (Start + i) % 8, Buffer[i] != 0 ? "1" : "0"); break; }
					catch (IOException) when (t < 50) { Thread.Sleep(5); }
			return 0;
		}

		bool Reachable()
		{
			string address;
			return connected && Device().TryGetValue("s7.ip", out address) && address == ip;
		}

		/// <summary>The device-state file; under Mono another thread's open of it may briefly refuse sharing: read again.</summary>
		static Dictionary<string, string> Device()
		{
			for (int i = 0; ; i++)
				try { return DeviceFile.ReadAll(); }
				catch (IOException) when (i < 50) { Thread.Sleep(5); }
		}

		static int Size(int WordLen)
		{
			switch (WordLen)
			{
				case 1: case 2: return 1;
				case 4: return 2;
				default: return 0;
			}
		}

		/// <summary>The bytes of one area/data block up to length, assembled from the file's bit and value keys.</summary>
		static byte[] Memory(Dictionary<string, string> values, string prefix, int length)
		{
			byte[] memory = new byte[length + 4];
			foreach (KeyValuePair<string, string> entry in values)
			{
				if (!entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
					continue;
				string[] address = entry.Key.Substring(prefix.Length).Split('.');
				int at, bit;
				if (!int.TryParse(address[0], out at) || at >= length)
					continue;
				if (address.Length == 2 && int.TryParse(address[1], out bit))
				{
					if (entry.Value == "1" || "true".Equals(entry.Value, StringComparison.OrdinalIgnoreCase))
						memory[at] |= (byte)(1 << bit);
				}
				else if (entry.Value.Contains("."))
				{
					byte[] real = BitConverter.GetBytes(float.Parse(entry.Value, CultureInfo.InvariantCulture));
					Array.Reverse(real);
					Array.Copy(real, 0, memory, at, 4);
				}
				else
				{
					short number = short.Parse(entry.Value, CultureInfo.InvariantCulture);
					memory[at] = (byte)(number >> 8);
					memory[at + 1] = (byte)number;
				}
			}
			return memory;
		}
	}

	public static class S7
	{
		public static float GetRealAt(byte[] Buffer, int Pos)
		{
			byte[] real = { Buffer[Pos + 3], Buffer[Pos + 2], Buffer[Pos + 1], Buffer[Pos] };
			return BitConverter.ToSingle(real, 0);
		}

		public static int GetIntAt(byte[] Buffer, int Pos)
		{
			return (short)((Buffer[Pos] << 8) | Buffer[Pos + 1]);
		}
	}
}
