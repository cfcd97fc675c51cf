/*
 * Unpacks a zip archive stored in the launcher's resources into a per-product cache folder under
 * TEMP, but only when the command line asks for it. ExpandIfNeeded finds the resource and the
 * folder. ExpandIfNeeded_UpdateFiles then indexes the files already on disk, decodes each entry
 * name with ParseEncodedFileName, and queues an ExpandActivity only for entries whose size or
 * timestamp differ. ExpandIfNeeded_ExecuteActivities runs that queue in parallel, posts progress
 * to the splash window and folds all failures into one exception. The cache folder's own
 * last-write time is the shared marker: each written file gets that same time, so a later run can
 * recognise it and skip it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using JetBrains.Util;
using JetBrains.Launcher.Msil.BorrowFromShell;
namespace JetBrains.Launcher.Msil;

internal static class Expander
{
    /// <summary>
    /// Folder name placed between the versioned product folder and the identity folder; see
    /// GetContentFolderPath.
    /// </summary>
    static readonly string CONTENT_FOLDER_CACHE_NAME = "ProductContentCache";

    /// <summary>
    /// Returns a default ExpandResult, with both fields null, when the switch is absent or the
    /// resource is missing. It throws if the cache folder can't be created. Otherwise it reports
    /// update failures through Error instead of throwing, and sets ExpandedIntoDirectory either
    /// way.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ExpandResult ExpandIfNeeded(CEnvironment env)
    {
        if (!env.CommandLine.ContainsKey(LauncherCommandLine.Namespace.Launcher, LauncherCommandLine.Name.ExpandProductContent))
            return default;

        // Disposed when the method returns, which is after every activity that reads the archive
        // has finished.
        using var res = TryGetProductContentResource(env);
        if (res is null)
        {
            env.Message.ShowError(
                "Could not complete the product installation on the first run: " +
                "were instructed to expand the product content files, but the pack is missing from the resources. " +
                "The application might not run correctly.", "Loading", null);
            return default;
        }

        DirectoryInfo diContentFolder;
        try
        {
            // Create does nothing if the folder already exists, so repeated runs reuse the same
            // cache.
            diContentFolder = GetContentFolderPath(env);
            diContentFolder.Create();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $@"The directory for storing the packed files is not available. {ExceptionRenderer.RenderException(ex, null).Message}",
                ex);
        }

        var result = new ExpandResult { ExpandedIntoDirectory = diContentFolder };
        try
        {
            ExpandIfNeeded_UpdateFiles(env, diContentFolder, res);
            return result;
        }
        catch (Exception ex)
        {
            result.Error = ex;
        }

        return result;
    }

    /// <summary>
    /// Runs each activity once across worker threads. If any activity returned text or threw, it
    /// throws one InvalidOperationException listing the errors; a null or whitespace result counts
    /// as success.
    /// </summary>
    static void ExpandIfNeeded_ExecuteActivities(List<ExpandActivity> activities, CEnvironment env)
    {
        unsafe
        {
            var hwndSplash = env.TryGetSplashHwnd();
            int nActivitiesDone = 0;

            // Posts progress scaled to 0..65535: with 3 of 12 activities done it sends 65535 * 3 /
            // 12 = 16383. The long cast keeps the product from overflowing int. Nothing is posted
            // when there is no splash window.
            void FireProgress()
            {
                if (hwndSplash != null)
                {
                    User32Dll.PostMessageW(hwndSplash, CEnvironment.NativeLauncherExternalContext.WM_SET_EXPAND_PROGRESS_POS,
                        (IntPtr)((long)ushort.MaxValue * nActivitiesDone / activities.Count), IntPtr.Zero);
                }
            }

            FireProgress();
            string[] errors =
            [
                ..Partitioner.Create(activities, true).AsParallel().Select(
                        activity =>
                        {
                            string eoutput;
                            try
                            {
                                eoutput = activity.Execute();
                            }
                            catch (Exception ex)
                            {
                                eoutput = ExceptionRenderer.RenderException(ex, null).Message;
                            }

                            // Interlocked because many workers count at once.
                            Interlocked.Increment(ref nActivitiesDone);
                            FireProgress();
                            return eoutput;
                        })
                    .Where(err => !string.IsNullOrWhiteSpace(err))
            ];

            // Sets the count to the total so the last report shows the full 65535, whatever order
            // the parallel posts arrived in.
            nActivitiesDone = activities.Count;
            FireProgress();

            if (errors.Length > 0)
            {
                const int nVisibleErrors = 3;
                // Sorting makes the three shown errors independent of which thread finished first.
                // For example, with 5 errors the first 3 are joined by line separators and "… (2
                // more errors) …" follows.
                string strErrors = errors.OrderBy(o => o, StringComparer.InvariantCultureIgnoreCase).Take(nVisibleErrors)
                    .Aggregate((was, next) => $"{was}{env.Message.LineSeparator}{next}");
                string strMore = errors.Length > nVisibleErrors
                    ? $"{env.Message.LineSeparator}… ({errors.Length - nVisibleErrors:N0} more errors) …"
                    : "";
                throw new InvalidOperationException(
                    $"These product files could not be installed:{env.Message.LineSeparator}" +
                    $"{strErrors}{strMore}");
            }
        }
    }

    /// <summary>
    /// Order matters here. Existing files are indexed and the folder's time is read before anything
    /// is written. All activities run before the ZipFile is disposed, because their delegates read
    /// entries from it.
    /// </summary>
    static void ExpandIfNeeded_UpdateFiles(CEnvironment env, DirectoryInfo diContentFolder, Stream res)
    {
        IDictionary<string, LengthAndStamp> mapFileProps =
            new Dictionary<string, LengthAndStamp>(StringComparer.InvariantCultureIgnoreCase);
        // Trailing separators are trimmed so the strip below yields a relative key: base
        // C:\T\Cache and file C:\T\Cache\lib\a.dll give lib\a.dll.
        var sBaseDir = diContentFolder.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        foreach (var fileinfo in diContentFolder.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            string sFile = fileinfo.FullName;
            // A file outside the base prefix can't be keyed, so it is reported and left out of the
            // index; any entry targeting it is then treated as missing.
            if (!sFile.StartsWith(sBaseDir, StringComparison.InvariantCultureIgnoreCase))
            {
                env.Message.ShowError(
                    $"The file path “{sFile}” under the directory “{sBaseDir}” does not start with its name.", "Loading", null);
                continue;
            }

            mapFileProps[sFile.Remove(0, sBaseDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)] =
                new LengthAndStamp { Length = fileinfo.Length, Stamp = fileinfo.LastWriteTimeUtc };
        }

        // Every file written by this run receives this time, and it is put back on the folder
        // afterwards because adding files can change the folder's time.
        var stampExpected = diContentFolder.LastWriteTimeUtc;
        using var zipfile = new ZipFile(res);
        var vActivities = new List<ExpandActivity>();
        // Tracks target names already claimed, compared case-insensitively like the disk index.
        HashSet<string> hashUsedFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        foreach (ZipEntry zentry in zipfile)
        {
            if (!zentry.IsFile)
                continue;

            // Entries whose decoded flags lack SaveFile aren't written. ExpandNuget entries get an
            // activity that throws NotSupportedException, which surfaces as one of the reported
            // errors.
            NameAndFlags nf = ParseEncodedFileName(zentry.Name, env);
            if ((nf.ExpansionFlags & ExpansionFlags.SaveFile) != 0)
                ExpandIfNeeded_UpdateFiles_SaveFile(zentry, zipfile, diContentFolder, nf.Name, hashUsedFiles, mapFileProps, stampExpected, vActivities, env);

            if ((nf.ExpansionFlags & ExpansionFlags.ExpandNuget) != 0)
            {
                vActivities.Add(
                    new ExpandActivity
                    {
                        Execute = delegate { throw new NotSupportedException("Nuget package expansion relies on detailed Nuget operations logic for a correct implementation, and is not supported in this runtime."); }
                    });
            }
        }

        // With nothing queued, the folder's time isn't touched. If an activity fails,
        // ExecuteActivities throws before the restore, so the folder keeps whatever time the
        // writes gave it. If that time differs, the next run's stamp matches no file and each one
        // is rechecked.
        if (vActivities.Any())
        {
            ExpandIfNeeded_ExecuteActivities(vActivities, env);
            diContentFolder.LastWriteTimeUtc = stampExpected;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void ExpandIfNeeded_UpdateFiles_SaveFile(ZipEntry zentry, ZipFile zipfile, DirectoryInfo diBase, string sFileRel, HashSet<string> hashUsedFiles,
        IDictionary<string, LengthAndStamp> mapFileProps, DateTime stampExpected, List<ExpandActivity> activities, CEnvironment env)
    {
        // The first entry mapped to a name wins; later duplicates are reported and skipped.
        if (!hashUsedFiles.Add(sFileRel))
        {
            env.Message.ShowError(
                $"Error expanding the product content pack. The file name “{sFileRel}” is targeted by more than one product content file.", "Loading", null);
            return;
        }

        // Fast path: the same length plus a stamp equal to the folder's time means an earlier run
        // wrote this file, so no activity is queued. Contents are not compared here.
        if (mapFileProps.TryGetValue(sFileRel, out var info) && info.Length == zentry.Size && info.Stamp == stampExpected)
            return;

        ExpandIfNeeded_UpdateFiles_SaveFile_Cold(zentry, zipfile, diBase, sFileRel, stampExpected, activities);
    }

    /// <summary>
    /// Queues the write as an activity instead of doing it now. The delegate captures zentry and
    /// zipfile, which must still be open when ExecuteActivities runs it. It returns null on success
    /// or a message naming the file.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void ExpandIfNeeded_UpdateFiles_SaveFile_Cold(ZipEntry zentry, ZipFile zipfile, DirectoryInfo diBase, string sFileRel, DateTime stampExpected, List<ExpandActivity> activities)
    {
        activities.Add(
            new ExpandActivity
            {
                Execute = delegate
                {
                    try
                    {
                        var fileinfo = new FileInfo(Path.Combine(diBase.FullName, sFileRel));
                        fileinfo.Directory?.Create();
                        bool isValid = false;
                        try
                        {
                            // A file of the same length is compared byte for byte with the packed
                            // entry; if they match, only the timestamp is refreshed below. Any
                            // error during the check falls through to extraction.
                            if (fileinfo.Exists && fileinfo.Length == zentry.Size)
                            {
                                using (Stream existing = fileinfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                using (Stream packed = zipfile.GetInputStream(zentry))
                                    isValid = StreamEx.StreamEquals(existing, packed, 16384u);
                            }
                        }
                        catch
                        {
                            // Ignore any errors and just extract the file
                        }

                        // The first attempt overwrites in place, since FileMode.Create truncates.
                        // A failure such as a locked file is swallowed so the fallback can run.
                        if (!isValid)
                        {
                            try
                            {
                                Extract();
                                isValid = true;
                            }
                            catch
                            {
                                // Ignore any errors
                            }
                        }

                        // Fallback: the existing file is moved aside with DoMoveAside, then
                        // extraction is tried again. A failure here reaches the outer catch and
                        // becomes this activity's error text.
                        if (!isValid)
                        {
                            FileSystemPathEx.DoMoveAside(fileinfo);
                            Extract();
                        }

                        // Stamping the file with the folder's captured time is what lets the fast
                        // path in ExpandIfNeeded_UpdateFiles_SaveFile skip it on the next run.
                        fileinfo.LastWriteTimeUtc = stampExpected;
                        return null;

                        void Extract()
                        {
                            using (Stream dest = fileinfo.Open(FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                            using (Stream source = zipfile.GetInputStream(zentry))
                                source.CopyTo(dest);
                        }
                    }
                    catch (Exception ex)
                    {
                        return $"Product content file “{sFileRel}” could not be installed. {ExceptionRenderer.RenderException(ex, null).Message}";
                    }
                }
            });
    }

    /// <summary>
    /// Builds the path
    /// TEMP\company\product\v&lt;major.minor&gt;\ProductContentCache\&lt;identity&gt;; version
    /// 1.2.3, for example, gives v1.2. Nothing is created here.
    /// </summary>
    static DirectoryInfo GetContentFolderPath(CEnvironment env)
    {
        var tempFolder = Path.GetTempPath();
        if (string.IsNullOrEmpty(tempFolder))
        {
            throw new InvalidOperationException("Could not get the TEMP folder path.");
        }

        var identity = new byte[8];
        // The ?. skips the read when the resource is absent, and the returned byte count is
        // discarded.
        _ = env.ResourceValues.TryGetResourceStream(ResourceValues.ResourceIdentifier.IDR_IDENTITY)?.Read(identity, 0, identity.Length);
        // BitConverter gives dash-separated pairs such as "0A-1B-…"; removing the dashes leaves 16
        // hex digits.
        var identityString = BitConverter.ToString(identity).Replace("-", "");

        return new DirectoryInfo(
            Path.Combine(
                Path.Combine(
                    Path.Combine(
                        Path.Combine(
                            Path.Combine(tempFolder, env.GetStuffedCompanyName()), env.GetStuffedProductName()),
                        $"v{env.GetStuffedProductVersion().ToString(2)}"),
                    CONTENT_FOLDER_CACHE_NAME),
                identityString));
    }

    /// <summary>
    /// Decodes an entry name into its target path and flags, after turning '/' into '\'. Names
    /// without the marker are saved as they are. "a.(PCFAction).dll" becomes "a.dll" with SaveFile,
    /// and "a.(PCFAction SaveFile ExpandNuget).nupkg" becomes "a.nupkg" with both flags. A marker
    /// with no closing ")." leaves the name unchanged with no flags, so the entry is neither saved
    /// nor expanded.
    /// </summary>
    static NameAndFlags ParseEncodedFileName(string wsPathName, CEnvironment env)
    {
        wsPathName = wsPathName.Replace('/', '\\');

        const string sActionIndicator = ".(PCFAction";
        int idxStart = wsPathName.IndexOf(sActionIndicator, StringComparison.Ordinal);
        if (idxStart < 0)
            return new NameAndFlags { Name = wsPathName, ExpansionFlags = ExpansionFlags.SaveFile };

        const string sActionIndicator2 = ".(PCFAction).";
        int idxStrip = wsPathName.IndexOf(sActionIndicator2, StringComparison.Ordinal);
        if (idxStrip >= 0)
        {
            // Removes 12 of the 13 marker characters, keeping the final dot so the extension
            // survives.
            string sStripped = wsPathName.Remove(idxStrip, sActionIndicator2.Length - 1);
            return new NameAndFlags { Name = sStripped, ExpansionFlags = ExpansionFlags.SaveFile };
        }

        int idxFileName = wsPathName.IndexOf(").", idxStart, StringComparison.Ordinal);
        if (idxFileName < 0)
            return new NameAndFlags { Name = wsPathName };

        string sFlags = wsPathName.Substring(idxStart + sActionIndicator.Length, idxFileName - (idxStart + sActionIndicator.Length));
        ExpansionFlags eFlags = default;
        // Flags are space-separated, and empty terms from leading or repeated spaces are skipped.
        // Matching is case-sensitive; unknown names are reported and dropped while the rest still
        // apply.
        var vTerms = sFlags.Split(' ');
        foreach (var s in vTerms)
        {
            if (s.Length == 0)
                continue;

            if (!Enum.TryParse(s, false, out ExpansionFlags f))
                env.Message.ShowError($"Cannot parse the PCFAction encoded file name “{wsPathName}”. Unknown flag value “{s}”.", "Loading", null);
            else
                eFlags |= f;
        }

        // Removes everything from the marker's dot through the closing parenthesis, keeping the
        // dot before the extension.
        string sClearName = wsPathName.Remove(idxStart, idxFileName + 1 - idxStart);
        return new NameAndFlags { Name = sClearName, ExpansionFlags = eFlags };
    }

    static Stream TryGetProductContentResource(CEnvironment env)
    {
        return env.ResourceValues.TryGetResourceStream(ResourceValues.ResourceIdentifier.IDR_PRODUCT_CONTENT);
    }

    /// <summary>
    /// One queued unit of work for ExpandIfNeeded_ExecuteActivities; Execute returns null or
    /// whitespace on success, or error text otherwise.
    /// </summary>
    private struct ExpandActivity
    {
        internal delegate string ExpandActivityDelegate();
        public ExpandActivityDelegate Execute;
    }

    /// <summary>A return value from <see cref="ExpandIfNeeded"/>.</summary>
    public struct ExpandResult
    {
        /// <summary>
        /// Null on success; otherwise holds the failure from updating the files, and
        /// ExpandedIntoDirectory is still set.
        /// </summary>
        public Exception Error;
        /// <summary>
        /// Null when the command-line switch is absent or the resource is missing.
        /// </summary>
        public DirectoryInfo ExpandedIntoDirectory;
    }

    [Flags]
    private enum ExpansionFlags
    {
        /// <summary>
        /// Write the entry to its decoded path.
        /// </summary>
        SaveFile = 1 << 0,
        /// <summary>
        /// Queues an activity that fails with NotSupportedException.
        /// </summary>
        ExpandNuget = 1 << 1,
        Gallery = 1 << 2
    }

    /// <summary>
    /// Length and last-write time of a file already in the cache, keyed by its relative path.
    /// </summary>
    struct LengthAndStamp
    {
        public long Length;
        public DateTime Stamp;
    }

    /// <summary>
    /// A decoded entry: the relative target path with the marker removed, and the flags parsed from
    /// it.
    /// </summary>
    private struct NameAndFlags
    {
        public ExpansionFlags ExpansionFlags;
        public string Name;
    }
}
