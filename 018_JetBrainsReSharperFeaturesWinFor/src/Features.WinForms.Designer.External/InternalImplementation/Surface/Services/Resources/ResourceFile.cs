/*
 * Keeps the bytes of a resx file in memory and tracks whether they changed since they were last
 * read. Writes go through a JetResxWriter whose disposal replaces the buffer, marks it Dirty and
 * sets the designer state to regenerating the C# designer file. Reading Buffer marks it Clean
 * again, and GetReader reads the current bytes.
 */
using System.IO;
using System.Resources;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources
{
    public class ResourceFile
    {
        private readonly IViewableProperty<ExternalDesignerState> myDesignerState;
        private byte[] myBuffer;

        public enum ResourceState
        {
            Dirty,
            Clean
        }

        public ResourceFile(byte[] file, IViewableProperty<ExternalDesignerState> designerState)
        {
            myBuffer = file;
            myDesignerState = designerState;
        }

        public ResourceFile(IViewableProperty<ExternalDesignerState> designerState)
        {
            myDesignerState = designerState;
            GenerateDefaultResXFile();
        }

        public ResourceState State { get; private set; } = ResourceState.Clean;

        public byte[] Buffer
        {
            // The getter resets State to Clean as a side effect, so read Buffer only when the
            // bytes are actually being consumed.
            [NotNull]
            get
            {
                State = ResourceState.Clean;
                return myBuffer;
            }
            private set
            {
                myBuffer = value;
            }
        }

        [NotNull]
        public ResXResourceWriter GetWriter()
        {
            // The writer's effects happen only when it is disposed; until then, Buffer and State
            // keep their old values.
            return new JetResxWriter(new MemoryStream(), bytes
                =>
            {
                Buffer = bytes;
                State = ResourceState.Dirty;
                myDesignerState.Value = ExternalDesignerState.RegeneratingCSharpDesignerFile;
            });
        }

        [NotNull]
        public ResXResourceReader GetReader()
        {
            return new ResXResourceReader(new MemoryStream(myBuffer));
        }

        /// <summary>
        /// Disposing an unused writer produces a resx with no entries. The callback sets the field
        /// directly, so State stays Clean and the designer state is left untouched.
        /// </summary>
        private void GenerateDefaultResXFile()
        {
            var writer = new JetResxWriter(new MemoryStream(), bytes => myBuffer = bytes);
            writer.Dispose();
        }
    }
}
