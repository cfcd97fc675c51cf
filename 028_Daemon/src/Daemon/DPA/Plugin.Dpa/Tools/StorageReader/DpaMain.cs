/*
 * Reads a storage whose path is the first argument and writes all its contents as an indented XML
 * document to the path in the second argument, inside a single "root" element. The XML writer is
 * disposed before the lifetime definition, so the output is flushed and closed before the lifetime
 * that owns the reader ends.
 */
using System;
using System.Xml;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.DPA.StorageReader
{
  public class DpaMain
  {
    [STAThread]
    public static void Main(string[] args)
    {
      JetThreadApartment.STAThread();

      // With fewer than two arguments the program prints usage and returns without opening or
      // creating any file.
      if (args.Length < 2)
      {
        Console.WriteLine(
          "Usage: \r\nJetBrains.DPA.StorageReader.exe <StoragePath> <XmlPath>");
        Console.WriteLine(
          "Example: \r\nJetBrains.DPA.StorageReader.exe C:\\root\\branches\\dpa\\Rider\\out\\tmp\\launcher\\system\\resharper-host\\local\\Transient\\ReSharperHost\\v201\\SolutionCaches\\_DpaInspections.-1435192611.00\\DPA.00 C:\\root\\branches\\dpa\\Rider\\out\\tmp\\launcher\\system\\resharper-host\\local\\Transient\\ReSharperHost\\v201\\SolutionCaches\\_DpaInspections.-1435192611.00\\DPA.00.xml");
        return;
      }

      var storagePath = args[0];
      var xmlPath = args[1];
      const string extension = ".00";
      // A trailing ".00" is cut off, so "DPA.00" becomes "DPA", and the reader is given that path;
      // any other ending is passed through unchanged.
      if (storagePath.EndsWith(extension)) storagePath = storagePath.Substring(0, storagePath.Length - extension.Length);

      var xmlWriterSettings = new XmlWriterSettings { Indent = true };
      using (var lifetime = new LifetimeDefinition())
      {
        using (var xmlWriter = XmlWriter.Create(xmlPath, xmlWriterSettings))
        {
          var storageReader = new StorageReader(lifetime.Lifetime, FileSystemPath.Parse(storagePath));
          xmlWriter.WriteStartDocument();
          xmlWriter.WriteStartElement("root");

          Dumper.Dump(xmlWriter, storageReader);

          xmlWriter.WriteEndElement();
          xmlWriter.WriteEndDocument();
        }
      }
    }
  }
}
