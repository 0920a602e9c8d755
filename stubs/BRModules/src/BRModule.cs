// Stand-in for the maker's module-file library VALVINOR.AN.BRModules (not to be had outside the maker): module
// files with a description section, data sections and a dependency section, read and written for real in a
// simple binary layout of this stand-in's own (not the maker's format). All numbers little-endian:
//
//   offset 0   4 bytes  magic "BRM1"
//          4   1 byte   module type (BRModuleType, e.g. 'K' = 0x4B definition module)
//          5   1 byte   module specific byte (e.g. 0x40 for SG4)
//          6   1 byte   dependency section index (0 = none)
//          7   1 byte   n = length of the name, then n ASCII bytes of the name
//              2 bytes  number of sections (section 0 is the description section)
//              per section: 4 bytes length, then that many bytes
//   description section: 1 byte major, 1 byte minor, 1 byte patch of the version (M.mm.p), 8 bytes
//              LastWriteTime (DateTime.ToBinary)
//   dependency section: per hardware dependency 1 byte TargetType and 1 byte Accept (0/1)
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VALVINOR.AN.BRModules
{
    public enum BRModuleType : byte
    {
        Unknown = 0,
        DefinitionModule = 0x4B, // 'K'
        DataModule = 0x4C        // 'L'
    }

    public enum TargetType
    {
        None,
        SG3,
        SG4,
        SGC
    }

    public class BRModule
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("BRM1");
        private readonly string path;

        public BRModule(string path)
        {
            this.path = path;
            Name = string.Empty;
            DescriptionSection = new DescriptionSection();
            Sections = new SectionCollection();
        }

        public string Name { get; set; }
        public BRModuleType Type { get; set; }
        public byte ModuleSpecific { get; set; }
        public DescriptionSection DescriptionSection { get; private set; }
        public SectionCollection Sections { get; private set; }

        /// <summary>Index of the section that holds the hardware dependencies (0 = none).</summary>
        public int DependencySectionIndex
        {
            get { return dependencySectionIndex; }
            set
            {
                dependencySectionIndex = value;
                DependencySection = (value > 0 && Sections[value] != null) ? new DependencySection() : null;
            }
        }
        private int dependencySectionIndex;

        public DependencySection DependencySection { get; private set; }

        /// <summary>Reads the module file; false if it is missing or no module file of this layout.</summary>
        public bool Load()
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return false;
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    byte[] magic = reader.ReadBytes(Magic.Length);
                    if (magic.Length != Magic.Length || Encoding.ASCII.GetString(magic) != Encoding.ASCII.GetString(Magic))
                        return false;
                    Type = (BRModuleType)reader.ReadByte();
                    ModuleSpecific = reader.ReadByte();
                    int dependencyIndex = reader.ReadByte();
                    Name = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadByte()));
                    int count = reader.ReadUInt16();
                    Sections.Clear();
                    for (int i = 0; i < count; i++)
                    {
                        int length = reader.ReadInt32();
                        byte[] data = reader.ReadBytes(length);
                        if (data.Length != length)
                            return false;
                        Sections.Add(new Section(data));
                    }
                    if (count == 0)
                        return false;
                    DescriptionSection.Read(Sections[0]);
                    DependencySectionIndex = dependencyIndex;
                    if (DependencySection != null)
                        DependencySection.Read(Sections[dependencyIndex]);
                }
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }

        /// <summary>Writes the module file.</summary>
        public void Save()
        {
            if (Sections.Count == 0)
                Sections.CreateSection(0);
            DescriptionSection.Write(Sections[0]);
            if (DependencySection != null)
                DependencySection.Write(Sections[dependencySectionIndex]);

            using (var writer = new BinaryWriter(File.Create(path)))
            {
                byte[] name = Encoding.ASCII.GetBytes(Name ?? string.Empty);
                writer.Write(Magic);
                writer.Write((byte)Type);
                writer.Write(ModuleSpecific);
                writer.Write((byte)dependencySectionIndex);
                writer.Write((byte)name.Length);
                writer.Write(name);
                writer.Write((ushort)Sections.Count);
                for (int i = 0; i < Sections.Count; i++)
                {
                    byte[] data = Sections[i] != null ? Sections[i].ToArray() : new byte[0];
                    writer.Write(data.Length);
                    writer.Write(data);
                }
            }
        }

        /// <summary>Releases the sections read.</summary>
        public void Close()
        {
            Sections.Clear();
            DependencySection = null;
        }
    }

    public class DescriptionSection
    {
        public DescriptionSection()
        {
            Version = new BRModuleVersion("0.00.0");
            LastWriteTime = DateTime.MinValue;
        }

        public BRModuleVersion Version { get; set; }
        public DateTime LastWriteTime { get; set; }

        internal void Read(Section section)
        {
            byte[] data = section.ToArray();
            if (data.Length < 11)
                return;
            Version = new BRModuleVersion(string.Format("{0}.{1:00}.{2}", data[0], data[1], data[2]));
            LastWriteTime = DateTime.FromBinary(BitConverter.ToInt64(data, 3));
        }

        internal void Write(Section section)
        {
            section.Clear();
            BRModuleVersion version = Version ?? BRModuleVersion.Empty;
            section.WriteByte(0, (byte)version.Major);
            section.WriteByte(1, (byte)version.Minor);
            section.WriteByte(2, (byte)version.Patch);
            byte[] time = BitConverter.GetBytes(LastWriteTime.ToBinary());
            for (uint i = 0; i < time.Length; i++)
                section.WriteByte(3 + i, time[i]);
        }
    }

    public class HardwareDependency
    {
        public bool Accept { get; set; }
        public TargetType TargetType { get; set; }
    }

    public class DependencySection
    {
        public DependencySection()
        {
            HardwareDependencies = new List<HardwareDependency>();
        }

        public List<HardwareDependency> HardwareDependencies { get; private set; }

        internal void Read(Section section)
        {
            HardwareDependencies.Clear();
            byte[] data = section.ToArray();
            for (int i = 0; i + 1 < data.Length; i += 2)
                HardwareDependencies.Add(new HardwareDependency() { TargetType = (TargetType)data[i], Accept = data[i + 1] != 0 });
        }

        internal void Write(Section section)
        {
            section.Clear();
            uint offset = 0;
            foreach (HardwareDependency dependency in HardwareDependencies)
            {
                section.WriteByte(offset++, (byte)dependency.TargetType);
                section.WriteByte(offset++, (byte)(dependency.Accept ? 1 : 0));
            }
        }
    }
}
