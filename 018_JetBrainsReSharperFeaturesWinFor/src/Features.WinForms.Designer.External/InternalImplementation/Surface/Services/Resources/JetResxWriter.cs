/*
 * Extends ResXResourceWriter so that disposing it first generates the resx content into the
 * supplied stream. It then rewinds the stream, reads all of its bytes and passes them to the
 * callback before base disposal. The stream must therefore be both seekable and readable.
 */
using System;
using System.IO;
using System.Resources;
using JetBrains.Extension;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources
{
    public class JetResxWriter : ResXResourceWriter
    {
        private readonly Action<byte[]> myOnDisposing;
        private readonly Stream myStream;

        public JetResxWriter(Stream stream, Action<byte[]> onDisposing) : base(stream)
        {
            myStream = stream;
            myOnDisposing = onDisposing;
        }

        public override void Dispose()
        {
            CommitResults();
            // The commit runs before base.Dispose, which closes the writer; reading the stream
            // afterwards would be too late.
            base.Dispose();
        }

        private void CommitResults()
        {
            Generate();
            myStream.Position = 0;
            var bytes = myStream.ReadAllBytes();
            myOnDisposing(bytes);
        }
    }
}
