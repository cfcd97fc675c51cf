/*
 * Extension helpers for a symbol method: find a sequence point for a source span, and collect the
 * method's imports into a de-duplicated set. GetImports first walks the parent chain of the root
 * scope's import scope. If that adds nothing, it falls back to every method in every document of
 * this method, recursing through their local scopes and each scope's import chain. Duplicates are
 * dropped by the caller's comparer or by ManagedImportComparer.Instance.
 */
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.Ranges;
using JetBrains.Annotations;
using JetBrains.Util;

namespace Debugger.Common.Utils
{
    public static class ManagedSymbolMethodUtil
    {
        [CanBeNull]
        public static IManagedSequencePoint GetSequencePoint([NotNull] this IManagedSymbolMethod method, PositionSpan span, bool canGetNearest)
        {
            var start = span.Start;
            var end = span.End;

            // Each document's Url is tried in document order, and the first non-null sequence
            // point is returned; the result is null when no document yields one.
            return method.Documents.SelectNotNull(x => ManagedSymbolsUtil.GetSequencePoint(method, x.Url, start.Line,
                start.Character,
                end.Line, end.Character, canGetNearest))
                .FirstOrDefault();
        }

        [NotNull]
        [ItemNotNull]
        public static ISet<IManagedImport> GetImports([NotNull] this IManagedSymbolMethod method, [CanBeNull] IEqualityComparer<IManagedImport> comparer = null)
        {
            var set = comparer != null
                ? new HashSet<IManagedImport>(comparer)
                : new HashSet<IManagedImport>(ManagedImportComparer.Instance);

            var importScope = method.RootScope.ImportScope;

            // The fallback runs whenever the chain adds no new imports, which includes a null root
            // import scope or a chain whose scopes are all empty.
            if (!TryFillNamespacesSetFromImportScope(set, importScope))
            {
                FillImportsSet(set, method);
            }

            return set;
        }

        private static bool TryFillNamespacesSetFromImportScope(HashSet<IManagedImport> set, IManagedImportScope importScope)
        {
            // The count is taken before adding so that growth can be detected afterwards; when
            // called from GetImports the set is fresh, so this is 0 and any import at all returns
            // true.
            var stableCount = set.Count;

            while (importScope != null)
            {
                set.AddRange(importScope.Imports);
                importScope = importScope.Parent;
            }

            return stableCount != set.Count;
        }

        private static void FillImportsSet(HashSet<IManagedImport> set, IManagedSymbolMethod method)
        {
            foreach (var m in method.Documents.SelectMany(x => x.Methods))
            {
                FillImportsSet(set, m.RootScope);
            }
        }

        /// <summary>
        /// Depth-first recursion: the scope's own import chain is added first, then each child
        /// scope in turn.
        /// </summary>
        private static void FillImportsSet(HashSet<IManagedImport> set, IManagedLocalScope localScope)
        {
            FillImportsSet(set, localScope.ImportScope);

            foreach (var child in localScope.Children)
            {
                FillImportsSet(set, child);
            }
        }

        private static void FillImportsSet(HashSet<IManagedImport> set, IManagedImportScope importScope)
        {
            while (importScope != null)
            {
                set.AddRange(importScope.Imports);
                importScope = importScope.Parent;
            }
        }
    }
}
