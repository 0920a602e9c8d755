/*
 * Loads and saves profiler configuration modules, either as binary modules of type 'K' or as .xpc
 * XML files, and maps runtime version strings to a target type and a profiler format version.
 * DefinitionModule's public LoadFile and SaveFile check the path and start a BackgroundWorker. Its
 * DoWork handler calls the private overload, which picks the XML or binary routine by file
 * extension. The loaders fill sectionData through IntelliBinReaderWriter, and the savers rebuild
 * module sections or XML from it. Progress and completion come back through the worker's events,
 * which call the Show* methods; the handlers are attached for each run and removed when it
 * finishes.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using VALVINOR.Core;
using VALVINOR.AN.PviServices;
using VALVINOR.AN.BRModules;
using VALVINOR.AN.Diagnostics.Helpers;
using VALVINOR.AN.Diagnostics.Properties;
using System.Reflection;

namespace VALVINOR.AN.Diagnostics
{
  /// <summary>
  /// Holds static helpers that turn a runtime version string into a TargetType or a profiler format
  /// version, and the nested DefinitionModule that reads and writes the configuration module.
  /// </summary>
  public class Profiler
  {
    #region const module definition

    internal const Byte DefinitionModuleType = (Byte)'K'; // Module type of definition module must be 'K' (4Bh)
    internal const Byte DataModuleType = (Byte)'L';       // Module type of data module must be 'L' (4Ch)

    #endregion

    #region Profiler versions

    /// <summary>
    /// LoadBinaryFile compares the text of the module's description version against these strings
    /// with Equals. Their exact text therefore has to match what that version's ToString produces.
    /// </summary>
    public const String VersionUnknown = "0.00.0"; // The version of the contents is not known
    public const String Version1000 = "1.00.0";    // Unsupported format
    public const String Version2000 = "2.00.0";    // Format from AR version 2.60 on
    public const String Version3000 = "3.00.0";    // Format from AR version 2.70 on
    public const String Version4000 = "4.00.0";    // Format from AR version 2.85 on
    public const String Version4001 = "4.00.1";    // Format from AR version 2.85 on for SGC
    public const String Version4002 = "4.00.2";

    #endregion

    #region Static Methods

    /// <summary>
    /// Gets the target type in stages: first release-letter matches against fixed reference
    /// versions, then a numeric major/minor range test. Null or empty input gives None. Any
    /// exception during parsing is traced and also gives None, so callers never see a throw from
    /// here.
    /// </summary>
    public static TargetType GetTargetType(string pRuntimeVersion)
    {
      if (string.IsNullOrEmpty(pRuntimeVersion))
        return TargetType.None;

      try
      {
        // ARVersion 4.00 isn't accepted in ARVersion class
        // Because of that 'AR' needs to be removed from the PV value which is read from the symbol
        // And . needs to added to 425 and 372
        int index;
        // A value without a dot gets one inserted after its second character, so "B300" becomes
        // "B3.00" before parsing. A string shorter than two characters makes Insert throw, which
        // ends in the catch and returns None.
        index = pRuntimeVersion.IndexOf('.');
        if (index < 0)
          pRuntimeVersion = pRuntimeVersion.Insert(2, ".");

        // These three objects only serve as comparison references. The first two are compared by
        // Release alone, and the third by a full CompareTo.
        ARVersion newerThrough = new ARVersion("X0.00");
        ARVersion newerSince = new ARVersion("Y0.00");
        ARVersion newerSinceVersion = new ARVersion("V0.00");
        ARVersion runtimeVersion = new ARVersion(pRuntimeVersion);

        // 'Older' versions are built in SG3
        if (runtimeVersion.Release == newerThrough.Release)
        {
          return TargetType.SG3;
        }
        // 'Newer' versions are built in SG4
        else if (runtimeVersion.Release == newerSince.Release)
        {
          return TargetType.SG4;
        }
        else if (runtimeVersion.CompareTo(newerSinceVersion) == 0)
        {
          return TargetType.SGC;
        }
        else
        {
          // Fallback range test on the parsed numbers. Major 3, or major 2 with minor 70, gives
          // SG4. Major 2 with minor 50 falls in the 40–59 band and gives SG3. Anything else, such
          // as major 1 or major 2 with minor 30, ends in the last branch as SGC.
          if ((runtimeVersion.Major > 2) || ((runtimeVersion.Major >= 2) && (runtimeVersion.Minor >= 60)))
          {
            return TargetType.SG4;
          }
          else if ((runtimeVersion.Major == 2) && (runtimeVersion.Minor >= 40) && (runtimeVersion.Minor < 60))
          {
            return TargetType.SG3;
          }
          else
          {
            return TargetType.SGC;
          }
        }
      }
      catch (Exception ex)
      {
        Statics.TraceException(ex);
      }
      return TargetType.None;
    }

    /// <summary>
    /// Only the exact texts "SG3", "SG4" and "SGC" are accepted as the target type, compared
    /// case-sensitively. Any other text, or an empty argument, returns VersionUnknown without
    /// consulting the runtime version.
    /// </summary>
    public static string GetProfilerVersion(string pRuntimeVersion, string pTargetType)
    {
      if (string.IsNullOrEmpty(pRuntimeVersion) ||
          string.IsNullOrEmpty(pTargetType))
      {
        return Profiler.VersionUnknown;
      }

      TargetType targetType;
      if (pTargetType.Equals("SG3"))
      {
        targetType = TargetType.SG3;
      }
      else if (pTargetType.Equals("SG4"))
      {
        targetType = TargetType.SG4;
      }
      else if (pTargetType.Equals("SGC"))
      {
        targetType = TargetType.SGC;
      }
      else
      {
        return Profiler.VersionUnknown;
      }

      // The features value is matched by exact equality in the switch below. A value that combines
      // a profiler-version flag with any other bit matches no case and yields VersionUnknown.
      Statics.AutomationRuntimeFeatures features = Statics.GetARVersionFeatures(pRuntimeVersion, targetType);

      // Main version
      switch (features)
      {
        case Statics.AutomationRuntimeFeatures.ProfilerVersion2000:
          return Profiler.Version2000;

        case Statics.AutomationRuntimeFeatures.ProfilerVersion3000:
          return Profiler.Version3000;

        case Statics.AutomationRuntimeFeatures.ProfilerVersion4000:
          return Profiler.Version4000;

        case Statics.AutomationRuntimeFeatures.ProfilerVersion4001:
          return Profiler.Version4001;

        case Statics.AutomationRuntimeFeatures.ProfilerVersion4002:
          return Profiler.Version4002;

        default:
          return Profiler.VersionUnknown;
      }
    }

    #endregion

    #region Definition Module

    /// <summary>
    /// Represents one profiler configuration, held as named RecordLists in sectionData. It is
    /// filled by LoadFile and written back by SaveFile, both of which run on a background worker.
    /// </summary>
    [ComVisible(false)]
    public sealed class DefinitionModule : BaseModule
    {
      #region Properties

      /// <summary>
      /// Holds the profiler format version text, such as "4.00.0". IntelliBinReaderWriter receives
      /// it when constructed, so it must be set before any load or save builds a reader or writer.
      /// </summary>
      public string Version
      {
        get { return this.version; }
        set { this.version = value; }
      }

      /// <summary>
      /// The setter keeps systemGenerationString in step with the enum, because the readers and
      /// writers use the string form. Assigning None or any other value leaves the previous string
      /// unchanged.
      /// </summary>
      public TargetType SystemGeneration
      {
        get { return this.systemGeneration; }
        set
        {
          this.systemGeneration = value;
          switch (systemGeneration)
          {
            case TargetType.SG4:
              this.systemGenerationString = "SG4";
              break;

            case TargetType.SG3:
              this.systemGenerationString = "SG3";
              break;

            case TargetType.SGC:
              this.systemGenerationString = "SGC";
              break;
          }
        }
      }

      #endregion

      #region Constructors

      public DefinitionModule()
        : base()
      {
        // Both constructors call Statics.DefineOutputLocation before anything else is set.
        Statics.DefineOutputLocation();
      }

      public DefinitionModule(String pConfigurationPath)
        : base()
      {
        Statics.DefineOutputLocation();
        // LoadBinaryFile returns false at once when this path is empty, so binary files can only
        // be read through an instance built with this constructor.
        this.configurationFilePath = pConfigurationPath;
      }

      #endregion

      #region Loading / Saving

      #region Loading

      /// <summary>
      /// Runs on the worker thread. It validates its arguments and honours a cancellation requested
      /// before work starts. It then dispatches on the extension, compared case-insensitively:
      /// ".xpc" goes to the XML loader, and every other accepted extension (".pc", ".br") goes to
      /// the binary loader.
      /// </summary>
      private bool LoadFile(String pFilePath, BackgroundWorker pWorker, DoWorkEventArgs pEventArgs)
      {
        if (string.IsNullOrEmpty(pFilePath))
        {
          throw new ArgumentException("pFilePath is null or empty.", "pFilePath");
        }

        if (pWorker == null)
        {
          throw new ArgumentNullException("pWorker", "pWorker is null.");
        }

        if (pEventArgs == null)
        {
          throw new ArgumentNullException("pEventArgs", "pEventArgs is null.");
        }

        if (pWorker.CancellationPending)
        {
          pEventArgs.Cancel = true;
          return (false);
        }

        if (!pFilePath.ToLower().EndsWith(".xpc"))
        {
          return (LoadBinaryFile(pFilePath, pWorker, pEventArgs));
        }
        else
        {
          return (LoadXMLFile(pFilePath, pWorker, pEventArgs));
        }
      }

      /// <summary>
      /// Reads a binary module in three steps. It checks the module type, it works out the format
      /// version, and it decodes each configured section into sectionData in ascending
      /// section-number order. On any failure the module is closed and false is returned; an
      /// exception also clears sectionData.
      /// </summary>
      private bool LoadBinaryFile(String pFilePath, BackgroundWorker pWorker, DoWorkEventArgs pEventArgs)
      {
        if (string.IsNullOrEmpty(this.configurationFilePath))
        {
          return (false);
        }

        BRModule sourceModule = null;
        try
        {
          // First of all the profiler version needs to be identified
          // If data module, which was generated with DALVIRO Automation Runtime greater than 4.28, found the version needs to be extracted from the BRModule

          this.filePath = pFilePath;
          sourceModule = new BRModule(pFilePath);
          if (!sourceModule.Load()) // Read VALVINOR module
          {
            ShowFileError(this.filePath, -1, ProfilerResources.ErrorNoBrModule);
            return (false);
          }

          // Only modules whose type byte equals DefinitionModuleType ('K') are accepted; data
          // modules of type 'L' are rejected here.
          if ((Byte)sourceModule.Type != Profiler.DefinitionModuleType) // Check type of module
          {
            ShowFileError(this.filePath, -1, ProfilerResources.ErrorNoProfilerConfigurationModule);
            return (false);
          }

          this.version = sourceModule.DescriptionSection.Version.ToString();

          // When the description section carries no usable version, the format is taken from the
          // first 16-bit word of section 1, after Statics.SwapUShort. Identifier 2 gives 2.00.0
          // and 3 gives 3.00.0. Identifier 1, like any other value, is rejected below as
          // unsupported.
          if (this.version.Equals(Profiler.VersionUnknown) ||
              this.version.Equals(Profiler.Version1000))
          {
            // The check uses <= 1 because sections are indexed from 0. Section 1 exists only when
            // there are at least two sections.
            if (sourceModule.Sections.Count <= 1)
            {
              ShowFileError(this.filePath, -1, ProfilerResources.ErrorNoValidDataInModule);
              sourceModule.Close();
              return (false);
            }

            Section dataSection = sourceModule.Sections[1];
            if ((dataSection == null) || (dataSection.Size <= 0))
            {
              ShowFileError(this.filePath, -1, ProfilerResources.ErrorNoValidDataInModule);
              sourceModule.Close();
              return (false);
            }

            UInt16 identifier = Statics.SwapUShort(dataSection.ReadUInt16(0));
            switch (identifier)
            {
              case 1:
                this.version = Profiler.Version1000;
                break;

              case 2:
                this.version = Profiler.Version2000;
                break;

              case 3:
                this.version = Profiler.Version3000;
                break;

              default:
                this.version = Profiler.VersionUnknown;
                break;
            }

            if (this.version.Equals(Profiler.VersionUnknown) ||
                this.version.Equals(Profiler.Version1000))
            {
              ShowFileError(this.filePath, -1, ProfilerResources.ErrorVersionNotSupported);
              sourceModule.Close();
              return (false);
            }
          }

          // Create configuration information
          IntelliBinReaderWriter dataReader = new IntelliBinReaderWriter(this.configurationFilePath, this.Version);

          // Keying by SectionNumber makes the loop below read sections in ascending section-number
          // order. A section named in RequiredSection must already be in sectionData before the
          // section that depends on it is decoded. Two entries with the same SectionNumber make
          // SortedList.Add throw, so the load ends in the catch.
          SortedList sortedList = new SortedList();
          for (int count = 0; count < dataReader.Modules["Configuration"].Count; count++)
          {
            string key = dataReader.Modules["Configuration"].GetKey(count) as string;
            SectionInfo sectionInfo = dataReader.Modules["Configuration"][key];
            sortedList.Add(sectionInfo.SectionNumber, sectionInfo);
          }

          // Loop through all sections inside the prfmod$e module
          int oldProgress = 0;
          for (int count = 0; count < sortedList.Count; count++)
          {
            SectionInfo sectionInfo = sortedList[sortedList.GetKey(count)] as SectionInfo;
            // The section number lies past the end of the module. Only APIInfo may be absent: it
            // is replaced by an empty record list whose ARVersion entry is derived from the format
            // version, for example 3.00.0 gives "N270" and any unlisted version gives "B300". Any
            // other missing section fails the load.
            if (sourceModule.Sections.Count <= sectionInfo.SectionNumber)
            {
              //  The PU only cotains the major APIInfo settings (section) which actually belongs to the entire prf.mod$e project 
              //  It is therefore necessary to skip the check which checks if sections are missing
              if (sectionInfo.Name.Equals("APIInfo"))
              {
                sectionData.Add(sectionInfo.Name, new RecordList());
                if (!this["APIInfo"].ContainsKey("ARVersion"))
                {
                  this["APIInfo"].Add("ARVersion", new StringCollection());
                }
                StringCollection valueList = (this["APIInfo"]["ARVersion"] as StringCollection);
                valueList.Clear();

                string version = string.Empty;
                switch (this.Version)
                {
                  case Profiler.Version2000:
                    version = "V260";
                    break;

                  case Profiler.Version3000:
                    version = "N270";
                    break;

                  case Profiler.Version4000:
                    version = "A285";
                    break;

                  case Profiler.Version4001:
                    version = "B285";
                    break;

                  case Profiler.Version4002:
                    version = "B300";
                    break;

                  default:
                    version = "B300";
                    break;
                }

                valueList.Add(version);
              }
              else
              {
                ShowFileError(this.filePath, -1, ProfilerResources.ErrorNoValidDataInModule);
                sourceModule.Close();
                return (false);
              }
              continue;
            }

            // The reader is reconfigured for each section with that section's layout path and the
            // current systemGenerationString before the section's bytes are handed to it.
            dataReader.Configure(sectionInfo.Path, this.systemGenerationString);

            Section section = sourceModule.Sections[sectionInfo.SectionNumber];
            Stream stream;
            // An empty section is read from an empty MemoryStream, so it still produces a
            // RecordList entry in sectionData.
            if (section.Size <= 0)
            {
              stream = new MemoryStream();
            }
            else
            {
              stream = section.GetStream(0, section.Size);
            }

            dataReader.InitializeReader(stream);
            RecordList data = new RecordList();
            // Sections that depend on another pass that section's already-decoded records to
            // ReadNextRecord. The earlier sorting by section number is what makes this lookup
            // succeed.
            if (!string.IsNullOrEmpty(sectionInfo.RequiredSection))
            {
              dataReader.ReadNextRecord(this.sectionData[sectionInfo.RequiredSection], ref data);
            }
            else
            {
              dataReader.ReadNextRecord(null, ref data);
            }
            dataReader.DeInitializeReader();

            this.sectionData.Add(sectionInfo.Name, data);

            // Progress is the share of sections finished. With 4 sections, the second gives
            // (2/4)*100 = 50. A report is sent only when the integer percentage grows, so repeated
            // values are not sent twice.
            int newProgress = (int)(((float)(count + 1) / ((float)sortedList.Count)) * 100f);
            if (newProgress > oldProgress)
            {
              oldProgress = newProgress;
              pWorker.ReportProgress(newProgress);
            }
            // Cancellation is checked once per section. A cancel request takes effect only after
            // the current section has been decoded and stored.
            if (pWorker.CancellationPending)
            {
              pEventArgs.Cancel = true;
              sourceModule.Close();
              return (false);
            }
          }

          // If the generation was not set before loading, it is taken from the decoded APIInfo. A
          // single SystemGeneration value is used first. Otherwise a single ARVersion value is
          // passed through GetTargetType. A list with any other count leaves the generation unset.
          if (this.systemGeneration == TargetType.None)
          {
            if (this["APIInfo"].ContainsKey("SystemGeneration"))
            {
              StringCollection valueList = this["APIInfo"]["SystemGeneration"] as StringCollection;
              if ((valueList != null) && (valueList.Count == 1))
              {
                this.systemGenerationString = valueList[0];
              }

              if (this.systemGenerationString.Equals("SG4"))
              {
                this.SystemGeneration = TargetType.SG4;
              }
              else if (this.systemGenerationString.Equals("SG3"))
              {
                this.SystemGeneration = TargetType.SG3;
              }
              else if (this.systemGenerationString.Equals("SGC"))
              {
                this.SystemGeneration = TargetType.SGC;
              }
            }
            else if (this["APIInfo"].ContainsKey("ARVersion"))
            {
              StringCollection valueList = this["APIInfo"]["ARVersion"] as StringCollection;
              if ((valueList != null) && (valueList.Count == 1))
              {
                // Setting the property already updates systemGenerationString for SG4, SG3 and
                // SGC. For None, the switch below matches no case and the string stays as it was.
                this.SystemGeneration = Profiler.GetTargetType(valueList[0]);
                switch (this.SystemGeneration)
                {
                  case TargetType.SG4:
                    this.systemGenerationString = "SG4";
                    break;

                  case TargetType.SG3:
                    this.systemGenerationString = "SG3";
                    break;

                  case TargetType.SGC:
                    this.systemGenerationString = "SGC";
                    break;
                }
              }
            }
          }
          sourceModule.Close();
        }
        catch (Exception ex)
        {
          Statics.TraceException(ex);
          if (sourceModule != null)
            sourceModule.Close();
          sectionData.Clear();
          return (false);
        }

        return (true);
      }

      /// <summary>
      /// Reads an .xpc file in two passes. A streaming scan first finds ARVersion and
      /// SystemGeneration, because the format version must be known before IntelliBinReaderWriter
      /// can be built. The converter then turns the XML into binary streams for the Data and
      /// APIInfo sections. Progress is reported in fixed steps of 33, 66 and 100.
      /// </summary>
      private bool LoadXMLFile(String pFilePath, BackgroundWorker pWorker, DoWorkEventArgs pEventArgs)
      {
        XmlTextReader reader = null;
        try
        {
          // At first the xml file needs to read out here manually,
          // to get the correct AR version/System generation from the xml content
          // The progress bar for this needs to bo set also manualy
          string arVersion = string.Empty;

          reader = new XmlTextReader(pFilePath);
          reader.WhitespaceHandling = WhitespaceHandling.None;
          // Setting XmlResolver to null stops the reader from resolving external resources, such
          // as a DTD, while scanning.
          reader.XmlResolver = null;
          int oldProgress = 0;
          while (reader.Read())
          {
            switch (reader.NodeType)
            {
              case XmlNodeType.Element:
                switch (reader.Name)
                {
                  case "ARVersion":
                    // If the element has no Value attribute, the reader indexer returns null, and
                    // the Contains call throws into the catch, failing the load. A value without a
                    // dot is turned into "X2.70" form, as in GetTargetType.
                    arVersion = reader["Value"];
                    if (!arVersion.Contains("."))
                    {
                      arVersion = arVersion.Insert(2, ".");
                    }
                    break;

                  case "SystemGeneration":
                    systemGenerationString = reader["Value"];
                    if (systemGenerationString.Equals("SG3"))
                    {
                      systemGeneration = TargetType.SG3;
                    }
                    else if (systemGenerationString.Equals("SG4"))
                    {
                      systemGeneration = TargetType.SG4;
                    }
                    else if (systemGenerationString.Equals("SGC"))
                    {
                      systemGeneration = TargetType.SGC;
                    }
                    break;
                }
                break;
            }

            // The scan stops as soon as both values are known, so the rest of the document is not
            // read in this pass.
            if (!string.IsNullOrEmpty(arVersion) && !string.IsNullOrEmpty(systemGenerationString))
              break;
          }
          reader.Close();

          // 33%
          int newProgress = 33;
          if (newProgress > oldProgress)
          {
            oldProgress = newProgress;
            pWorker.ReportProgress(newProgress);
          }
          if (pWorker.CancellationPending)
          {
            pEventArgs.Cancel = true;
            return (false);
          }

          // Unlike GetProfilerVersion, each flag is tested with a bitwise AND in the order 2000,
          // 3000, 4000, 4001, 4002, and the first match wins. If no flag is set, this.version
          // keeps the value it had before the load.
          Statics.AutomationRuntimeFeatures features = Statics.GetARVersionFeatures(arVersion, SystemGeneration);
          if ((features & Statics.AutomationRuntimeFeatures.ProfilerVersion2000) == Statics.AutomationRuntimeFeatures.ProfilerVersion2000)
          {
            this.version = Profiler.Version2000;
          }
          else if ((features & Statics.AutomationRuntimeFeatures.ProfilerVersion3000) == Statics.AutomationRuntimeFeatures.ProfilerVersion3000)
          {
            this.version = Profiler.Version3000;
          }
          else if ((features & Statics.AutomationRuntimeFeatures.ProfilerVersion4000) == Statics.AutomationRuntimeFeatures.ProfilerVersion4000)
          {
            this.version = Profiler.Version4000;
          }
          else if ((features & Statics.AutomationRuntimeFeatures.ProfilerVersion4001) == Statics.AutomationRuntimeFeatures.ProfilerVersion4001)
          {
            this.version = Profiler.Version4001;
          }
          else if ((features & Statics.AutomationRuntimeFeatures.ProfilerVersion4002) == Statics.AutomationRuntimeFeatures.ProfilerVersion4002)
          {
            this.version = Profiler.Version4002;
          }

          IntelliBinReaderWriter dataReader = new IntelliBinReaderWriter(this.configurationFilePath, this.Version);
          dataReader.Configure(dataReader.Modules["Configuration"]["Data"].Path, string.Empty);
          // WriteData is given the XML file path and returns the converted binary stream for the
          // configured section. A null stream means the conversion failed.
          Stream stream = dataReader.WriteData(pFilePath);
          if (stream == null)
          {
            ShowFileError(this.filePath, -1, ProfilerResources.ErrorReadingXMLFile);
            return (false);
          }

          // 66%
          newProgress = 66;
          if (newProgress > oldProgress)
          {
            oldProgress = newProgress;
            pWorker.ReportProgress(newProgress);
          }
          if (pWorker.CancellationPending)
          {
            pEventArgs.Cancel = true;
            return (false);
          }

          RecordList data = new RecordList();
          dataReader.InitializeReader(stream);
          dataReader.ReadNextRecord(null, ref data);
          // These Add calls throw if the keys already exist; the public LoadFile clears
          // sectionData before starting the worker to avoid that.
          this.sectionData.Add("Data", data);
          dataReader.DeInitializeReader();

          dataReader.Configure(dataReader.Modules["Configuration"]["APIInfo"].Path, string.Empty);
          stream = dataReader.WriteData(pFilePath);
          if (stream == null)
          {
            ShowFileError(this.filePath, -1, ProfilerResources.ErrorReadingXMLFile);
            return (false);
          }
          RecordList apiData = new RecordList();
          dataReader.InitializeReader(stream);
          dataReader.ReadNextRecord(null, ref apiData);
          dataReader.DeInitializeReader();
          this.sectionData.Add("APIInfo", apiData);

          // 100%
          newProgress = 100;
          if (newProgress > oldProgress)
          {
            oldProgress = newProgress;
            pWorker.ReportProgress(newProgress);
          }
        }
        catch(Exception ex)
        {
          Statics.TraceException(ex);
          if (reader != null)
            reader.Close();
          sectionData.Clear();
          return (false);
        }

        return (true);
      }

      #endregion

      #region Saving

      /// <summary>
      /// The save-side counterpart of the private LoadFile. It runs on the worker thread, validates
      /// its arguments, stops early on a pending cancel, and sends ".xpc" paths (any case) to the
      /// XML writer and every other path to the binary writer.
      /// </summary>
      internal bool SaveFile(String pFilePath, BackgroundWorker pWorker, DoWorkEventArgs pEventArgs)
      {
        if (string.IsNullOrEmpty(pFilePath))
        {
          throw new ArgumentException("pFilePath is null or empty.", "pFilePath");
        }

        if (pWorker == null)
        {
          throw new ArgumentNullException("pWorker", "pWorker is null.");
        }

        if (pEventArgs == null)
        {
          throw new ArgumentNullException("pEventArgs", "pEventArgs is null.");
        }

        if (pWorker.CancellationPending)
        {
          pEventArgs.Cancel = true;
          return (false);
        }

        if (!pFilePath.ToLower().EndsWith(".xpc"))
        {
          return (SaveBinaryFile(pFilePath, pWorker, pEventArgs));
        }
        else
        {
          return (SaveXMLFile(pFilePath, pWorker, pEventArgs));
        }
      }

      /// <summary>
      /// Builds a new module of type 'K' from sectionData. Section 1 holds the encoded Data
      /// records, section 2 holds the encoded APIInfo, and section 3 is created empty as the
      /// dependency section. Nothing is written to disk unless module.Save is reached, so a cancel
      /// or exception leaves no file.
      /// </summary>
      private bool SaveBinaryFile(String pFilePath, BackgroundWorker pWorker, DoWorkEventArgs pEventArgs)
      {
        try
        {
          BRModule module = new BRModule(pFilePath);
          IntelliBinReaderWriter dataWriter = new IntelliBinReaderWriter(this.configurationFilePath, this.Version);

          // Define module type
          module.Name = "prfmod$e";
          module.Type = (BRModuleType)Profiler.DefinitionModuleType;
          if (this.systemGeneration == TargetType.SG4)
          {
            // This flag value is set only for SG4 targets; other generations keep the module's
            // default ModuleSpecific value.
            module.ModuleSpecific = 0x40;
          }

          // Description section
          module.DescriptionSection.Version = new BRModuleVersion(this.version);
          module.DescriptionSection.LastWriteTime = DateTime.Now;

          // Produce second section which contains measured data
          dataWriter.Configure(dataWriter.Modules["Configuration"]["Data"].Path, this.systemGenerationString);
          Stream dataStream = dataWriter.WriteData(sectionData["Data"]);
          if (dataStream == null)
          {
            return (false);
          }
          Section section = module.Sections.CreateSection(1);
          if (section != null)
          {
            dataStream.Position = 0;
            int oldProgress = 0;
            // The encoded Data stream is copied one byte at a time so progress can be reported
            // during the copy. For a 200-byte stream, byte index 1 gives (2/200)*100 = 1 percent.
            // A cancel request stops the copy and returns false before the module is saved.
            for (uint count = 0; count < dataStream.Length; count++)
            {
              section.WriteByte(count, (byte)dataStream.ReadByte());
              int newProgress = (int)(((float)(count + 1) / ((float)dataStream.Length)) * 100f);
              if (newProgress > oldProgress)
              {
                oldProgress = newProgress;
                pWorker.ReportProgress(newProgress);
              }
              if (pWorker.CancellationPending)
              {
                pEventArgs.Cancel = true;
                return (false);
              }
            }
          }

          // Produce third section which contains information about the calling API's
          dataWriter.Configure(dataWriter.Modules["Configuration"]["APIInfo"].Path, string.Empty);
          dataStream = dataWriter.WriteData(sectionData["APIInfo"]);
          Section apiSection = module.Sections.CreateSection(2);
          if (apiSection != null)
          {
            dataStream.Position = 0;
            // The APIInfo section is copied the same way, without progress reports or cancellation
            // checks.
            for (uint count = 0; count < dataStream.Length; count++)
            {
              apiSection.WriteByte(count, (byte)dataStream.ReadByte());
            }
          }

          // Produce fourth section which contains dependency information
          module.Sections.CreateSection(3);

          module.DependencySectionIndex = 3;
          if (module.DependencySection != null)
          {
            // Set hardware dependencies
            if (Statics.CompareModuleVersions(this.version, Profiler.Version4001) <= 0 &&
                Statics.CompareModuleVersions(this.version, Profiler.Version3000) > 0)
            {
              if (this.systemGeneration == TargetType.SG4)
              {
                module.DependencySection.HardwareDependencies.Add(new HardwareDependency() { Accept = true, TargetType = TargetType.SG4 });
                module.DependencySection.HardwareDependencies.Add(new HardwareDependency() { Accept = false, TargetType = TargetType.SG3 });
                module.DependencySection.HardwareDependencies.Add(new HardwareDependency() { Accept = false, TargetType = TargetType.SGC });
              }
              else
              {
                module.DependencySection.HardwareDependencies.Add(new HardwareDependency() { Accept = false, TargetType = TargetType.SG4 });
                module.DependencySection.HardwareDependencies.Add(new HardwareDependency() { Accept = false, TargetType = TargetType.SG3 });
                module.DependencySection.HardwareDependencies.Add(new HardwareDependency() { Accept = true, TargetType = TargetType.SGC });
              }
            }
            else if (Statics.CompareModuleVersions(this.version, Profiler.Version3000) <= 0)
            {
              module.DependencySection.HardwareDependencies.Add(new HardwareDependency() { Accept = true, TargetType = TargetType.SG4 });
              module.DependencySection.HardwareDependencies.Add(new HardwareDependency() { Accept = false, TargetType = TargetType.SG3 });
              module.DependencySection.HardwareDependencies.Add(new HardwareDependency() { Accept = false, TargetType = TargetType.SGC });
            }
            else
            {
              module.DependencySection.HardwareDependencies.Add(new HardwareDependency() { Accept = true, TargetType = TargetType.SG4 });
              module.DependencySection.HardwareDependencies.Add(new HardwareDependency() { Accept = true, TargetType = TargetType.SG3 });
              module.DependencySection.HardwareDependencies.Add(new HardwareDependency() { Accept = true, TargetType = TargetType.SGC });
            }
          }

          module.Save();
          return (true);
        }
        catch (Exception ex)
        {
          Statics.TraceException(ex);
        }

        return (false);
      }

      /// <summary>
      /// Writes an .xpc file with a processing instruction carrying the format version and a root
      /// element holding the MemTypeConfig, ARVersion and SystemGeneration values. The Data records
      /// follow via WriteXMLContent. The finally block closes the root element and the document
      /// even after an exception or a cancel, so the file is always ended.
      /// </summary>
      private bool SaveXMLFile(String pFilePath, BackgroundWorker pWorker, DoWorkEventArgs pEventArgs)
      {
        XmlTextWriter writer = null;

        try
        {
          int oldProgress = 0;
          IntelliBinReaderWriter dataWriter = new IntelliBinReaderWriter(this.configurationFilePath, this.Version);
          dataWriter.Configure(dataWriter.Modules["Configuration"]["Data"].Path, systemGenerationString);

          // The parent folder is created first because XmlTextWriter does not create missing
          // directories. The path is split at the last backslash only.
          if (pFilePath.Contains("\\"))
            Directory.CreateDirectory(pFilePath.Substring(0, pFilePath.LastIndexOf("\\")));
          writer = new XmlTextWriter(pFilePath, Encoding.UTF8);
          writer.Formatting = Formatting.Indented;

          writer.WriteStartDocument();
          writer.WriteComment("This file was generated by DALVIRO Profiler");
          writer.WriteProcessingInstruction("Profiler", "Version=" + this.version);
          writer.WriteStartElement("ProfilerConfiguration", "http://br.example/AS/XmlGrid");
          writer.WriteStartElement("MemTypeConfig");
          writer.WriteAttributeString("Value", ValueText(this.sectionData["APIInfo"]["MemTypeConfig"]));
          writer.WriteEndElement();
          writer.WriteStartElement("ARVersion");

          // Only the first ARVersion entry is written. An empty list makes the indexer throw, and
          // the save then returns false through the catch.
          StringCollection versionList = this.sectionData["APIInfo"]["ARVersion"] as StringCollection;
          string version = versionList[0];

          writer.WriteAttributeString("Value", version);
          writer.WriteEndElement();

          writer.WriteStartElement("SystemGeneration");
          writer.WriteAttributeString("Value", this.systemGenerationString);
          writer.WriteEndElement();

          int newProgress = 33;
          if (newProgress > oldProgress)
          {
            oldProgress = newProgress;
            pWorker.ReportProgress(newProgress);
          }
          if (pWorker.CancellationPending)
          {
            pEventArgs.Cancel = true;
            return (false);
          }

          WriteXMLContent(writer, dataWriter.DataRecords, "Data");

          newProgress = 100;
          if (newProgress > oldProgress)
          {
            oldProgress = newProgress;
            pWorker.ReportProgress(newProgress);
          }
          return (true);
        }
        catch (Exception ex)
        {
          Statics.TraceException(ex);
          return (false);
        }
        finally
        {
          if (writer != null)
          {
            writer.WriteEndElement();
            writer.WriteEndDocument();

            writer.Flush();
            writer.Close();
          }
        }

        return (false);
      }

      #endregion

      #endregion

      #region Event Handling

      /// <summary>
      /// Starts an asynchronous load and returns before it finishes. The result of this call is
      /// false on every path; success or failure is reported later through ShowFileRead or
      /// ShowFileError. Only ".xpc", ".pc" and ".br" files that exist are accepted.
      /// </summary>
      public bool LoadFile(String pFilePath)
      {
        if (string.IsNullOrEmpty(pFilePath) || !File.Exists(pFilePath))
          return (false);

        try
        {
          if (!pFilePath.ToLower().EndsWith(".xpc") &&  // Profiler modification configuration
              !pFilePath.ToLower().EndsWith(".pc") &&   // PV manager profiler
              !pFilePath.ToLower().EndsWith(".br"))     // VALVINOR module profiler
          {
            ShowFileError(pFilePath, -1, ProfilerResources.ErrorWrongFileExtention);
            return (false);
          }
          this.filePath = pFilePath;

          // One worker is created lazily and reused. The IsBusy check prevents a second load from
          // starting while one is still running.
          if (readingWorker == null)
          {
            readingWorker = new BackgroundWorker();
            readingWorker.WorkerReportsProgress = true;
            readingWorker.WorkerSupportsCancellation = true;
          }
          if (readingWorker.IsBusy)
          {
            ShowFileError(pFilePath, -1, ProfilerResources.ErrorReadingInProgress);
            return (false);
          }

          // Handlers are attached for each run and removed again in ReadingFinished. Without that
          // removal, every later load would call DoReadingFile once more per earlier run.
          readingWorker.DoWork += new DoWorkEventHandler(DoReadingFile);
          readingWorker.ProgressChanged += new ProgressChangedEventHandler(ReadingProgressChanged);
          readingWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ReadingFinished);
          this.sectionData.Clear();
          readingWorker.RunWorkerAsync(pFilePath);
        }
        catch (Exception ex)
        {
          Statics.TraceException(ex);
          this.sectionData.Clear();
          this.filePath = string.Empty;
        }

        return (false);
      }

      /// <summary>
      /// Starts an asynchronous save of sectionData. As with LoadFile, the result of this call is
      /// false on every path, and the outcome arrives through ShowFileWritten or ShowFileError.
      /// Only ".xpc" and ".pc" targets are accepted, and the target folder is created before the
      /// extension is checked.
      /// </summary>
      public bool SaveFile(String pFilePath)
      {
        if (string.IsNullOrEmpty(pFilePath))
          return (false);

        try
        {
          if (pFilePath.Contains("\\"))
            Directory.CreateDirectory(pFilePath.Substring(0, pFilePath.LastIndexOf("\\")));

          if (!pFilePath.ToLower().EndsWith(".xpc") &&          // Profiler module configuration 
              !pFilePath.ToLower().EndsWith(".pc"))             // PV Manager file association
          {
            // The writing path passes -2 as the second argument of ShowFileError throughout, where
            // the reading path uses -1.
            ShowFileError(pFilePath, -2, ProfilerResources.ErrorWrongFileExtention);
            return (false);
          }
          this.filePath = pFilePath;

          if (writingWorker == null)
          {
            writingWorker = new BackgroundWorker();
            writingWorker.WorkerReportsProgress = true;
            writingWorker.WorkerSupportsCancellation = true;
          }
          if (writingWorker.IsBusy)
          {
            ShowFileError(pFilePath, -2, ProfilerResources.ErrorWritingInProgress);
            return (false);
          }
          writingWorker.DoWork += new DoWorkEventHandler(DoWriteFile);
          writingWorker.ProgressChanged += new ProgressChangedEventHandler(WritingProgressChanged);
          writingWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WritingFinished);
          writingWorker.RunWorkerAsync(pFilePath);
        }
        catch (Exception ex)
        {
          Statics.TraceException(ex);
        }

        return (false);
      }

      #region Reading

      private void DoReadingFile(Object pSender, DoWorkEventArgs pEventArgs)
      {
        BackgroundWorker worker = pSender as BackgroundWorker;
        // Runs on the worker thread. The path passed to RunWorkerAsync comes back as Argument, and
        // the loader's boolean becomes the worker's Result.
        pEventArgs.Result = LoadFile(pEventArgs.Argument as String, worker, pEventArgs);
      }

      private void ReadingProgressChanged(Object pSender, ProgressChangedEventArgs pEventArgs)
      {
        // ShowFileReadingProgress returning true asks for cancellation. CancelAsync only sets
        // CancellationPending, which the loader checks between sections or at its fixed progress
        // steps.
        if (ShowFileReadingProgress(filePath, pEventArgs.ProgressPercentage, pEventArgs.UserState as String))
        {
          readingWorker.CancelAsync();
        }
      }

      private void ReadingFinished(Object pSender, RunWorkerCompletedEventArgs pEventArgs)
      {
        // An exception that escapes the loader, such as an argument check, arrives here as Error.
        // Result is read only in the last branch, because reading it after an error or a cancel
        // would rethrow.
        if (pEventArgs.Error != null)
        {
          ShowFileError(filePath, -1, pEventArgs.Error.Message);
        }
        else if (pEventArgs.Cancelled)
        {
          ShowFileReadCancelled(filePath);
          // A cancelled read discards any partially decoded sections and forgets the path, so a
          // half-loaded configuration is not kept.
          sectionData.Clear();
          this.filePath = string.Empty;
        }
        else
        {
          ShowFileRead(filePath, (bool)pEventArgs.Result);
        }

        // Removing a newly created delegate works because delegates for the same method and
        // instance compare equal. This undoes the subscriptions made in LoadFile.
        readingWorker.DoWork -= new DoWorkEventHandler(DoReadingFile);
        readingWorker.ProgressChanged -= new ProgressChangedEventHandler(ReadingProgressChanged);
        readingWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(ReadingFinished);
      }

      #endregion

      #region Writing

      private void DoWriteFile(Object pSender, DoWorkEventArgs pEventArgs)
      {
        BackgroundWorker worker = pSender as BackgroundWorker;
        // Runs on the worker thread and returns the save result as the worker's Result.
        pEventArgs.Result = SaveFile(pEventArgs.Argument as String, worker, pEventArgs);
      }

      private void WritingProgressChanged(Object pSender, ProgressChangedEventArgs pEventArgs)
      {
        // ShowFileWriteProgress returning true asks for cancellation. The writers check for it
        // only at their progress points.
        if (ShowFileWriteProgress(filePath, pEventArgs.ProgressPercentage, pEventArgs.UserState as String))
        {
          writingWorker.CancelAsync();
        }
      }

      private void WritingFinished(Object pSender, RunWorkerCompletedEventArgs pEventArgs)
      {
        if (pEventArgs.Error != null)
        {
          ShowFileError(filePath, -2, pEventArgs.Error.Message);
        }
        else if (pEventArgs.Cancelled)
        {
          // Unlike a cancelled read, a cancelled write keeps sectionData and filePath, so the
          // configuration stays loaded in memory.
          ShowFileWritingCancelled(filePath);
        }
        else
        {
          ShowFileWritten(filePath, (bool)pEventArgs.Result);
        }
        // Undoes the subscriptions made in SaveFile, so each save run has exactly one set of
        // handlers.
        writingWorker.DoWork -= new DoWorkEventHandler(DoWriteFile);
        writingWorker.ProgressChanged -= new ProgressChangedEventHandler(WritingProgressChanged);
        writingWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(WritingFinished);
      }

      #endregion

      #endregion
    }

    #endregion
  }

  // Additional included eventargs for file read/write events
  [ComVisible(false)]
  public sealed class FileProgressEventArgs : EventArgs
  {
    public String FilePath
    {
      get;
      private set;
    }

    public Int32 Position
    {
      get;
      private set;
    }

    /// <summary>
    /// Cancel is the only property with a public setter, so a receiver can change it after the
    /// object is built; every other value is fixed by the constructor.
    /// </summary>
    public Boolean Cancel
    {
      get;
      set;
    }

    public String ProgressText
    {
      get;
      private set;
    }

    public String Action
    {
      get;
      private set;
    }

    /// <summary>
    /// Copies each argument into its property unchanged, with no checks on null text or on the
    /// range of pPosition.
    /// </summary>
    public FileProgressEventArgs(String pFilePath, Int32 pPosition, String pText, Boolean pCancel, String pAction)
    {
      this.FilePath = pFilePath;
      this.Position = pPosition;
      this.ProgressText = pText;
      this.Cancel = pCancel;
      this.Action = pAction;
    }
  }
}
