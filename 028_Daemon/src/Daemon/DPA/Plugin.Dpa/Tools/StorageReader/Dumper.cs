/*
 * Renders a StorageReader as XML in two forms. The first is flat tables of every record keyed by
 * id. The second is nested "expanded" views that follow id references from each issue through its
 * suspicion, session, stack trace, frames, methods, name parts, modules, sequence points and
 * documents, and from each actual issue through its method and module instances. Strings come from
 * the storage-wide String table, and every other record comes from the build configuration being
 * dumped. Each reference-following helper opens an element with an Id attribute and writes the
 * record's attributes and children if the id resolves. Otherwise it writes the text "!Unresolved".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using DPA.Plugin.Dal;
using DocumentPosition = DPA.Plugin.Model.DocumentPosition;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DPA.StorageReader
{
  public class Dumper
  {
    /// <summary>
    /// Writes every public instance field of T as an attribute named after the field, with the
    /// field's ToString text as its value. The field list is gathered by reflection once per T and
    /// cached in the single static Instance.
    /// </summary>
    private class StructWriter<T>
    {
      private readonly FieldInfo[] myFields;

      private StructWriter()
      {
        // ReSharper disable once PossiblyMistakenUseOfParamsMethod
        myFields = typeof (T).GetFields().Where(field => !field.IsStatic).ToArray();
      }

      public static readonly StructWriter<T> Instance = new StructWriter<T>();

      public void Write(XmlWriter writer, T value)
      {
        foreach (FieldInfo myField in myFields)
        {
          // Each field value is read through reflection, so a struct T is boxed on every call.
          // Attributes must come before any child element or text on the current element, because
          // XmlWriter rejects attributes written after content.
          writer.WriteAttributeString(myField.Name, myField.GetValue(value).ToString());
        }
      }
    }

    private class DocumentWriter
    {
      public static readonly DocumentWriter Instance = new DocumentWriter();

      public void Write(XmlWriter writer, Document value)
      {
        writer.WriteAttributeString("Url", value.Url.ToString());
        // ReSharper disable once PossiblyMistakenUseOfParamsMethod
        writer.WriteAttributeString("ChecksumAlgorithmId", value.ChecksumAlgorithmId.ToString());
        // A null checksum is written as the hex text of an empty array, which is an empty
        // attribute value rather than a missing attribute.
        writer.WriteAttributeString("Checksum", (value.Checksum ?? EmptyArray<byte>.Instance).ToHexString());
      }
    }

    private class SequencePointWriter
    {
      public static readonly SequencePointWriter Instance = new SequencePointWriter();

      public void Write(XmlWriter writer, SequencePoint value)
      {
        writer.WriteAttributeString("DocumentId", value.DocumentId.ToString());
        // The position's fields are added as further attributes on the same element, after
        // DocumentId.
        StructWriter<DocumentPosition>.Instance.Write(writer, value.DocumentPosition);
      }
    }

    /// <summary>
    /// The global string table is written first. Then, for each build configuration, its flat
    /// tables are written, followed by the expanded issues and then the expanded actual issues, all
    /// inside one BuildConfiguration element. Elements appear in the dictionaries' enumeration
    /// order.
    /// </summary>
    public static void Dump(XmlWriter writer, StorageReader storage)
    {
      DumpItems(storage.String, "String", writer, (xmlWriter, value) => { xmlWriter.WriteAttributeString("value", value); });

      writer.WriteStartElement("BuildConfigurations");
      foreach (var pair in storage.BuildConfigurations)
      {
        var buildConfiguration = pair.Value;
        writer.WriteStartElement("BuildConfiguration");
        writer.WriteAttributeString("Id", buildConfiguration.Info.Identity.ToString());
        writer.WriteAttributeString("Name", buildConfiguration.Info.Name);

        DumpBuildConfiguration(writer, buildConfiguration);
        DumpBuildConfigurationIssues(writer, buildConfiguration, storage);
        DumpOutdaterArchiveIssues(writer, buildConfiguration, storage);

        writer.WriteEndElement();
      }
      writer.WriteEndElement();
    }

    /// <summary>
    /// Writes a container element whose name is the item name plus "s" (so "Module" becomes
    /// "Modules"). Each entry becomes one child element with an Id attribute taken from the key's
    /// ToString, and valueWriter then adds that entry's attributes. An empty dictionary yields an
    /// empty container element.
    /// </summary>
    private static void DumpItems<TId, TValue>([NotNull] IDictionary<TId, TValue> values, [NotNull] string name, [NotNull] XmlWriter writer, [NotNull] Action<XmlWriter, TValue> valueWriter)
    {
      writer.WriteStartElement(name + "s");
      foreach (var pair in values)
      {
        var id = pair.Key;
        var value = pair.Value;
        writer.WriteStartElement(name);
        writer.WriteAttributeString("Id", id.ToString());
        valueWriter(writer, value);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
    }

    private static void DumpBuildConfiguration([NotNull] XmlWriter writer, [NotNull] StorageReader.BuildConfiguration buildConfiguration)
    {
      DumpItems(buildConfiguration.Module, "Module", writer, StructWriter<global::DPA.Plugin.Dal.Module>.Instance.Write);
      DumpItems(buildConfiguration.Method, "Method", writer, StructWriter<global::DPA.Plugin.Dal.Method>.Instance.Write);
      DumpItems(buildConfiguration.Document, "Document", writer, DocumentWriter.Instance.Write);
      DumpItems(buildConfiguration.MethodNamePart, "MethodNamePart", writer, StructWriter<MethodNameParts>.Instance.Write);
      DumpItems(buildConfiguration.SequencePoint, "SequencePoint", writer, SequencePointWriter.Instance.Write);
      DumpItems(buildConfiguration.StackFrame, "StackFrame", writer, StructWriter<StackFrame>.Instance.Write);
      // A stack trace is shown only as the ToString texts of its frame ids joined with ", ". The
      // frames themselves are expanded only under ExpanedIssues.
      DumpItems(buildConfiguration.StackTrace, "StackTrace", writer, (xmlWriter, stackTrace) =>
      {
        xmlWriter.WriteAttributeString("Frames", string.Join(", ", stackTrace.StackFrames.Select(id => id.ToString())));
      });
      DumpItems(buildConfiguration.Suspicion, "Suspicion", writer, StructWriter<Occurrence>.Instance.Write);
      DumpItems(buildConfiguration.SessionInfo, "SessionInfo", writer, StructWriter<SessionInfo>.Instance.Write);
      DumpItems(buildConfiguration.Issue, "Issue", writer, StructWriter<Issue>.Instance.Write);
      DumpItems(buildConfiguration.MatcherHash, "MatcherHash", writer, (xmlWriter, ids) =>
      {
        xmlWriter.WriteAttributeString("Issues", string.Join(", ", ids.Select(id => id.ToString())));
      });
      // Excluded issues carry only their Id attribute, because this value writer adds nothing.
      DumpItems(buildConfiguration.ExcludedIssue, "ExcludedIssue", writer, (xmlWriter, issueId) =>
      {
      });
      DumpItems(buildConfiguration.ActualIssue, "ActualIssue", writer, (xmlWriter, methodInstanceIds) =>
      {
        xmlWriter.WriteAttributeString("MethodInstances", string.Join(", ", methodInstanceIds.Select(id => id.ToString())));
      });
      DumpItems(buildConfiguration.MethodInstance, "MethodInstance", writer, StructWriter<MethodInstance>.Instance.Write);
      DumpItems(buildConfiguration.ModuleInstance, "ModuleInstance", writer, StructWriter<ModuleInstance>.Instance.Write);
      DumpItems(buildConfiguration.ModuleHash, "ModuleHash", writer, (xmlWriter, hashesDictionary) =>
      {
        // Each key/value pair of the hash dictionary becomes "key=value", and the pairs are joined
        // with ", " in the dictionary's enumeration order.
        xmlWriter.WriteAttributeString("hashes", string.Join(", ", hashesDictionary.Select(pair => $"{pair.Key}={pair.Value}")));
      });
    }

    /// <summary>
    /// For every actual issue, writes an Issue element containing one expanded MethodInstance per
    /// referenced id, in the stored order. A method instance listed twice is expanded twice.
    /// </summary>
    private static void DumpOutdaterArchiveIssues([NotNull] XmlWriter writer, [NotNull] StorageReader.BuildConfiguration scope, [NotNull] StorageReader storage)
    {
      writer.WriteStartElement("ExpanedActualIssues");
      foreach (var pair in scope.ActualIssue)
      {
        var id = pair.Key;
        var methodInstanceIds = pair.Value;
        writer.WriteStartElement("Issue");
        writer.WriteAttributeString("Id", id.ToString());

        foreach (var methodInstanceId in methodInstanceIds)
          DumpMethodInstance(writer, methodInstanceId, storage, scope);

        writer.WriteEndElement();
      }

      writer.WriteEndElement();
    }
    
    /// <summary>
    /// For every issue in the scope, writes its own fields and then expands its type name string,
    /// its last occurrence from the Suspicion table, and its stack trace.
    /// </summary>
    private static void DumpBuildConfigurationIssues([NotNull] XmlWriter writer, [NotNull] StorageReader.BuildConfiguration scope, [NotNull] StorageReader storage)
    {
      writer.WriteStartElement("ExpanedIssues");
      foreach (var pair in scope.Issue)
      {
        var id = pair.Key;
        var issue = pair.Value;
        writer.WriteStartElement("Issue");
        writer.WriteAttributeString("Id", id.ToString());

        // The issue's field attributes are written before the nested elements, because XmlWriter
        // allows no attributes once child content has started.
        StructWriter<Issue>.Instance.Write(writer, issue);
        DumpString(issue.TypeName, "TypeName", writer, storage);
        DumpSuspicion(issue.LastOccurrenceId, writer, scope, storage);
        DumpStackTrace(issue.StacktraceId, writer, scope, storage);

        writer.WriteEndElement();
      }
      writer.WriteEndElement();
    }

    /// <summary>
    /// Resolves the id in the scope's MethodInstance table. It writes the instance's fields,
    /// expands its TypeId and NameId as strings, and expands its module instance.
    /// </summary>
    private static void DumpMethodInstance([NotNull] XmlWriter writer, MethodInstanceId methodInstanceId, [NotNull] StorageReader storage, [NotNull] StorageReader.BuildConfiguration scope)
    {
      writer.WriteStartElement("MethodInstance");
      writer.WriteAttributeString("Id", methodInstanceId.ToString());
      if (scope.MethodInstance.TryGetValue(methodInstanceId, out var methodInstance))
      {
        StructWriter<global::DPA.Plugin.Dal.MethodInstance>.Instance.Write(writer, methodInstance);
        DumpString(methodInstance.TypeId, "TypeId", writer, storage);
        DumpString(methodInstance.NameId, "NameId", writer, storage);
        DumpModuleInstance(writer, methodInstance.ModuleInstanceId, storage, scope);
      }
      else
      {
        // A missing id produces marker text instead of an exception, so a dangling reference stays
        // visible in the output and the dump carries on.
        writer.WriteString("!Unresolved");
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Resolves the id in the scope's ModuleInstance table and expands the module instance's NameId
    /// string.
    /// </summary>
    private static void DumpModuleInstance([NotNull] XmlWriter writer, ModuleInstanceId moduleInstanceId, [NotNull] StorageReader storage, [NotNull] StorageReader.BuildConfiguration scope)
    {
      writer.WriteStartElement("ModuleInstance");
      writer.WriteAttributeString("Id", moduleInstanceId.ToString());
      if (scope.ModuleInstance.TryGetValue(moduleInstanceId, out var moduleInstance))
      {
        StructWriter<global::DPA.Plugin.Dal.ModuleInstance>.Instance.Write(writer, moduleInstance);
        DumpString(moduleInstance.NameId, "NameId", writer, storage);
      }
      else
      {
        writer.WriteString("!Unresolved");
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Looks the id up in the storage-wide String table rather than the scope. When found, the text
    /// goes into a "String" attribute, so both Id and String sit on one element.
    /// </summary>
    private static void DumpString(StringId stringId, [NotNull] string name, [NotNull] XmlWriter writer, [NotNull] StorageReader storage)
    {
      writer.WriteStartElement(name);
      writer.WriteAttributeString("Id", stringId.ToString());
      if (storage.String.TryGetValue(stringId, out var str))
      {
        writer.WriteAttributeString("String", str);
      }
      else
      {
        writer.WriteString("!Unresolved");
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Expands each frame of the resolved trace in the stored order. A trace with no frames gives
    /// an empty StackTrace element.
    /// </summary>
    private static void DumpStackTrace(StackTraceId stackTraceId, [NotNull] XmlWriter writer, [NotNull] StorageReader.BuildConfiguration scope, [NotNull] StorageReader storage)
    {
      writer.WriteStartElement("StackTrace");
      writer.WriteAttributeString("Id", stackTraceId.ToString());
      if (scope.StackTrace.TryGetValue(stackTraceId, out var stackTrace))
      {
        foreach (var stackFrameId in stackTrace.StackFrames)
        {
          DumpStackFrame(stackFrameId, writer, scope, storage);
        }
      }
      else
      {
        writer.WriteString("!Unresolved");
      }

      writer.WriteEndElement();
    }

    private static void DumpStackFrame(StackFrameId stackFrameId, [NotNull] XmlWriter writer, [NotNull] StorageReader.BuildConfiguration scope, [NotNull] StorageReader storage)
    {
      writer.WriteStartElement("StackFrame");
      writer.WriteAttributeString("Id", stackFrameId.ToString());
      // A resolved frame is written as its fields, then its method, and then its source location.
      if (scope.StackFrame.TryGetValue(stackFrameId, out var stackFrame))
      {
        StructWriter<global::DPA.Plugin.Dal.StackFrame>.Instance.Write(writer, stackFrame);
        DumpMethod(stackFrame.MethodId, writer, scope, storage);
        // An empty sequence point id means the frame has no source location. The SequencePoint
        // element is left out entirely, rather than written as "!Unresolved".
        if (stackFrame.SequencePointId != SequencePointId.Empty)
          DumpSequencePoint(stackFrame.SequencePointId, writer, scope, storage);
      }
      else
      {
        writer.WriteString("!Unresolved");
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Writes the sequence point's DocumentId and position attributes, then expands the document it
    /// points to.
    /// </summary>
    private static void DumpSequencePoint(SequencePointId sequencePointId, [NotNull] XmlWriter writer, StorageReader.BuildConfiguration scope, [NotNull] StorageReader storage)
    {
      writer.WriteStartElement("SequencePoint");
      writer.WriteAttributeString("Id", sequencePointId.ToString());
      if (scope.SequencePoint.TryGetValue(sequencePointId, out var sequencePoint))
      {
        SequencePointWriter.Instance.Write(writer, sequencePoint);
        DumpDocument(sequencePoint.DocumentId, writer, scope, storage);
      }
      else
      {
        writer.WriteString("!Unresolved");
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Writes the document's Url, checksum algorithm and checksum attributes, then expands the Url
    /// string id as a nested Url element.
    /// </summary>
    private static void DumpDocument(DocumentId documentId, [NotNull] XmlWriter writer, StorageReader.BuildConfiguration scope, [NotNull] StorageReader storage)
    {
      writer.WriteStartElement("Document");
      writer.WriteAttributeString("Id", documentId.ToString());
      if (scope.Document.TryGetValue(documentId, out var document))
      {
        DocumentWriter.Instance.Write(writer, document);
        DumpString(document.Url, "Url", writer, storage);
      }
      else
      {
        writer.WriteString("!Unresolved");
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Expands a method's name parts before its module. Both lookups use the same scope as the
    /// method.
    /// </summary>
    private static void DumpMethod(MethodId methodId, XmlWriter writer, StorageReader.BuildConfiguration scope, StorageReader storage)
    {
      writer.WriteStartElement("Method");
      writer.WriteAttributeString("Id", methodId.ToString());
      if (scope.Method.TryGetValue(methodId, out var method))
      {
        StructWriter<global::DPA.Plugin.Dal.Method>.Instance.Write(writer, method);
        DumpMethodNameParts(method.NamePartsId, writer, scope, storage);
        DumpModule(method.ModuleId, writer, scope, storage);
      }
      else
      {
        writer.WriteString("!Unresolved");
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Resolves the module in the scope and expands its NameId through the global string table.
    /// </summary>
    private static void DumpModule(ModuleId moduleId, XmlWriter writer, StorageReader.BuildConfiguration scope, StorageReader storage)
    {
      writer.WriteStartElement("Module");
      writer.WriteAttributeString("Id", moduleId.ToString());
      if (scope.Module.TryGetValue(moduleId, out var module))
      {
        StructWriter<global::DPA.Plugin.Dal.Module>.Instance.Write(writer, module);
        DumpString(module.NameId, "NameId", writer, storage);
      }
      else
      {
        writer.WriteString("!Unresolved");
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// The occurrence id is looked up in the scope's Suspicion table. Its session is then expanded,
    /// which needs no string table.
    /// </summary>
    private static void DumpSuspicion(OccurrenceId suspicionId, XmlWriter writer, StorageReader.BuildConfiguration scope, StorageReader storage)
    {
      writer.WriteStartElement("Suspicion");
      writer.WriteAttributeString("Id", suspicionId.ToString());
      if (scope.Suspicion.TryGetValue(suspicionId, out var suspicion))
      {
        StructWriter<Occurrence>.Instance.Write(writer, suspicion);
        DumpSession(suspicion.SessionId, writer, scope);
      }
      else
      {
        writer.WriteString("!Unresolved");
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// A session record is written only as its field attributes and has no nested references to
    /// follow.
    /// </summary>
    private static void DumpSession(SessionId sessionId, XmlWriter writer, StorageReader.BuildConfiguration scope)
    {
      writer.WriteStartElement("Session");
      writer.WriteAttributeString("Id", sessionId.ToString());
      if (scope.SessionInfo.TryGetValue(sessionId, out var session))
      {
        StructWriter<SessionInfo>.Instance.Write(writer, session);
      }
      else
      {
        writer.WriteString("!Unresolved");
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Resolves the name parts record and expands its three string ids in a fixed order:
    /// namespace-and-type, then name, then signature. Each becomes its own element, so an
    /// unresolved one shows "!Unresolved" without affecting the others.
    /// </summary>
    private static void DumpMethodNameParts(MethodNamePartsId methodNamePartsId, XmlWriter writer, StorageReader.BuildConfiguration scope, StorageReader storage)
    {
      writer.WriteStartElement("MethodNameParts");
      writer.WriteAttributeString("Id", methodNamePartsId.ToString());
      if (scope.MethodNamePart.TryGetValue(methodNamePartsId, out var methodNameParts))
      {
        StructWriter<MethodNameParts>.Instance.Write(writer, methodNameParts);
        DumpString(methodNameParts.NamespaceAndType, "NamespaceAndType", writer, storage);
        DumpString(methodNameParts.Name, "Name", writer, storage);
        DumpString(methodNameParts.Signature, "Signature", writer, storage);
      }
      else
      {
        writer.WriteString("!Unresolved");
      }

      writer.WriteEndElement();
    }
  }
}
