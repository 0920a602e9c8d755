using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace VALVINOR.AN.Diagnostics.Helpers
{
	/// <summary>
	/// A section of a module in the IntelliBinReaderWriter configuration.
	/// </summary>
	[ComVisible(false)]
	public class SectionInfo
	{
		public SectionInfo(string pID, int pSectionNumber, string pPath, string pRequiredSection)
		{
			this.Name = pID;
			this.SectionNumber = pSectionNumber;
			this.Path = pPath;
			this.RequiredSection = pRequiredSection;
		}

		public string Name
		{
			get;
			private set;
		}

		/// <summary>Index of the section in the module file.</summary>
		public int SectionNumber
		{
			get;
			private set;
		}

		/// <summary>XPath of the section's record description in the configuration.</summary>
		public string Path
		{
			get;
			private set;
		}

		/// <summary>ID of the section whose records this one's lengths and repeats may name ("ExternalList/ID").</summary>
		public string RequiredSection
		{
			get;
			private set;
		}
	}

	/// <summary>
	/// The sections of a module, by ID.
	/// </summary>
	[ComVisible(false)]
	public class SectionList : SortedList
	{
		public SectionList() : base()
		{
		}

		public SectionInfo this[string key]
		{
			get { return base[key] as SectionInfo; }
		}
	}

	/// <summary>
	/// The modules of the configuration, by ID, each with its sections.
	/// </summary>
	[ComVisible(false)]
	public class ModuleList : SortedList
	{
		public ModuleList() : base()
		{
		}

		public SectionList this[string key]
		{
			get { return base[key] as SectionList; }
		}
	}
}
