/*
 * Converts between the protocol's FilePath and FileSystemPath or RelativePath. The boolean passed
 * to FilePath records whether the path is relative. TryGetRelativePath returns null for a path
 * that is already relative; otherwise it parses the path and makes it relative to the given base.
 */
using JetBrains.ReSharper.Features.WinForms.Designer.Protocol.Model;
using JetBrains.Util;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services
{
    public static class FilePathExtensions
    {
        public static FileSystemPath ToFileSystemPath(this FilePath path)
        {
            return FileSystemPath.Parse(path.Path, default(FileSystemPathInternStrategy));
        }

        public static RelativePath TryGetRelativePath(this FilePath path, FileSystemPath relativeTo)
        {
            // A relative path has no absolute form to measure from, so null is returned.
            if (path.IsRelative)
                return null;

            var relativePath = FileSystemPath.Parse(path.Path, default(FileSystemPathInternStrategy));

            return relativePath.MakeRelativeTo(relativeTo);
        }

        public static FilePath ToFilePath(this FileSystemPath path)
        {
            return new FilePath(path.FullPath, false);
        }

        public static FilePath ToFilePath(this RelativePath path)
        {
            return new FilePath(path.FullPath, true);
        }
    }
}
