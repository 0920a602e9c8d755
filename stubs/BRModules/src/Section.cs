// Stand-in for the maker's module-file library VALVINOR.AN.BRModules (see BRModule.cs for the file layout):
// the sections of a module file and their bytes.
using System;
using System.Collections.Generic;
using System.IO;

namespace VALVINOR.AN.BRModules
{
    public class Section
    {
        private readonly List<byte> data;

        public Section()
        {
            data = new List<byte>();
        }

        internal Section(byte[] bytes)
        {
            data = new List<byte>(bytes);
        }

        public int Size
        {
            get { return data.Count; }
        }

        public ushort ReadUInt16(int offset)
        {
            return BitConverter.ToUInt16(data.GetRange(offset, 2).ToArray(), 0);
        }

        /// <summary>A stream over a copy of length bytes from offset.</summary>
        public Stream GetStream(int offset, int length)
        {
            return new MemoryStream(data.GetRange(offset, length).ToArray(), false);
        }

        /// <summary>Writes value at offset; the section grows as needed.</summary>
        public void WriteByte(uint offset, byte value)
        {
            while (data.Count <= offset)
                data.Add(0);
            data[(int)offset] = value;
        }

        internal void Clear()
        {
            data.Clear();
        }

        internal byte[] ToArray()
        {
            return data.ToArray();
        }
    }

    public class SectionCollection
    {
        private readonly List<Section> sections = new List<Section>();

        public int Count
        {
            get { return sections.Count; }
        }

        /// <summary>The section at index, or null if there is none.</summary>
        public Section this[int index]
        {
            get { return (index >= 0 && index < sections.Count) ? sections[index] : null; }
        }

        /// <summary>Creates (or empties) the section at index; missing sections before it are created empty.</summary>
        public Section CreateSection(int index)
        {
            while (sections.Count <= index)
                sections.Add(new Section());
            sections[index].Clear();
            return sections[index];
        }

        internal void Add(Section section)
        {
            sections.Add(section);
        }

        internal void Clear()
        {
            sections.Clear();
        }
    }
}
