/*
 * Reads and writes binary records whose layout comes from an XML configuration file. Init loads
 * the file's type table, which maps each type name to a reader and a writer method on the nested
 * BinaryReader and BinaryWriter, and its per-module section lists. Configure then loads one layout
 * section into a tree of DataRecords. Reading walks that tree over a stream opened by
 * InitializeReader and fills one RecordList per ReadNextRecord call. Writing walks the same tree
 * over a RecordList, taken as given or built from an XML value file, and emits bytes into a new
 * MemoryStream. Calls must come in that order: Init or the two-argument constructor, then
 * Configure, then reading or writing.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using VALVINOR.AN.PviServices;
using VALVINOR.Core;
using VALVINOR.AN.BRModules;

namespace VALVINOR.AN.Diagnostics.Helpers
{
	/// <summary>
	/// Holds one loaded configuration, one selected layout and one open reader in its fields, so
	/// each call depends on the state the earlier Init, Configure and InitializeReader calls left
	/// behind.
	/// </summary>
	[ComVisible(false)]
	public sealed class IntelliBinReaderWriter
	{

		#region Subclasses
		/// <summary>
		/// Holds the "Reader" and "Writer" MethodInfo of one type from the configuration's Methods
		/// table, keyed by those two strings.
		/// </summary>
		private class MethodInfos : SortedList
		{
			public MethodInfos(): base()
			{
			}
			/// <summary>
			/// Hides the base indexer so an int selects an entry by its sorted position rather than
			/// being used as a key.
			/// </summary>
			public new object this[int index]
			{
				get { return this.GetByIndex(index); }
				set { this.SetByIndex(index, value); }
			}
			public new object this[string key]
			{
				get { return base[key]; }
				set { base[key] = value; }
			}
		}

		/// <summary>
		/// Inside this class the name BinaryWriter refers to this nested type, so
		/// typeof(BinaryWriter) in Init looks up WriteXXX methods here and not on
		/// System.IO.BinaryWriter.
		/// </summary>
		private class BinaryWriter : System.IO.BinaryWriter
		{
			public BinaryWriter(Stream pStream) : base(pStream)
			{
			}
			public BinaryWriter(Stream pStream, Encoding pEncoding) : 
				base(pStream, pEncoding)
			{
			}

			/// <summary>
			/// Every WriteXXX method takes an object and narrows it with Convert, so both strings
			/// parsed from XML and boxed numbers work; a null value becomes false or zero through
			/// Convert's object overloads.
			/// </summary>
			public void WriteBOOL(object value)
			{
				this.Write(Convert.ToBoolean(value));
			}
			public void WriteSINT(object value)
			{
				this.Write(Convert.ToSByte(value));
			}
			public void WriteUSINT(object value)
			{
				this.Write(Convert.ToByte(value));
			}
			/// <summary>
			/// With pSwap set, the value passes through Statics.SwapShort before it is written; the
			/// other fixed-size writers follow the same pattern with their own Swap helper.
			/// </summary>
			public void WriteINT(object value, bool pSwap)
			{
				short temp = Convert.ToInt16(value);
				if (pSwap)
				{
					this.Write(Statics.SwapShort(temp));
				}
				else
				{
					this.Write(temp);
				}
			}
			public void WriteUINT(object value, bool pSwap)
			{
				ushort temp = Convert.ToUInt16(value);
				if (pSwap)
				{
					this.Write(Statics.SwapUShort(temp));
				}
				else
				{
					this.Write(temp);
				}
			}

			public void WriteDINT(object value, bool pSwap)
			{
				int temp = Convert.ToInt32(value);
				if (pSwap)
				{
					this.Write(Statics.SwapInt(temp));
				}
				else
				{
					this.Write(temp);
				}
			}
			public void WriteUDINT(object value, bool pSwap)
			{
				uint temp = Convert.ToUInt32(value);
				if (pSwap)
				{
					this.Write(Statics.SwapUInt(temp));
				}
				else
				{
					this.Write(temp);
				}
			}
			public void WriteREAL(object value, bool pSwap)
			{
				float temp = Convert.ToSingle(value);
				if (pSwap)
				{
					this.Write(Statics.SwapFloat(temp));
				}
				else
				{
					this.Write(temp);
				}
			}
			public void WriteLREAL(object value, bool pSwap)
			{
				double temp = Convert.ToDouble(value);
				if (pSwap)
				{
					this.Write(Statics.SwapDouble(temp));
				}
				else
				{
					this.Write(temp);
				}
			}

			/// <summary>
			/// Writes only when a flag matches: exactly Terminated writes the bytes and a 0 byte;
			/// any value with MaxLength set writes a fixed-size field; None writes nothing.
			/// </summary>
			public void WriteSTRING(object value, StringProperties pProperties, object pElement)
			{
				string outValue = Convert.ToString(value);
				if (pProperties == StringProperties.Terminated)
				{
					byte[] buffer = Statics.ConvertStringToByteArray(outValue);
					this.Write(buffer);
					this.Write((byte)0);
				}
				else if ((pProperties & StringProperties.MaxLength) == StringProperties.MaxLength)
				{
					// Falls back to 34 bytes when pElement can't be converted; the conversion
					// error is traced, not thrown.
					int length = 34;
					try
					{
						if (pElement is int)
						{
							length = (int) pElement;
						}
						else
						{
							length = Convert.ToInt32(pElement);
						}
					}
					catch (Exception exception)
					{
						Statics.TraceException(exception, Statics.OutputLocation.None);
					}
					byte[] buffer = Statics.ConvertStringToByteArray(outValue);
					// The field is always exactly length bytes: a 3-byte buffer with length 5
					// gives its 3 bytes then 2 zero bytes, while a 7-byte buffer keeps only its
					// first 5. A negative length throws when the array is created.
					byte[] temp = new byte[length];
					if (buffer.Length > 0)
					{
						for (int i = 0; i < buffer.Length && i < length; i++)
						{
							temp[i] = buffer[i];
						}
					}
					this.Write(temp);
				}
			}
		}

		/// <summary>
		/// Mirrors the nested writer: each ReadXXX consumes the same number of bytes its WriteXXX
		/// counterpart produces, and the swap flag is applied after the raw read.
		/// </summary>
		private class BinaryReader : System.IO.BinaryReader
		{
			public BinaryReader(Stream pStream) : base(pStream)
			{
			}
			public BinaryReader(Stream pStream, Encoding pEncoding) : 
				base(pStream, pEncoding)
			{
			}

			public bool ReadBOOL()
			{
				return this.ReadBoolean();
			}
			public sbyte ReadSINT()
			{
				return this.ReadSByte();
			}
			public byte ReadUSINT()
			{
				return this.ReadByte();
			}
			public short ReadINT(bool pSwap)
			{
				short result = this.ReadInt16();
				if (pSwap)
				{
					result = Statics.SwapShort(result);
				}
				return result;
			}
			public ushort ReadUINT(bool pSwap)
			{
				ushort result = this.ReadUInt16();
				if (pSwap)
				{
					result = Statics.SwapUShort(result);
				}
				return result;
			}
			public int ReadDINT(bool pSwap)
			{
				int result = this.ReadInt32();
				if (pSwap)
				{
					result = Statics.SwapInt(result);
				}
				return result;
			}
			public uint ReadUDINT(bool pSwap)
			{
				uint result = this.ReadUInt32();
				if (pSwap)
				{
					result = Statics.SwapUInt(result);
				}
				return result;
			}
			public float ReadREAL(bool pSwap)
			{
				float result = this.ReadSingle();
				if (pSwap)
				{
					result = Statics.SwapFloat(result);
				}
				return result;
			}
			public double ReadLREAL(bool pSwap)
			{
				double result = this.ReadDouble();
				if (pSwap)
				{
					result = Statics.SwapDouble(result);
				}
				return result;
			}
			/// <summary>
			/// Returns a StringCollection in every case. It is empty when the flags are None, when
			/// the length is 0, or when no text could be decoded.
			/// </summary>
			public StringCollection ReadSTRING(StringProperties pProperties, object pElement)
			{
				StringCollection result = new StringCollection();

				// With both flags set, one fixed-size field may hold several zero-separated
				// strings, and each of them becomes its own entry.
				if (pProperties == (StringProperties.MaxLength | StringProperties.Terminated))
				{
					int length = 34;
					try
					{
						if (pElement is int)
						{
							length = (int) pElement;
						}
						else
						{
							length = Convert.ToInt32(pElement);
						}
					}
					catch (Exception exception)
					{
						Statics.TraceException(exception, Statics.OutputLocation.None);
					}
					// A zero length returns before any byte is consumed, so the stream position
					// stays where it was.
					if (length == 0)
					{
						return result;
					}
					// Each zero byte becomes a space: the bytes 'A','B',0,'C','D',0,0 give "AB CD
					// ", which is trimmed to "AB CD" and split into "AB" and "CD".
					string temp = string.Empty;
					for (int i = 0; i < length; i++)
					{
						char character = (char) this.ReadByte();
						if (character == 0)
						{
							temp += " ";
						}
						else
						{
							temp += character;
						}
					}
					// A field of only zero bytes trims to "", and Split then yields one empty
					// string, so the result holds one empty entry rather than none.
					string[] entries = temp.Trim().Split(' ');

					foreach (string value in entries)
					{
						result.Add(value);
					}
				}
				else if (pProperties == StringProperties.Terminated)
				{
					// Reads byte by byte up to the first 0, consuming at most 255 bytes.
					byte[] buffer = new byte[255];
					string temp = string.Empty;
					for (int i = 0; i < 255; i++)
					{
						buffer[i] = this.ReadByte();
						if (buffer[i] == 0)
						{
							// The count passed on is i + 1, so it includes the terminating 0 byte.
							temp = Statics.ConvertByteArrayToString(buffer, i + 1);
							break;
						}
					}
					// If no 0 appears within 255 bytes, temp stays empty: the 255 bytes are
					// consumed and an empty collection is returned.
					if (string.IsNullOrEmpty(temp))
					{
						return result;
					}
					result.Add(temp);
				}
				else if (pProperties == StringProperties.MaxLength)
				{
					int length = 34;
					try
					{
						if (pElement is int)
						{
							length = (int) pElement;
						}
						else
						{
							length = Convert.ToInt32(pElement);
						}
						// This zero check sits inside the try, so when the conversion fails the
						// default of 34 is used instead.
						if (length == 0)
						{
							return result;
						}
					}
					catch (Exception exception)
					{
						Statics.TraceException(exception, Statics.OutputLocation.None);
					}

					byte[] buffer = new byte[length];
					// count is the number of non-zero bytes anywhere in the field, and that many
					// leading bytes are converted: "AB" followed by two zero bytes gives count 2
					// and converts "AB".
					int count = 0;
					for (int i = 0; i < length; i++)
					{
						buffer[i] = this.ReadByte();
						if (buffer[i] != 0)
						{
							count ++;
						}
					}
					string temp = Statics.ConvertByteArrayToString(buffer, count);
					if (string.IsNullOrEmpty(temp))
					{
						return result;
					}
					result.Add(temp);
				}
				return result;
			}
		}

		/// <summary>
		/// A list of sibling layout entries; Parent points to the list that holds the entry which
		/// owns these children.
		/// </summary>
		internal class DataRecordList : ArrayList
		{
			private DataRecordList parent = null;
			public DataRecordList Parent
			{
				get { return this.parent; }
				set { this.parent = value; }
			}

			/// <summary>
			/// The as cast makes an entry of any other type read as null, which callers skip.
			/// </summary>
			public new DataRecord this[int index]
			{
				get { return base[index] as DataRecord; }
				set { base[index] = value; }
			}
		}

		/// <summary>
		/// One layout entry: its XML attributes (ID, Method, Length, Repeat, Swap, Term, Optional,
		/// FromVersion, ToVersion and so on) as name-to-string pairs, plus any nested entries.
		/// </summary>
		internal class DataRecord : SortedList
		{
			public new object this[int index]
			{
				get { return this.GetByIndex(index); }
				set { this.SetByIndex(index, value); }
			}
			public new object this[string key]
			{
				get { return base[key]; }
				set { base[key] = value; }
			}
			public DataRecordList DataRecords
			{
				get { return this.dataRecords; }
			}
			/// <summary>
			/// Filled by ReadRecordInfos from the entry's child nodes; for group entries,
			/// ReadRecord walks these children once per repeat.
			/// </summary>
			private DataRecordList dataRecords = new DataRecordList();
		}

		/// <summary>
		/// Flags, so MaxLength and Terminated can be combined; ReadRecord and WriteRecord build the
		/// value from the Length and Term="NULL" attributes.
		/// </summary>
		[Flags]
		[ComVisible(false)]
		public enum StringProperties 
		{
			None = 0,
			MaxLength = 0x0001,
			Terminated = 0x0002
		};
		#endregion

		#region Members
		/// <summary>
		/// Created by InitializeReader and closed by DeInitializeReader; readerInitialized tracks
		/// whether it is open.
		/// </summary>
		private BinaryReader binReader = null;
		private bool readerInitialized = false;

		/// <summary>
		/// The layout selected by Configure. Init creates it, and both reading and writing walk it.
		/// </summary>
		private DataRecordList dataRecords = null;

		/// <summary>
		/// Maps a type name from the Methods table to its MethodInfos; entries whose Method is not
		/// found here are treated as groups.
		/// </summary>
		private Hashtable methodInfos = new Hashtable();
		private ModuleList moduleList = new ModuleList();

		/// <summary>
		/// Set by Init only when loading gets through the type table; Configure loads the XML again
		/// from this path.
		/// </summary>
		private string configurationFilePath = string.Empty;
		/// <summary>
		/// The last segment of the path given to Configure; it is copied into every record that is
		/// read.
		/// </summary>
		private string sectionName = string.Empty;

		/// <summary>
		/// Non-null only during a ReadNextRecord call; it serves Length or Repeat paths that start
		/// with "ExternalList".
		/// </summary>
		private RecordList additionalRecords = null;
		/// <summary>
		/// The module version from Init; it is compared with the FromVersion/ToVersion bounds on
		/// sections and entries.
		/// </summary>
		private BRModuleVersion version = null;
		#endregion
		#region Properties
		public bool ReaderInitialized
		{
			get { return this.readerInitialized; }
		}

		public ModuleList Modules
		{
			get { return this.moduleList; }
		}

		internal DataRecordList DataRecords
		{
			get { return this.dataRecords; }
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Leaves the instance unloaded; Init must succeed before Configure or any read or write.
		/// </summary>
		public IntelliBinReaderWriter()
		{
		}

		///<exception cref="ArgumentException">
		///  Thrown when init of intelliBinReaderWri' failed.
		///</exception>
		public IntelliBinReaderWriter(string pConfigurationPath, string pVersion)
		{
			// Any failure in Init, whether a bad version, a missing file or a parse error,
			// surfaces here as an ArgumentException that carries the path.
			if (!this.Init(pConfigurationPath, pVersion))
			{
				throw new ArgumentException(pConfigurationPath, "File error");
			}
		}
		#endregion

		#region Methods

		/// <summary>
		/// Turns each node into a DataRecord of its attributes and recurses into its child nodes,
		/// so nested Entry elements become nested DataRecordLists in document order.
		/// </summary>
		private void ReadRecordInfos(DataRecordList pRecords, XmlNodeList pRecordFields)
		{
			for (int i = 0; i < pRecordFields.Count; i++)
			{
				XmlNode node = pRecordFields[i];
				if (node == null)
				{
					continue;
				}
				DataRecord record = new DataRecord();
				for (int u = 0; u < node.Attributes.Count; u++)
				{
					XmlAttribute att = node.Attributes[u];
					if (att == null)
					{
						continue;
					}
					record.Add(att.Name, att.Value);
				}

				if (node.ChildNodes != null && node.ChildNodes.Count > 0)
				{
					this.ReadRecordInfos(record.DataRecords, node.ChildNodes);
					// Parent is set only when the node has children; a leaf's empty DataRecords
					// list keeps a null Parent.
					record.DataRecords.Parent = pRecords;
				}

				pRecords.Add(record);
			}
		}

		/// <summary>
		/// Reads one record's fields from binReader, in layout order, into pRecord. With pIdent
		/// set, the fields go into a new RecordList that is stored in pRecord under pIdent. Returns
		/// false on any exception, and values already added stay in pRecord.
		/// </summary>
		private bool ReadRecord(DataRecordList pReadInfo, string pIdent, ref RecordList pRecord)
		{
			if (pReadInfo == null || pReadInfo.Count <= 0)
			{
				return false;
			}
			try
			{
				RecordList recordList = null;
				string repeatID = null;

				// A non-empty pIdent means this call reads one pass of a group.
				if (!string.IsNullOrEmpty(pIdent))
				{
					recordList = new RecordList();
					repeatID = pIdent;
				}

				for (int u = 0; u < pReadInfo.Count; u++)
				{
					string elementID = string.Empty;
					DataRecord reader = pReadInfo[u];
					if (reader == null)
					{
						continue;
					}
					// check version
					string fromVersion = string.Empty;
					if (reader.Contains("FromVersion"))
					{
						fromVersion = reader["FromVersion"] as string;
					}
					string toVersion = string.Empty;
					if (reader.Contains("ToVersion"))
					{
						toVersion = reader["ToVersion"] as string;
					}
					// Entries outside the module version range are skipped entirely, so they
					// consume no bytes.
					if (!this.IsVersionInRange(fromVersion, toVersion, this.version))
					{
						continue;
					}
					elementID = reader["ID"] as string;
					string methodType = reader["Method"] as string;
					
					// Method must be present even on group entries, because a null key throws in
					// the Hashtable lookup; the outer catch then turns that into false.
					MethodInfos infos = this.methodInfos[methodType] as MethodInfos;
					if (infos == null)
					{
						int repeat = 1;
						if (reader.Contains("Repeat"))
						{
							// The group's Repeat reference resolves against the outer record, so a
							// count field must be read before the group that uses it.
							repeat = this.FindCounterRecord(pRecord, reader["Repeat"] as string);
						}
						bool abort = false;
						// Each pass recurses with the group's ID as pIdent, so each pass builds
						// its own RecordList and adds it to pRecord under that ID. A count of 0
						// reads nothing.
						for (int y = 0; y < repeat; y ++)
						{
							if (!this.ReadRecord(reader.DataRecords, elementID, ref pRecord))
							{
								abort = true;
								break;
							}
						}
						if (!abort)
						{
							continue;
						}
						// A failed pass stops this whole record, so the fields after the group are
						// not read.
						return false;
					}
					bool swap = false;
					if (reader.Contains("Swap"))
					{
						// Convert.ToBoolean parses the attribute text and accepts "true" or
						// "false" in any case; other text throws and ends the read.
						swap = System.Convert.ToBoolean(reader["Swap"]);
					}
					int length = 0;
					StringProperties properties = StringProperties.None;
					if (reader.Contains("Length"))
					{
						properties |= StringProperties.MaxLength;
						// Having a Length attribute is what sets MaxLength; its value is a
						// literal, a field name or a path, as FindCounterRecord resolves it.
						length = this.FindCounterRecord(pRecord, reader["Length"] as string);

						// When the outer record yields 1 and this call reads a group, the
						// reference is looked up again in the group's own list, and that value is
						// used instead.
						if (length == 1 && recordList != null)
						{
							length = this.FindCounterRecord(recordList, reader["Length"] as string);
						}
					}
					string nullterm;
					// Only the exact text "NULL" adds Terminated; with Length as well, the string
					// reader splits a fixed field on its zero bytes.
					if (reader.Contains("Term"))
					{
						nullterm = reader["Term"] as string;
						if (!string.IsNullOrEmpty(nullterm))
						{
							if (nullterm.Equals("NULL"))
							{
								properties |= StringProperties.Terminated;
							}
						}
					}
					int repeatCount = 1;
					if (reader.Contains("Repeat"))
					{
						// Resolved the same way as Length, including the second lookup in the
						// group's list when the first one yields 1.
						repeatCount = this.FindCounterRecord(pRecord, reader["Repeat"] as string);
						if (repeatCount == 1 && recordList != null)
						{
							repeatCount = this.FindCounterRecord(recordList, reader["Repeat"] as string);
						}
					}
					bool optional = false;
					if (reader.Contains("Optional"))
					{
						optional = System.Convert.ToBoolean(reader["Optional"]);
					}

					MethodInfo mi = (MethodInfo) infos["Reader"];

					// The argument count comes from the GetParameterLength table, not from
					// reflection: 0 for byte-sized types, 1 for a swap flag and 2 for string flags
					// and length.
					int parameterCount = this.GetParameterLength(mi.Name);
					object[] parameters = new object[parameterCount];
					if (parameters.Length > 0)
					{
						// Two slots mean a string read gets (properties, length); one slot means a
						// numeric read gets the swap flag.
						if (parameters.Length > 1)
						{
							parameters[0] = properties;
							parameters[1] = length;
						}
						else
						{
							parameters[0] = swap;
						}
					}
					// With Repeat, the field is stored as an object[] of repeatCount values, even
					// when the count is 1.
					if (reader.Contains("Repeat"))
					{
						object[] result = new object[repeatCount];
						for (int i = 0; i < repeatCount; i++)
						{
							try
							{
								result[i] = this.ExecuteReadMethod(this.binReader, mi.Name, parameters);
							}
							catch
							{
								// For an Optional field, a failed read leaves that slot null and
								// reading moves on; otherwise the exception reaches the outer
								// catch.
								if (!optional)
								{
									throw;
								}
							}
						}
						if (recordList == null)
						{
							// Fields go into the group's list when this is a group pass, else
							// straight into pRecord under their ID.
							pRecord.Add(elementID, result);
						}
						else
						{
							recordList.Add(elementID, result);
						}
					}
					else
					{
						object value = null;
						try
						{
							value = this.ExecuteReadMethod(this.binReader, mi.Name, parameters);
						}
						catch
						{
							if (!optional)
							{
								throw;
							}
						}
						if (recordList == null)
						{
							pRecord.Add(elementID, value);
						}
						else
						{
							recordList.Add(elementID, value);
						}
					}
				}

				// The group's RecordList is attached only after all of its fields have been read.
				if (recordList != null && !string.IsNullOrEmpty(repeatID))
				{
					pRecord.Add(repeatID, recordList);
				}
				return true;
			}
			catch (Exception exception)
			{
				// Every exception, including a non-optional read failure or a count that can't be
				// resolved, is traced and reported as false.
				Statics.TraceException(exception, Statics.OutputLocation.None);
				return false;
			}
		}

		/// <summary>
		/// Dispatches a reader method by the name stored in the configuration's MethodInfo.
		/// pParameters must have the shape GetParameterLength gives for that name.
		/// </summary>
		private object ExecuteReadMethod(BinaryReader pBinReader, string pMethodName, object[] pParameters)
		{
			object result = null;
			if (pBinReader == null || String.IsNullOrEmpty(pMethodName))
			{
				return result;
			}
			switch (pMethodName)
			{
				case "ReadBOOL":
					result = pBinReader.ReadBOOL();
					break;

				case "ReadSINT":
					result = pBinReader.ReadSINT();
					break;

				case "ReadUSINT":
					result = pBinReader.ReadUSINT();
					break;

				case "ReadINT":
					result = pBinReader.ReadINT((bool) pParameters[0]);
					break;

				case "ReadUINT":
					result = pBinReader.ReadUINT((bool) pParameters[0]);
					break;

				case "ReadDINT":
					result = pBinReader.ReadDINT((bool) pParameters[0]);
					break;

				case "ReadUDINT":
					result = pBinReader.ReadUDINT((bool) pParameters[0]);
					break;

				case "ReadREAL":
					result = pBinReader.ReadREAL((bool) pParameters[0]);
					break;

				case "ReadLREAL":
					result = pBinReader.ReadLREAL((bool) pParameters[0]);
					break;

				case "ReadSTRING":
					result = pBinReader.ReadSTRING((StringProperties) pParameters[0], pParameters[1]);
					break;

				// A Reader name in the Methods table that is not one of these cases ends the read
				// with NotImplementedException.
				default:
					throw new NotImplementedException
						(string.Format(VALVINOR.AN.Diagnostics.Properties.Resources.ExceptionNotImplemented, pMethodName));
			}
			return result;
		}

		/// <summary>
		/// Turns a Length or Repeat attribute into a number. A path with '/' is walked through
		/// nested RecordLists; a plain name is looked up in pRecords; anything else is parsed as an
		/// integer literal, so "4" gives 4 unless a field named "4" exists.
		/// </summary>
		private int FindCounterRecord(RecordList pRecords, string pRepeatString)
		{
			int result = -1;

			if (pRecords == null || string.IsNullOrEmpty(pRepeatString))
			{
				return result;
			}
			// For "Header/Count", the walk steps into pRecords["Header"] and converts its "Count"
			// value; a segment that is not found is skipped and the walk stays at the current
			// list.
			if (pRepeatString.Contains("/"))
			{
				RecordList recordList = pRecords;
				string[] temp = pRepeatString.Split('/');
				for (int i = 0; i < temp.Length; i++)
				{
					string id = temp[i];
					// "ExternalList" switches the walk to the list passed to ReadNextRecord; it
					// throws when there is none, which is always the case during writing.
					if (id.Equals("ExternalList"))
					{
						if (this.additionalRecords == null)
						{
							throw new ArgumentNullException("this.additionalRecords");
						}
						recordList = this.additionalRecords;
					}
					else if (recordList.Contains(id))
					{
						// Only the last segment is converted to a number; earlier segments must
						// name nested RecordLists.
						if (i == (temp.Length - 1))
						{
							result = System.Convert.ToInt32(recordList[id]);
							return result;
						}
						else
						{
							recordList = recordList[id] as RecordList;
						}
					}
				}
			}
            else if (pRecords.Contains(pRepeatString))
            {
                // A field read earlier in the same record supplies the count, for example a count
                // field read before the array it sizes.
                result = System.Convert.ToInt32(pRecords[pRepeatString]);
            }
            else
            {
                // Text that is neither a field name nor a number throws FormatException here.
                result = System.Convert.ToInt32(pRepeatString);
            }

			// A path that never reaches its last segment leaves -1 and throws; a stored or literal
			// value of -1 throws as well.
			if (result == -1)
			{
				throw new ArgumentOutOfRangeException
					("lResult", "Length or Repeat-count was not found.");
			}
			return result;
		}

		#region Version
		/// <summary>
		/// Both bounds are inclusive. A module version that doesn't parse to a non-empty
		/// BRModuleVersion throws instead of returning false.
		/// </summary>
		private bool IsVersionInRange(string pFromVersion, string pToVersion, BRModuleVersion pVersion)
		{
			// A missing bound is replaced by "0.00.0" or "9.99.9", which become the lower and
			// upper limits.
			if (string.IsNullOrEmpty(pFromVersion))
			{
				pFromVersion = "0.00.0";
			}
			if (string.IsNullOrEmpty(pToVersion))
			{
				pToVersion = "9.99.9";
			}
			BRModuleVersion fromVersion = new BRModuleVersion(pFromVersion);
			BRModuleVersion toVersion = new BRModuleVersion(pToVersion);
			// Init already rejects an Empty version, so this check matters only for a bound that
			// doesn't parse.
			if (pVersion == BRModuleVersion.Empty)
			{
				throw new ArgumentException("The given DALVIRO module version is not well formated.", 
					pVersion.ToString());
			}
			if (fromVersion == BRModuleVersion.Empty)
			{
				throw new ArgumentException("The given DALVIRO module version is not well formated.", 
					pFromVersion);
			}
			if (toVersion == BRModuleVersion.Empty)
			{
				throw new ArgumentException("The given DALVIRO module version is not well formated.",
					pToVersion);
			}
			return ((pVersion >= fromVersion) && (pVersion <= toVersion));
		}
		#endregion

		/// <summary>
		/// Converts one value element from an XML value file into a RecordList entry typed for the
		/// layout entry. Entries whose Method is not in the type table are not added. Every path
		/// returns false.
		/// </summary>
		private bool AddRecordListEntry(RecordList pRecordList, DataRecord pRecord, XmlNode pNode)
		{
			bool error = false;

			if (pRecordList == null || pRecord == null)
			{
				return error;
			}
			string id = pRecord["ID"] as string;
			string methodType = pRecord["Method"] as string;

			MethodInfos infos = this.methodInfos[methodType] as MethodInfos;
			if (infos == null)
			{
				return error;
			}

			string value = string.Empty;
			if (pRecord.Contains("Repeat"))
			{
				// The Repeat count resolves against the entries added so far, so a count entry
				// must come earlier in the value file.
				int repeat = this.FindCounterRecord(pRecordList, pRecord["Repeat"] as string);
				object[] values = new object[repeat];
				for (int i = 0; i < repeat; i++)
				{
					// Child values are used only when the node's child count matches the count
					// exactly; otherwise value stays as it was and every slot gets the default.
					if (pNode != null && pNode.ChildNodes.Count == repeat)
					{
						value = pNode.ChildNodes[i].Attributes["Value"].Value;
					}
					object entryValue = null;
					if (!string.IsNullOrEmpty(value))
					{
						if (methodType.Equals("STRING"))
						{
							entryValue = new StringCollection(){ value};
						}
						else
						{
							MethodInfo mi = (MethodInfo) infos["Reader"];
							// Non-string text is converted to the reader's return type, so "12"
							// under a type read by ReadINT is stored as a short 12.
							entryValue = Convert.ChangeType(value, mi.ReturnType);
						}
					}
					else
					{
						// Missing text gives null for STRING and int 0 for any other type.
						if (methodType.Equals("STRING"))
						{
							entryValue = null;
						}
						else
						{
							entryValue = 0;
						}
					}

					values[i] = entryValue;
				}
				pRecordList.Add(id, values);
			}
			else
			{
				if (pNode != null && pNode.Attributes["Value"] != null)
				{
					value = pNode.Attributes["Value"].Value;
				}
				object entryValue = null;
				if (!string.IsNullOrEmpty(value))
				{
					if (methodType.Equals("STRING"))
					{
						entryValue = new StringCollection(){ value};
					}
					else
					{
						MethodInfo mi = (MethodInfo) infos["Reader"];
						entryValue = Convert.ChangeType(value, mi.ReturnType);
					}
				}
				else
				{
					if (methodType.Equals("STRING"))
					{
						entryValue = null;
					}
					else
					{
						entryValue = 0;
					}
				}
				pRecordList.Add(id, entryValue);
			}

			return error;
		}

		/// <summary>
		/// Writes one layout entry from pRecordList using the configured writer method. Entries
		/// outside the version range, and group entries, write nothing. Exceptions are not caught
		/// here; they end the whole WriteData call.
		/// </summary>
		private bool WriteRecord(BinaryWriter pBinWriter, DataRecord pRecord, RecordList pRecordList)
		{
			bool result = false;
			if(pRecord == null || pRecordList == null)
			{
				return result;
			}

			// check version
			string fromVersion = string.Empty;
			if (pRecord.Contains("FromVersion"))
			{
				fromVersion = pRecord["FromVersion"] as string;
			}
			string toVersion = string.Empty;
			if (pRecord.Contains("ToVersion"))
			{
				toVersion = pRecord["ToVersion"] as string;
			}
			// The same version filter as reading, so both directions see the same fields.
			if (!this.IsVersionInRange(fromVersion, toVersion, this.version))
			{
				return result;
			}

			string elementID = pRecord["ID"] as string;
			string methodType = pRecord["Method"] as string;
			MethodInfos infos = this.methodInfos[methodType] as MethodInfos;
			// Group entries have no writer, so their nested entries are never written by this
			// method.
			if (infos == null)
			{
				return result;
			}
			bool swap = false;
			if (pRecord.Contains("Swap"))
			{
				swap = System.Convert.ToBoolean(pRecord["Swap"]);
			}

			int length = 0;			
			StringProperties properties = StringProperties.None;
			if (pRecord.Contains("Length"))
			{
				properties |= StringProperties.MaxLength;
				// Length resolves against pRecordList; unlike reading, there is no ExternalList
				// and no group-level fallback.
				length = this.FindCounterRecord(pRecordList, pRecord["Length"] as string);
			}
			string nullterm;
			if (pRecord.Contains("Term"))
			{
				nullterm = pRecord["Term"] as string;
				if (!string.IsNullOrEmpty(nullterm))
				{
					if (nullterm.Equals("NULL"))
					{
						properties |= StringProperties.Terminated;
					}
				}
			}

			if (pRecord.Contains("Repeat"))
			{
				// The count is not used here, but an unresolved Repeat reference still throws and
				// stops the write.
				this.FindCounterRecord(pRecordList, pRecord["Repeat"] as string);
			}

			MethodInfo mi = (MethodInfo) infos["Writer"];
			// Argument count comes from the writer's real signature: 1 for byte-sized types, 2
			// with a swap flag, 3 for strings.
			ParameterInfo[] parameterInfos = mi.GetParameters();
			object[] parameters = new object[parameterInfos.Length];
			if (pRecordList[elementID] is Array)
			{
				object[] values = pRecordList[elementID] as object[];
				foreach (object value in values)
				{
					// Null array elements write no bytes at all, so the field comes out shorter
					// than its Repeat count.
					if (value != null && parameterInfos.Length > 0)
					{
						if (parameterInfos.Length > 2)
						{
							// For string arrays, each element must be a StringCollection, and each
							// of its strings is written as its own field.
							StringCollection strings = value as StringCollection;
							for (int x = 0; x < strings.Count; x ++)
							{
								parameters[0] = strings[x];
								parameters[1] = properties;
								parameters[2] = length;
								this.ExecuteWriteMethod(pBinWriter, mi.Name, parameters);
							}
						}
						else
						{
							parameters[0] = value;
							if (parameterInfos.Length > 1)
							{
								parameters[1] = swap;
							}
							this.ExecuteWriteMethod(pBinWriter, mi.Name, parameters);
						}
					}
				}
			}
			else
			{
				if (parameterInfos.Length > 0)
				{
					// Multiple strings are joined with spaces, which matches the way ReadSTRING
					// splits a zero-separated field back into entries.
					if (methodType.Equals("STRING"))
					{
						if (pRecordList[elementID] != null)
						{
							StringCollection values = pRecordList[elementID] as StringCollection;
							if (values == null)
							{
								values = new StringCollection();
							}
							if (values.Count > 0)
							{
								string[] entries = new string[values.Count];
								values.CopyTo(entries, 0);
								parameters[0] = string.Join(" ", entries);
							}
							else
							{
								parameters[0] = string.Empty;
							}
						}
						else
						{
							parameters[0] = string.Empty;
						}
					}
					else
					{
						// A null scalar is passed as is, and the WriteXXX conversion turns it into
						// zero.
						parameters[0] = pRecordList[elementID];
					}
					if (parameterInfos.Length > 2)
					{
						parameters[1] = properties;
						parameters[2] = length;
					}
					else if (parameterInfos.Length > 1)
					{
						parameters[1] = swap;
					}
				}
				this.ExecuteWriteMethod(pBinWriter, mi.Name, parameters);
			}

			return result;
		}

		/// <summary>
		/// Dispatches a writer by name. pParameters must hold one, two or three values, matching
		/// the case's signature.
		/// </summary>
		private void ExecuteWriteMethod(BinaryWriter pBinWriter, string pMethodName, object[] pParameters)
		{
			if (pBinWriter == null || string.IsNullOrEmpty(pMethodName) || pParameters == null)
			{
				return;
			}
			switch (pMethodName)
			{
				case "WriteBOOL":
					pBinWriter.WriteBOOL(pParameters[0]);
					break;

				case "WriteSINT":
					pBinWriter.WriteSINT(pParameters[0]);
					break;

				case "WriteUSINT":
					pBinWriter.WriteUSINT(pParameters[0]);
					break;

				case "WriteINT":
					pBinWriter.WriteINT(pParameters[0], 
						(bool) pParameters[1]);
					break;

				case "WriteUINT":
					pBinWriter.WriteUINT(pParameters[0],
						(bool) pParameters[1]);
					break;

				case "WriteDINT":
					pBinWriter.WriteDINT(pParameters[0], 
						(bool)pParameters[1]);
					break;

				case "WriteUDINT":
					pBinWriter.WriteUDINT(pParameters[0], 
						(bool) pParameters[1]);
					break;

				case "WriteREAL":
					pBinWriter.WriteREAL(pParameters[0], 
						(bool) pParameters[1]);
					break;

				case "WriteLREAL":
					pBinWriter.WriteLREAL(pParameters[0], 
						(bool) pParameters[1]);
					break;

				case "WriteSTRING":
					pBinWriter.WriteSTRING(pParameters[0], 
						(StringProperties) pParameters[1], pParameters[2]);
					break;

				default:
					throw new NotImplementedException
						(string.Format(VALVINOR.AN.Diagnostics.Properties.Resources.ExceptionNotImplemented, pMethodName));
			}
		}

		/// <summary>
		/// The argument counts mirror the signatures of the nested reader and writer methods; any
		/// other name throws NotImplementedException.
		/// </summary>
		private int GetParameterLength(string pMethodName)
		{
			if (string.IsNullOrEmpty(pMethodName))
			{
				return 0;
			}
			int result = 0;
			switch (pMethodName)
			{
				case "ReadBOOL":
					result = 0;
					break;

				case "ReadSINT":
					result = 0;
					break;

				case "ReadUSINT":
					result = 0;
					break;

				case "ReadINT":
					result = 1;
					break;

				case "ReadUINT":
					result = 1;
					break;

				case "ReadDINT":
					result = 1;
					break;

				case "ReadUDINT":
					result = 1;
					break;

				case "ReadREAL":
					result = 1;
					break;

				case "ReadLREAL":
					result = 1;
					break;

				case "ReadSTRING":
					result = 2;
					break;

				case "WriteBOOL":
					result = 1;
					break;

				case "WriteSINT":
					result = 1;
					break;

				case "WriteUSINT":
					result = 1;
					break;

				case "WriteINT":
					result = 2;
					break;

				case "WriteUINT":
					result = 2;
					break;

				case "WriteDINT":
					result = 2;
					break;

				case "WriteUDINT":
					result = 2;
					break;

				case "WriteREAL":
					result = 2;
					break;

				case "WriteLREAL":
					result = 2;
					break;

				case "WriteSTRING":
					result = 3;
					break;

				default:
					throw new NotImplementedException
						(string.Format(VALVINOR.AN.Diagnostics.Properties.Resources.ExceptionNotImplemented, pMethodName));
			}
			return result;
		}

		/// <summary>
		/// Loads the configuration file, resetting the type table, module list and layout first.
		/// Returns false instead of throwing, with each exception traced, so a failed call leaves
		/// those tables empty or partly filled.
		/// </summary>
		public bool Init(string pConfigurationPath, string pVersion)
		{
			bool result = false;

			// The layout list is replaced before the try, so Configure can clear it even when a
			// later step here fails.
			this.dataRecords = new DataRecordList();
			
			try
			{
				if (string.IsNullOrEmpty(pVersion))
				{
					// A missing version becomes "0.00.0", which still filters out sections whose
					// FromVersion lies above it.
					pVersion = "0.00.0";
				}
				this.version = new BRModuleVersion(pVersion);
				if (this.version == BRModuleVersion.Empty)
				{
					return false;
				}

				this.methodInfos.Clear();

				foreach (SectionList list in this.moduleList.Values)
				{
					list.Clear();
				}
            	this.moduleList.Clear();
				this.sectionName = string.Empty;
				this.dataRecords.Clear();

				if (string.IsNullOrEmpty(pConfigurationPath) || 
					!File.Exists(pConfigurationPath))
				{
					return false;
				}
				XmlDocument document = new XmlDocument();
				// With no resolver, the load does not fetch external DTDs or entities.
				document.XmlResolver = null;
				document.Load(pConfigurationPath);
            	// Each Info node needs Type, Reader and Writer attributes; if one is missing, its
            	// null Value throws and Init returns false.
            	XmlNodeList infos = document.SelectNodes("/Binary/Methods/Info");
            	if (infos != null)
            	{
                	for (int i = 0; i < infos.Count; i ++)
                	{
                    	XmlNode node = infos[i];
                    	if (node == null)
                    	{
                        	continue;
                    	}
                    	XmlAttributeCollection attributes = node.Attributes;
                    	XmlNode type = attributes.GetNamedItem("Type");
                    	MethodInfos methods = new MethodInfos();
                    	XmlNode reader = attributes.GetNamedItem("Reader");
                    	// typeof here resolves to the nested reader, so a Reader name must be a
                    	// public method declared on it or inherited from System.IO.BinaryReader.
                    	Type readerType = typeof(BinaryReader);
                    	MethodInfo readerInfo = readerType.GetMethod(reader.Value);
                    	methods.Add("Reader", readerInfo);
                    	XmlNode writer = attributes.GetNamedItem("Writer");
                    	Type writerType = typeof(BinaryWriter);
                    	MethodInfo writerInfo = writerType.GetMethod(writer.Value);
                    	methods.Add("Writer", writerInfo);
                    	// A repeated Type name makes Hashtable.Add throw, and that fails the whole
                    	// Init.
                    	this.methodInfos.Add(type.Value, methods);
                	}

                	XmlNodeList infoSections = document.SelectNodes("/Binary/Sections/SectionInfo");
                	if (infoSections != null)
                	{
                    	for (int i = 0; i < infoSections.Count; i++)
                    	{
                        	XmlNode sectionInfos = infoSections[i];
                        	if (sectionInfos == null)
                        	{
                                continue;
                            }

							// A SectionInfo without an ID is read but never added to the module
							// list.
							string moduleNumber = string.Empty;
							if (sectionInfos.Attributes.GetNamedItem("ID") != null)
							{
								moduleNumber = sectionInfos.Attributes["ID"].Value;
							}
							string fromVersion = string.Empty;
							string toVersion = string.Empty;

							for (int j = 0; j < sectionInfos.Attributes.Count; j++)
                            {
                                XmlAttribute element = sectionInfos.Attributes[j];
                                if (element == null)
                                {
                                    continue;
                                }
                                if (element.Name.Equals("FromVersion"))
                                {
                                    fromVersion = element.Value;
                                }
                                if (element.Name.Equals("ToVersion"))
                                {
                                    toVersion = element.Value;
                                }
                            }

							// Sections outside the module version range are left out of Modules.
							if (!this.IsVersionInRange(fromVersion, toVersion, this.version))
							{
								continue;
							}
                            SectionList sections = new SectionList();
                            
							if (sectionInfos.ChildNodes != null && sectionInfos.ChildNodes.Count > 0)
							{
								// id, number and path are declared outside the child loop, so a
								// child missing one of them inherits the value from the previous
								// child. Only Requires is reset for each child.
								int number = -1;
								string id = string.Empty;
								string path = string.Empty;
								string require = string.Empty;

	                            for (int u = 0; u < sectionInfos.ChildNodes.Count; u ++)
								{
									XmlNode node = sectionInfos.ChildNodes[u];
									if (node == null)
									{
										continue;
									}
									if (node.Attributes.GetNamedItem("ID") != null)
									{
										id = node.Attributes["ID"].Value;
									}
									if (node.Attributes.GetNamedItem("Number") != null)
									{
										// A Number that isn't an integer throws and fails the
										// whole Init.
										number = int.Parse(node.Attributes["Number"].Value);
									}
									if (node.Attributes.GetNamedItem("Path") != null)
									{
										path = node.Attributes["Path"].Value;
									}
									
									if (node.Attributes.GetNamedItem("Requires") != null)
									{
										require = node.Attributes["Requires"].Value;
									}
									else
									{
										require = string.Empty;
									}

									// A child becomes a SectionInfo only with a non-negative
									// number, an ID and a path; a repeated ID in one section
									// throws at Add.
									if (number >= 0 &&
										!string.IsNullOrEmpty(id) &&
										!string.IsNullOrEmpty(path))
									{
										SectionInfo info = new SectionInfo(id, number, path, require);
										sections.Add(id, info);
									}
								}
							}
							
							if (sections.Count >= 0 &&
								!string.IsNullOrEmpty(moduleNumber))
							{
								// A repeated module ID throws at Add and fails Init.
								this.moduleList.Add(moduleNumber, sections);
							}
						}
                    	if (this.moduleList.Count >= 0)
                    	{
                        	result = true;
                    	}
                    	// The path is saved only after both tables have loaded, so Configure works
                    	// only after a successful load.
                    	this.configurationFilePath = pConfigurationPath;
                	}
				}
			}
			catch(Exception exception)
			{
				Statics.TraceException(exception, Statics.OutputLocation.None);
				result = false;
			}
			return result;

		}

		/// <summary>
		/// Selects one layout by XPath, taking the first matching node whose version range includes
		/// the module version and whose Target equals pTargetType. Its Entry children become the
		/// layout. Returns false and leaves an empty layout when nothing matches or the load fails.
		/// </summary>
		public bool Configure(string pSectionPath, string pTargetType)
		{
			bool result = false;

			try
			{
				if (string.IsNullOrEmpty(pTargetType))
				{
					pTargetType = string.Empty;
				}
				this.sectionName = string.Empty;
				this.dataRecords.Clear();

				XmlDocument document = new XmlDocument();
				document.XmlResolver = null;
				// The file saved by Init is loaded again on each call, so changes on disk since
				// Init are picked up here.
				document.Load(this.configurationFilePath);

				// The text after the last '/' becomes the section name: "A/B/Header" gives
				// "Header".
				this.sectionName = pSectionPath.Substring(pSectionPath.LastIndexOf("/") + 1);

				XmlNodeList nodes = document.SelectNodes(pSectionPath);

				XmlNode section = null;
				for (int i = 0; i < nodes.Count; i ++)
				{
					XmlNode node = nodes[i];
					if (node == null)
					{
						continue;
					}
					string fromVersion = string.Empty;
					string toVersion = string.Empty;
					// A node with no Target attribute keeps pTargetType as its target, so it
					// matches any requested target.
					string target = pTargetType;

					for (int j = 0; j < node.Attributes.Count; j ++)
					{
						XmlAttribute attribute = node.Attributes[j];
						if (attribute == null)
						{
							continue;
						}
						if (attribute.Name.Equals("FromVersion"))
						{
							fromVersion = attribute.Value;
						}
						if (attribute.Name.Equals("ToVersion"))
						{
							toVersion = attribute.Value;
						}
						if (attribute.Name.Equals("Target"))
						{
							target = attribute.Value;
						}
					}

					if (!this.IsVersionInRange(fromVersion, toVersion, this.version))
					{
						continue;
					}
					if (!target.Equals(pTargetType))
					{
						continue;
					}
					section = node;
					break;
				}
				if (section != null)
				{
					// Only direct Entry children form the top level; nested children under each
					// Entry become group members.
					this.ReadRecordInfos(this.dataRecords, section.SelectNodes("Entry"));
					result = true;
				}
			}
			catch(Exception exception)
			{
				Statics.TraceException(exception, Statics.OutputLocation.None);
				result = false;
			}
			// A failure clears whatever part of the layout had been loaded, so reading or writing
			// never uses a half-built layout.
			if (!result)
			{
				this.dataRecords.Clear();
			}
			return result;
		}

		/// <summary>
		/// Wraps the stream for ReadNextRecord and rewinds it to the start.
		/// </summary>
		public void InitializeReader(Stream pStream)
		{
			if (this.readerInitialized)
			{
				// Closing the previous reader also closes the stream it wrapped.
				this.DeInitializeReader();
			}

			this.binReader = new BinaryReader(pStream);
			// Setting Position needs a seekable stream; a non-seekable one throws
			// NotSupportedException here.
			this.binReader.BaseStream.Position = 0;
			this.readerInitialized = true;
		}

		public void InitializeReader(Stream pStream, Encoding pEncoding)
		{
			if (this.readerInitialized)
			{
				this.DeInitializeReader();
			}

			this.binReader = new BinaryReader(pStream, pEncoding);
			this.binReader.BaseStream.Position = 0;
			this.readerInitialized = true;
		}

		#region ReadNextRecord
		/// <summary>
		/// Reads the next record at the reader's current position, so successive calls walk the
		/// stream record by record. Returns false before InitializeReader or when a field fails to
		/// read.
		/// </summary>
		public bool ReadNextRecord(RecordList pAddRecords, ref RecordList pRecord)
		{
			if (!this.readerInitialized)
			{
				return false;
			}

			try
			{
				// pRecord is cleared first, so a failed read leaves only the fields read before
				// the failure.
				pRecord.Clear();
				pRecord.SectionName = this.sectionName;
				// pAddRecords serves "ExternalList/..." Length and Repeat paths during this call
				// only.
				this.additionalRecords = pAddRecords;

				return this.ReadRecord(this.dataRecords, null, ref pRecord);
			}
			catch (TargetInvocationException exception)
			{
				Statics.TraceException(exception, Statics.OutputLocation.None);
				return false;
			}
			finally
			{
				// The external list is dropped on every exit, so a later write cannot resolve
				// ExternalList paths through it.
				this.additionalRecords = null;
			}
		}
		#endregion

		/// <summary>
		/// BinaryReader.Close also closes the stream passed to InitializeReader, so the caller
		/// cannot reuse it afterwards.
		/// </summary>
		public void DeInitializeReader()
		{
			if (!readerInitialized)
			{
				return;
			}
			this.binReader.Close();
			this.readerInitialized = false;
		}

		#region WriteData
		/// <summary>
		/// Builds a RecordList from an XML value file by matching each child of the root element to
		/// layout entries, then encodes it with WriteData(RecordList). Returns null when the file
		/// is missing or anything throws.
		/// </summary>
		public Stream WriteData(string pFilePath)
		{
			Stream result = null;

			if (string.IsNullOrEmpty(pFilePath) || !File.Exists(pFilePath))
			{
				return result;
			}

			MemoryStream stream = null;
			XmlTextReader reader = null;
			try
			{
				// The file is read fully into memory and closed at once, so it stays open only for
				// the read.
				Stream xmlstream = File.Open(pFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
				byte[] streamData = new byte[xmlstream.Length];
                xmlstream.Read(streamData, 0, streamData.Length);
				xmlstream.Close();

				stream = new MemoryStream(streamData, false);

				reader = new XmlTextReader(stream); 
				if (reader == null)
				{
					return result;
				}
				reader.XmlResolver = null;

				RecordList recordList = new RecordList();
				reader.WhitespaceHandling = WhitespaceHandling.None;
				// ReadNode takes the root element with all its children; each child is one value
				// to match.
				reader.MoveToContent();
				XmlDocument document = new XmlDocument();
				XmlNode node = document.ReadNode(reader);

				for (int j = 0; j < node.ChildNodes.Count; j ++)
				{
					XmlNode element = node.ChildNodes[j];
					// child is the element's first child node; for an element that holds only
					// text, that is a text node named "#text".
					XmlNode child = null;
					if (element.ChildNodes.Count > 0)
					{
						child = element.ChildNodes[0];
					}
					for (int i = 0; i < this.dataRecords.Count; i ++)
					{
						DataRecord record = this.dataRecords[i];
						if (record == null)
						{
							continue;
						}
						// ContainsValue searches all of the entry's attribute values, so a match
						// can come from any attribute whose value equals the name, not only ID.
						if (child != null && record.ContainsValue(child.Name))
						{
							this.AddRecordListEntry(recordList, record, element);
						}
						else if (record.ContainsValue(element.Name))
						{
							// A match by the element's own name adds the entry and stops the
							// search for this element; a match on its first child does not stop
							// it.
							this.AddRecordListEntry(recordList, record, element);

							if ((i + 1) >= this.dataRecords.Count)
							{
								break;
							}
							// A layout entry whose ID starts with "Reserve" directly after the
							// matched entry is added with default values, since the value file has
							// no element for it.
							DataRecord next = this.dataRecords[i + 1];
							string id = next["ID"] as string;
							if (!id.StartsWith("Reserve"))
							{
								break;
							}
							this.AddRecordListEntry(recordList, next, null);
							break;
						}
					}
				}

				// Only the entries added here reach the writer; a layout entry with no value and
				// no Repeat makes WriteData(RecordList) return null.
				return this.WriteData(recordList);
			}
			catch(Exception exception)
			{
				Statics.TraceException(exception, Statics.OutputLocation.None);
			}
			finally
			{
				// These close only the in-memory copy of the input file; the returned output
				// stream stays open.
				if (reader != null)
				{
					reader.Close();
				}
				if (stream != null)
				{
					stream.Close();
				}
			}
			return result;
		}

		/// <summary>
		/// Encodes pRecordList in layout order into a new MemoryStream. Returns null when a
		/// non-repeating layout field is missing from the list, or when any write throws.
		/// </summary>
		public Stream WriteData(RecordList pRecordList)
		{
			Stream result = null;
            if (pRecordList == null)
			{
				return result;
			}

			try
			{
				BinaryWriter writer = new BinaryWriter(new MemoryStream());
				if (writer == null)
				{
					return result;
				}
				for (int i = 0; i < this.dataRecords.Count; i ++)
				{
					DataRecord record = this.dataRecords[i];
					if (record == null)
					{
						continue;
					}
					// Any layout entry without Repeat must have a value; an entry with Repeat may
					// be absent here, but its lookup in WriteRecord must then succeed.
					if (!pRecordList.ContainsKey(record["ID"] as string) &&
						!record.ContainsKey("Repeat"))
					{
						return result;
					}
					string id = record["ID"] as string;
					// Only an ID of exactly "Reserve" is filled in here, and that fill-in is added
					// to pRecordList, so the caller's list changes.
					if (id.Equals("Reserve"))
					{
						if (!pRecordList.ContainsKey("Reserve"))
						{
							int repeat = 1;
							object value = null;

							if (record.ContainsKey("Repeat"))
							{
								// This Repeat is parsed as a literal integer, not through
								// FindCounterRecord, so a field reference here throws
								// FormatException.
								repeat = System.Convert.ToInt32(record["Repeat"]);
								object[] temp = new object[repeat];
								for (int u = 0; u < repeat; u ++)
								{
									temp[u] = 0;
								}
								value = temp;
							}
							else
							{
								repeat = 0;
							}
							pRecordList.Add("Reserve", value);
						}
					}
					// WriteRecord's return value is ignored; skipped version-filtered and group
					// entries simply add no bytes.
					this.WriteRecord(writer, record, pRecordList);
				}
				// The stream is left open and positioned after the last byte written, so the
				// caller must rewind it before reading.
				result = writer.BaseStream;
			}
			catch (Exception exception)
			{
				Statics.TraceException(exception, Statics.OutputLocation.None);
			}
			return result;
		}
		#endregion
		#endregion
	}
}
