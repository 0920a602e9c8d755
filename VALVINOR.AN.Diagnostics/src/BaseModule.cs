using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml;
using VALVINOR.AN.BRModules;
using VALVINOR.AN.Diagnostics.Helpers;

namespace VALVINOR.AN.Diagnostics
{
  /// <summary>
  /// Base of the profiler modules: the section data read from a file, the background workers that read and
  /// write the file, and the file events. The events carry a <see cref="FileProgressEventArgs"/>; in the
  /// finished events Position is 100 on success, else -1 (read) or -2 (write), as in the error event.
  /// </summary>
  [ComVisible(false)]
  public abstract class BaseModule
  {
    #region Members

    protected string version = Profiler.VersionUnknown;
    protected string filePath = string.Empty;
    protected string configurationFilePath = string.Empty;
    protected TargetType systemGeneration = TargetType.None;
    protected string systemGenerationString = string.Empty;
    protected Dictionary<string, RecordList> sectionData = new Dictionary<string, RecordList>();
    protected BackgroundWorker readingWorker = null;
    protected BackgroundWorker writingWorker = null;

    #endregion

    #region Events

    public event EventHandler<FileProgressEventArgs> FileError;
    public event EventHandler<FileProgressEventArgs> FileReadingProgress;
    public event EventHandler<FileProgressEventArgs> FileRead;
    public event EventHandler<FileProgressEventArgs> FileReadCancelled;
    public event EventHandler<FileProgressEventArgs> FileWriteProgress;
    public event EventHandler<FileProgressEventArgs> FileWritten;
    public event EventHandler<FileProgressEventArgs> FileWritingCancelled;

    #endregion

    #region Properties

    /// <summary>
    /// The data of a section ("Data", "APIInfo"), or null if the section was not read.
    /// </summary>
    public RecordList this[string pSectionName]
    {
      get
      {
        RecordList data;
        return this.sectionData.TryGetValue(pSectionName, out data) ? data : null;
      }
    }

    #endregion

    #region Raising the file events

    protected void ShowFileError(string pFilePath, int pCode, string pMessage)
    {
      Raise(FileError, new FileProgressEventArgs(pFilePath, pCode, pMessage, false, "Error"));
    }

    /// <returns>true if a handler asks to cancel.</returns>
    protected bool ShowFileReadingProgress(string pFilePath, int pPercent, string pText)
    {
      FileProgressEventArgs args = new FileProgressEventArgs(pFilePath, pPercent, pText, false, "Reading");
      Raise(FileReadingProgress, args);
      return args.Cancel;
    }

    /// <returns>true if a handler asks to cancel.</returns>
    protected bool ShowFileWriteProgress(string pFilePath, int pPercent, string pText)
    {
      FileProgressEventArgs args = new FileProgressEventArgs(pFilePath, pPercent, pText, false, "Writing");
      Raise(FileWriteProgress, args);
      return args.Cancel;
    }

    protected void ShowFileReadCancelled(string pFilePath)
    {
      Raise(FileReadCancelled, new FileProgressEventArgs(pFilePath, 0, null, true, "ReadCancelled"));
    }

    protected void ShowFileRead(string pFilePath, bool pSuccess)
    {
      Raise(FileRead, new FileProgressEventArgs(pFilePath, pSuccess ? 100 : -1, null, false, "Read"));
    }

    protected void ShowFileWritingCancelled(string pFilePath)
    {
      Raise(FileWritingCancelled, new FileProgressEventArgs(pFilePath, 0, null, true, "WritingCancelled"));
    }

    protected void ShowFileWritten(string pFilePath, bool pSuccess)
    {
      Raise(FileWritten, new FileProgressEventArgs(pFilePath, pSuccess ? 100 : -2, null, false, "Written"));
    }

    private void Raise(EventHandler<FileProgressEventArgs> pHandler, FileProgressEventArgs pArgs)
    {
      if (pHandler != null)
      {
        pHandler(this, pArgs);
      }
    }

    #endregion

    #region XML

    /// <summary>
    /// Writes the records of a section as IntelliBinReaderWriter.WriteData(string) reads them back: one element
    /// per record ID with the attribute Value; repeated values as child elements with Value. "Reserve*" records
    /// are left out (the reader fills them).
    /// </summary>
    internal void WriteXMLContent(XmlTextWriter pWriter, IntelliBinReaderWriter.DataRecordList pRecords, string pSectionName)
    {
      RecordList data = this[pSectionName];
      if (pWriter == null || pRecords == null || data == null)
      {
        return;
      }

      for (int i = 0; i < pRecords.Count; i++)
      {
        string id = (pRecords[i] == null) ? null : pRecords[i]["ID"] as string;
        if (string.IsNullOrEmpty(id) || id.StartsWith("Reserve"))
        {
          continue;
        }

        pWriter.WriteStartElement(id);
        object[] values = (data[id] is ArrayList) ? ((ArrayList)data[id]).ToArray() : data[id] as object[];
        if (values != null)
        {
          foreach (object value in values)
          {
            pWriter.WriteStartElement("Item");
            pWriter.WriteAttributeString("Value", ValueText(value));
            pWriter.WriteEndElement();
          }
        }
        else
        {
          pWriter.WriteAttributeString("Value", ValueText(data[id]));
        }
        pWriter.WriteEndElement();
      }
    }

    protected static string ValueText(object pValue)
    {
      StringCollection strings = pValue as StringCollection;
      if (strings != null)
      {
        string[] parts = new string[strings.Count];
        strings.CopyTo(parts, 0);
        return string.Join(" ", parts);
      }
      return Convert.ToString(pValue);
    }

    #endregion
  }
}
