/*
 * Builds and edits a session index kept as an XML document with a root "Session" element.
 * CreateNew starts an in-memory document that holds a deep copy of the configuration and a
 * SessionTiming element whose start and end are both the current time. Nothing is written until
 * FlushSessionToDisk is called. TryLoadExisting instead reads the file and marks it as already on
 * disk, so RemoveSnapshot and the per-artefact setters then save after each change. Artefact,
 * module, process-name, id and timing additions change only memory and need an explicit flush.
 * Artefacts are looked up by the text of their Name child.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.Profiler.ProfilingSessions.Sessions
{
  public class SessionXmlWriter
  {
    public static SessionXmlWriter CreateNew([NotNull] FileSystemPath sessionSettingsFilePath, [NotNull] XmlNode configuration)
    {
      return new SessionXmlWriter(sessionSettingsFilePath, configuration);
    }

    /// <summary>
    /// Returns Null when the file does not exist. A file that exists but holds invalid XML throws
    /// from the loading constructor.
    /// </summary>
    public static Optional<SessionXmlWriter> TryLoadExisting([NotNull] FileSystemPath sessionSettingsFilePath)
    {
      return sessionSettingsFilePath.ExistsFile
        ? new Optional<SessionXmlWriter>(new SessionXmlWriter(sessionSettingsFilePath))
        : Optional<SessionXmlWriter>.Null;
    }


    private SessionXmlWriter([NotNull] FileSystemPath sessionSettingsFilePath, [NotNull] XmlNode configuration)
    {
      myFilePath = sessionSettingsFilePath ?? throw new ArgumentNullException("sessionSettingsFilePath");
      if (configuration == null) throw new ArgumentNullException("configuration");
      myDocument = new XmlDocument();
      XmlElement sessionElement = myDocument.CreateElement("Session");
      myDocument.AppendChild(sessionElement);
      // ImportNode makes a deep copy of the configuration owned by this document. A node from
      // another document cannot be appended directly, and the caller's node is left unchanged.
      XmlNode originalConfigurationNodeCopy = myDocument.ImportNode(configuration, true);
      sessionElement.AppendChild(originalConfigurationNodeCopy);
      AddTiming(sessionElement);
      myHasImageOnDisk = false;
    }

    private SessionXmlWriter([NotNull] FileSystemPath sessionSettingsFilePath)
    {
      myFilePath = sessionSettingsFilePath ?? throw new ArgumentNullException("sessionSettingsFilePath");
      myDocument = new XmlDocument();
      using (var stream = sessionSettingsFilePath.OpenStream(System.IO.FileMode.Open, System.IO.FileAccess.Read))
        myDocument.Load(stream);
      myHasImageOnDisk = true;
    }

    public void AddProcessName(string processName)
    {
      if(StringUtil.IsNullOrWhitespace(processName))
        return;

      // Only the first non-blank name is kept. The flag belongs to this instance, so it starts
      // false even for a loaded document that already has a ProcessName.
      if (myLeadingProcessNameIsSet)
        return;

      var sessionNode = myDocument.SelectSingleNode("Session");
      sessionNode.AppendChild(myDocument.CreateElement("ProcessName").With(processNameNode => processNameNode.InnerText = processName));
      myLeadingProcessNameIsSet = true;
    }

    public void AddSessionId(Guid id)
    {
      var session = myDocument.SelectSingleNode("Session");
      if (session == null)
        return;

      // Replaces an existing Id value or adds the attribute, so calling this again never creates a
      // second Id.
      var idAttribute = session.Attributes?["Id"];

      if (idAttribute != null)
        idAttribute.Value = id.ToString();
      else
      {
        var attribute = myDocument.CreateAttribute("Id");
        attribute.Value = id.ToString();
        session.Attributes?.Append(attribute);
      }
    }

    public void SetIsRecentSnapshotConverted(string snapshotName, bool isConverted)
    {
      SetSnapshotNode(snapshotName, "IsRecentSnapshotConverted", isConverted.ToString());
    }

    public void AddSnapshot([NotNull] Artefact artefact)
    {
      if (artefact == null) throw new ArgumentNullException("artefact");
      // The artefact is identified by its file name alone. GetSnapshotNode later matches on this
      // Name text, so two artefacts with the same name resolve to the first one.
      var snapshotName = artefact.Path.Name;
      var snapshotRoot = myDocument.CreateElement("Artefact");
      snapshotRoot.AppendChild(myDocument.CreateElement("Name").With(x => x.InnerText = snapshotName));
      snapshotRoot.AppendChild(myDocument.CreateElement("ProcessName").With(x => x.InnerText = artefact.ProcessName));
      snapshotRoot.AppendChild(myDocument.CreateElement("CommandLine").With(x => x.InnerText = artefact.CommandLine));
      snapshotRoot.AppendChild(myDocument.CreateElement("Timing").With(x =>
      {
        x.SetAttribute("StartTime", artefact.CreationTimeUtc.DateToString());
        x.SetAttribute("EndTime", artefact.ModificationTimeUtc.DateToString());
      }));
      // Throws if the document has no Session root. Adding the node does not flush, even for a
      // document loaded from disk.
      AppendToSessionNode(snapshotRoot);
    }

    public void AddSessionModules(IEnumerable<FileSystemPath> modulePaths)
    {
      var moduleRoot = myDocument.CreateElement("Modules");
      // An empty sequence still appends an empty Modules element, and each call adds a separate
      // Modules element.
      foreach (var modulePath in modulePaths)
      {
        var element = myDocument.CreateElement("Module").With(x => x.InnerText = modulePath.FullPath);
        moduleRoot.AppendChild(element);
      }
      AppendToSessionNode(moduleRoot);
    }

    private void AppendToSessionNode(XmlNode node)
    {
      GetSessionNode().AppendChild(node);
    }

    private XmlNode GetSessionNode()
    {
      var sessionNode = myDocument.SelectSingleNode("Session");
      if (sessionNode == null)
        throw new Exception(string.Format("Cannot find {0} node", "Session"));

      return sessionNode;
    }

    public void RemoveSnapshot(string snapshotName)
    {
      var snapshotNode = GetSnapshotNode(snapshotName);
      if (snapshotNode == null)
        throw new ApplicationException(string.Format("Artefact with name {0} was not found in session index.", snapshotName));

      var sessionNode = snapshotNode.ParentNode;
      sessionNode.RemoveChild(snapshotNode);
      // Saves immediately only when the document already has a file. A new session keeps the
      // removal in memory until the first flush.
      if (myHasImageOnDisk)
        FlushSessionToDisk();
    }

    public void SetSnapshotAnnotation(string snapshotName, string annotation)
    {
      SetSnapshotNode(snapshotName, "Annotation", annotation);
    }

    private void SetSnapshotNode(string snapshotName, string nodeName, string value)
    {
      var snapshotNode = GetSnapshotNode(snapshotName);
      if (snapshotNode == null)
        throw new ApplicationException("Artefact with name " + snapshotName + " was not found in session index.");

      // Reuses the artefact's existing child element with this name, or creates it if there is
      // none. A null value is stored as empty text.
      if (!(snapshotNode.SelectSingleNode(nodeName) is XmlElement node))
      {
        node = myDocument.CreateElement(nodeName);
        snapshotNode.AppendChild(node);
      }

      node.InnerText = value ?? "";
      if (myHasImageOnDisk)
        FlushSessionToDisk();
    }

    private XmlNode GetSnapshotNode(string snapshotName)
    {
      // Searches all Session/Artefact elements and returns the first one that has any Name child
      // with exactly matching text, or null if none matches.
      var artefactNodes = myDocument.SelectNodes("//Session/Artefact");
      if (artefactNodes == null)
        return null;

      foreach (XmlNode artefactNode in artefactNodes)
      {
        var nameNodes = artefactNode.SelectNodes("Name");
        if (nameNodes == null)
          continue;
        foreach (XmlNode nameNode in nameNodes)
          if (nameNode.InnerText == snapshotName)
            return artefactNode;
      }

      return null;
    }

    public void UpdateSessionTiming(DateTime time)
    {
      var sessionTimingNode = myDocument.SelectSingleNode("Session/SessionTiming") as XmlElement;
      var prevTime = sessionTimingNode.GetAttribute("EndTime").StringToDate();
      // EndTime only moves forward. An earlier time leaves it unchanged, so calls can come in any
      // order.
      if(prevTime < time)
        sessionTimingNode.SetAttribute("EndTime", time.DateToString());
    }

    public void FlushSessionToDisk()
    {
      // Saves the whole document to the file, and after that later snapshot edits are saved
      // automatically.
      myFilePath.WriteStream(myDocument.Save);
      myHasImageOnDisk = true;
    }

    public XmlNode Document => myDocument;

    private static void AddTiming(XmlNode root)
    {
      // Local time is used here, while artefact timings come from the artefact's UTC times.
      var time = DateTime.Now.DateToString();
      var sessionTimingElement = root.OwnerDocument.CreateElement("SessionTiming");
      root.AppendChild(sessionTimingElement.With(x =>
      {
        x.SetAttribute("StartTime", time);
        x.SetAttribute("EndTime", time);
      }));
    }

    private readonly FileSystemPath myFilePath;

    private readonly XmlDocument myDocument;

    /// <summary>
    /// True once the document exists as a file, whether it was loaded or flushed. It decides
    /// whether RemoveSnapshot and SetSnapshotNode save immediately.
    /// </summary>
    private bool myHasImageOnDisk;
    /// <summary>
    /// Tracks whether this instance has already appended a ProcessName element.
    /// </summary>
    private bool myLeadingProcessNameIsSet;
  }
}
