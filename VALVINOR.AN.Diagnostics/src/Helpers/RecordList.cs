using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace VALVINOR.AN.Diagnostics.Helpers
{
	/// <summary>
	/// The records of a section, by ID. An ID added again (a group read with Repeat &gt; 1) keeps all its
	/// values, in order, in an <see cref="ArrayList"/> under that ID.
	/// </summary>
	[ComVisible(false)]
	public class RecordList : Hashtable
	{
		private class Repetitions : ArrayList
		{
		}

		public RecordList() : base()
		{
		}

		public string SectionName
		{
			get;
			set;
		}

		public override void Add(object key, object value)
		{
			if (!this.ContainsKey(key))
			{
				base.Add(key, value);
				return;
			}

			Repetitions repetitions = this[key] as Repetitions;
			if (repetitions == null)
			{
				repetitions = new Repetitions();
				repetitions.Add(this[key]);
				this[key] = repetitions;
			}
			repetitions.Add(value);
		}
	}
}
