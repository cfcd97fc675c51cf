/*
 * Holds the Image entries of one project resx file, keyed by resource name, and hands them out as
 * ProjectResource values tagged with the file's strong type name. The constructor parses the
 * content once with a ResXResourceReader and drops every entry that is not an Image. Later
 * additions and removals change only the in-memory dictionary, never the content bytes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Resources;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources
{
    public class ProjectResourceFile
    {
        [NotNull] private readonly Dictionary<string, Image> myResourceValues = new Dictionary<string, Image>();

        public ProjectResourceFile(byte[] content, string relativePath, string strongTypeName, string projectFolder)
        {
            StrongTypeName = strongTypeName;
            RelativePath = relativePath;

            // For example, projectFolder C:/p/App.csproj with relativePath
            // Properties/Resources.resx gives C:/p/Properties/Resources.resx. BasePath then
            // becomes C:/p/Properties, which resolves file references in the resx relative to the
            // resx itself.
            var fullPath = FileSystemPath.Parse(projectFolder).Directory/relativePath;
            using (var reader = new ResXResourceReader(new MemoryStream(content)) {BasePath = fullPath.Directory.FullPath})
            {
                foreach (DictionaryEntry entry in reader)
                {
                    if (entry.Value is Image value)
                        myResourceValues.Add((string) entry.Key, value);
                }
            }
        }

        public string StrongTypeName { get; }
        public string RelativePath { get; }

        public ProjectResource? this[string id]
        {
            get
            {
                if (myResourceValues.TryGetValue(id, out var value))
                    return new ProjectResource(StrongTypeName, id, value);

                // An unknown id yields null rather than Empty, so callers can tell a missing entry
                // apart.
                return null;
            }
            private set
            {
                // The private setter ignores null and stores under the resource's own ID, not
                // under the indexer key; AddResource passes the same name for both.
                if (value == null)
                    return;

                var resource = value.Value;
                myResourceValues[resource.ID] = resource.Image;
            }
        }

        public ProjectResource AddResource(string id, Image value)
        {
            // With Logo and Logo1 already present, id Logo tries Logo, then Logo1, and settles on
            // Logo2.
            var uniqueName = CreateUniqueName(id);
            var projectResource = new ProjectResource(StrongTypeName, uniqueName, value);
            this[uniqueName] = projectResource;
            return projectResource;
        }

        /// <summary>
        /// Removing an id that is not present does nothing.
        /// </summary>
        public void RemoveResource(string id)
        {
            myResourceValues.Remove(id);
        }

        private string CreateUniqueName([NotNull] string baseName)
        {
            var uniqueName = baseName;

            int i = 1;
            while (myResourceValues.ContainsKey(uniqueName))
                uniqueName = $"{baseName}{i++}";

            return uniqueName;
        }

        /// <summary>
        /// Returns the resource names only, typed as objects, and reflects later additions and
        /// removals.
        /// </summary>
        public IEnumerable<object> GetAllFields() => myResourceValues.Keys;

        public override string ToString()
        {
            return RelativePath;
        }
    }
}
