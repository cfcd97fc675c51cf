/*
 * Helpers that classify symbol readers and scan the .dll and .exe files of a directory, either
 * creating symbol readers for them or reading their source document names. Per-assembly failures
 * are swallowed and turned into null or an empty list, so one unreadable file does not stop a
 * scan. The enumerating methods are iterators, so their directory checks and file reads run only
 * as the caller enumerates. GetAllSymbolDocumentsForDirectory and GetAllSymbolUrlsForDirectory
 * build on GetAllSymbolReadersForDirectory; the document-name methods use
 * GetDocumentNamesForAssembly instead.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.PathResolution;
using Debugger.Common.SymReaders;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Debug.Pdb;
using JetBrains.Util;

namespace Debugger.Common.Utils
{
    public static class ManagedSymbolReaderUtil
    {
        public static bool IsPortable([NotNull] this IManagedSymbolReader reader)
        {
            return reader.SymbolsType == SymbolsType.PortablePdb;
        }

        public static bool IsPdb([NotNull] this IManagedSymbolReader reader)
        {
            // Unlike IsPortable, this is true for both portable and Windows PDBs.
            return reader.SymbolsType == SymbolsType.PortablePdb || reader.SymbolsType == SymbolsType.WindowsPdb;
        }

        [CanBeNull]
        public static SymbolsData TryCreateManagedSymbolReaderForAssembly([NotNull] this IManagedSymbolReaderFactory factory, Lifetime lifetime, [NotNull] FileSystemPath assemblyPath, [NotNull] IPathResolutionManager pathConverter, DebugSymbolsKind symbolsKind = DebugSymbolsKind.Any)
        {
            // The whole assembly file is loaded into memory first; any exception from reading,
            // metadata import or the factory yields null.
            try
            {
                var data = assemblyPath.ReadAllBytes();
                var metadataHolder = MetadataImportHolder.Create(lifetime, data, true);
                return factory.CreateManagedSymbolReaderForAssembly(lifetime, assemblyPath, symbolsKind, metadataHolder, pathConverter);
            }
            catch
            {
                return null;
            }
        }

        [NotNull]
        [ItemNotNull]
        public static IEnumerable<IManagedSymbolReader> GetAllSymbolReadersForDirectory([NotNull] this IManagedSymbolReaderFactory factory, Lifetime lifetime, [NotNull] FileSystemPath directory, [NotNull] IPathResolutionManager pathResolutionManager)
        {
            // An empty, invalid or relative directory yields nothing rather than throwing; as this
            // is an iterator, the checks happen on the first MoveNext.
            if (directory.IsNullOrEmpty() || !directory.IsValidOnCurrentOS)
            {
                yield break;
            }

            if (!directory.IsAbsolute)
            {
                yield break;
            }

            foreach (var path in GetChildrenAssemblies(directory))
            {
                var data = factory.TryCreateManagedSymbolReaderForAssembly(lifetime, path, pathResolutionManager);
                // Assemblies for which no reader could be created are skipped silently.
                if (data?.Reader != null)
                {
                    yield return data.Reader;
                }
            }
        }

        [NotNull]
        [ItemNotNull]
        public static IEnumerable<IManagedSymbolDocument> GetAllSymbolDocumentsForDirectory([NotNull] this IManagedSymbolReaderFactory factory, Lifetime lifetime, [NotNull] FileSystemPath directory, [NotNull] IPathResolutionManager pathResolutionManager)
        {
            return factory.GetAllSymbolReadersForDirectory(lifetime, directory, pathResolutionManager)
                .SelectMany(x => x.GetDocuments());
        }

        [NotNull]
        [ItemNotNull]
        public static IEnumerable<IManagedSymbolUrl> GetAllSymbolUrlsForDirectory([NotNull] this IManagedSymbolReaderFactory factory, [NotNull] FileSystemPath directory, [NotNull] IPathResolutionManager pathResolutionManager)
        {
            // Every reader made during the scan lives under this lifetime, which ends when the
            // loop finishes or the caller disposes the enumerator early, so only the yielded URLs
            // should be used after iteration.
            using (var ld = Lifetime.Define())
            {
                foreach (var document in factory.GetAllSymbolDocumentsForDirectory(ld.Lifetime, directory, pathResolutionManager))
                {
                    yield return document.Url;
                }
            }
        }

        [NotNull]
        [ItemNotNull]
        public static IEnumerable<string> GetAllDocumentNamesForDirectory([NotNull] FileSystemPath directory)
        {
            if (directory.IsNullOrEmpty() || !directory.IsValidOnCurrentOS)
                yield break;

            if (!directory.IsAbsolute)
                yield break;

            foreach (var path in GetChildrenAssemblies(directory))
            {
                var names = GetDocumentNamesForAssembly(path);
                if (!names.IsNullOrEmpty())
                {
                    foreach (var documentName in names)
                    {
                        yield return documentName;
                    }
                }
            }
        }

        [NotNull]
        [ItemNotNull]
        public static async Task<IEnumerable<string>> GetAllDocumentNamesForDirectoryAsync([NotNull] FileSystemPath directory)
        {
            // The same three directory checks as the synchronous version, combined; here they run
            // eagerly and return an empty list.
            if (directory.IsNullOrEmpty() || !directory.IsValidOnCurrentOS || !directory.IsAbsolute)
                return EmptyList<string>.Instance;

            var tasks = new List<Task<IReadOnlyList<string>>>();

            foreach (var path in GetChildrenAssemblies(directory))
            {
                // Each assembly is read on the thread pool. Task.WhenAll keeps task order, so
                // names come out grouped by assembly in the enumeration order of the directory
                // listing.
                tasks.Add(Task.Run(() => GetDocumentNamesForAssembly(path)));
            }

            return (await Task.WhenAll(tasks).ConfigureAwait(false)).SelectMany(x => x);
        }

        [NotNull]
        public static IReadOnlyList<string> GetDocumentNamesForAssembly(FileSystemPath assemblyPath)
        {
            try
            {
                // A sibling PDB is preferred, for example Foo.dll gives Foo.pdb; when that file is
                // missing the assembly path itself is passed to the reader. A null result or any
                // exception becomes an empty list.
                var pdbPath = assemblyPath.ChangeExtension(".pdb");
                return PdbReader.ReadDocumentNamesFromPdb(pdbPath.IsValidAndExistFile() ? pdbPath : assemblyPath)
                    ?? EmptyList<string>.Instance;
            }
            catch
            {
                return EmptyList<string>.Instance;
            }
        }

        [NotNull]
        private static IEnumerable<FileSystemPath> GetChildrenAssemblies([NotNull] this FileSystemPath directory)
        {
            // Only files whose extension passes IsExeOrDll are returned.
            return directory.GetChildFiles()
                .Where(x => x.IsExeOrDll());
        }

        private static bool IsExeOrDll(this FileSystemPath x)
        {
            // string.Equals here is ordinal and case-sensitive, so ".DLL" or ".Exe" are not
            // matched.
            return x.ExtensionWithDot.Equals(".dll") || x.ExtensionWithDot.Equals(".exe");
        }
    }
}
