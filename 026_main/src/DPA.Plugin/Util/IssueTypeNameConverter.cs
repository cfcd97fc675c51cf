/*
 * Rewrites a CLR type name string into a display form by running the base type-name parser with
 * overrides that build strings. Assembly names are dropped, generic arguments are rendered in
 * angle brackets, and pointer, reference and array suffixes are appended. With toFqn false, each
 * type name is first reduced to its CLRTypeName parts joined by '+'.
 */
using System.Collections.Generic;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Common.Util.Metadata;
using JetBrains.Metadata.Utils.TypeName;
using JetBrains.Util;

namespace DPA.Plugin.Util
{
    public class IssueTypeNameConverter
    {
        public static string Convert(string typeName, bool toFqn)
        {
            // Null or empty input is returned as is, because the parser requires a non-null name.
            return string.IsNullOrEmpty(typeName) ? typeName : new Parser(typeName, toFqn).Parse();
        }

        private class Parser : AbstractTypeNameParser<string>
        {
            private readonly bool myToFqn;

            public Parser([NotNull] string typeName, bool toFqn) : base(typeName)
            {
                myToFqn = toFqn;
            }

            protected override string CreateUnresolvedType(string typeName, TextRange typeNameRange)
            {
                return typeName;
            }

            protected override string CreateTypeByNameAndAssembly(string typeName, TextRange typeNameRange,
                string assemblyName, TextRange assemblyNameRange, TextRange assemblyFullNameRange,
                string[] genericArguments)
            {
                // Assembly name and ranges are never written, so types from different assemblies
                // can yield the same string.
                if (!myToFqn)
                {
                    IEnumerable<string> list = new CLRTypeName(typeName).Types;
                    typeName = list.Join("+");
                }

                // For example, name A with arguments B and C becomes A<B,C>; the arguments arrive
                // as strings this parser has already built.
                if (genericArguments.Length > 0)
                    return typeName + "<" + genericArguments.Join(",") + ">";
                return typeName;
            }

            protected override string CreatePointerType(string elementType)
            {
                return elementType + "*";
            }

            protected override string CreateArrayType(string elementType, uint rank, uint[] sizes, int[] lBounds)
            {
                var stringBuilder = new StringBuilder(elementType);
                stringBuilder.Append('[');
                // Writes rank minus one commas: rank 2 gives T[,] and rank 1 gives T[]. Sizes and
                // lower bounds are not written.
                stringBuilder.Append(',', (int)rank - 1);
                stringBuilder.Append(']');
                return stringBuilder.ToString();
            }

            /// <summary>
            /// This overload always appends [], with no rank information.
            /// </summary>
            protected override string CreateArrayType(string elementType)
            {
                return elementType + "[]";
            }

            protected override string CreateReferenceType(string elementType)
            {
                return elementType + "&";
            }
        }
    }
}
