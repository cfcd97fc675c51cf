/*
 * Loads a module's IL metadata once, when the object is built, and indexes every method definition
 * by its declaring type's full name and its method name, so callers can later get content hashes
 * for all overloads of a named method. The constructor opens a metadata reader and a separate read
 * stream over the PE file, and feeds both into a method-body hash calculator. On a bad path or any
 * load failure the instance stays usable but empty: IsImageBodyLoaded is false and MVID is
 * Guid.Empty. GetMethodsHashes looks up tokens in the index and hashes each one through
 * CalculateHash, and Dispose releases the reader and the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DPA.Plugin.Dal;
using DPA.Plugin.Implementation;
using DPA.Plugin.Util;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Access.ILReader;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.PE;
using JetBrains.Util;
using JetBrains.Util.Logging;
using DPA.Plugin.Implementation.ActualIssuesService;
using MethodBodyHashesCalculator = JetBrains.Common.Util.Metadata.LowLevelMetadata.Hashes.MethodBodyHashesCalculator;
using LowLevelMetadataWithoutCache = JetBrains.Common.Util.Metadata.LowLevelMetadata.LowLevelMetadataWithoutCache;


namespace DPA.Plugin.Metadata
{
  public class ModuleMetadata : IModuleMetadata, IDisposable
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<ModuleMetadata>();

    [CanBeNull] private readonly IMetadataAccess myMetadataAccess;

    private readonly LowLevelMetadataWithoutCache myLowLevelMetadata;
    private readonly FileStream myPeFile;
    private readonly MethodBodyHashesCalculator myMethodBodyHashesCalculator;

    public FileSystemPath ModulePath { get; }
    public Guid MVID { get; }

    private readonly Dictionary<TypeFqnAndMethodName, List<MetadataToken>> myMetadataMethodsByName =
      new Dictionary<TypeFqnAndMethodName, List<MetadataToken>>();

    public ModuleMetadata([NotNull] FileSystemPath moduleIlPath)
    {
      ModulePath = moduleIlPath ?? throw new ArgumentNullException(nameof(moduleIlPath));

      // A relative or missing path yields an empty instance instead of an exception, so callers
      // check IsImageBodyLoaded rather than catching.
      if (!moduleIlPath.IsAbsolute || !moduleIlPath.ExistsFile)
      {
        myMetadataAccess = null;
        myLowLevelMetadata = null;
        myPeFile = null;
        MVID = Guid.Empty;
        return;
      }

      // Captured before any reading so it can be compared after loading; a different timestamp
      // afterwards means the metadata and the PE bytes may have come from different file contents.
      DateTime modificationDate = moduleIlPath.FileModificationTimeUtc;

      try
      {
        myMetadataAccess = ILReaderMetadataProvider.Instance.GetFromFile(moduleIlPath, null);
        myLowLevelMetadata = new LowLevelMetadataWithoutCache(myMetadataAccess);
        
        // FileShare.ReadWrite lets other processes keep the file open for reading or writing while
        // this stream is held, which lasts until Dispose.
        myPeFile = new FileStream(moduleIlPath.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        myMethodBodyHashesCalculator =
          new MethodBodyHashesCalculator(myLowLevelMetadata,
            new PEFile(new StreamBinaryReader(myPeFile)));

        MVID = myLowLevelMetadata.Mvid;
        
        DateTime newModificationDate = moduleIlPath.FileModificationTimeUtc;
        if (newModificationDate != modificationDate)
        {
          ILReaderMetadataProvider.Instance.DisposeMetadataAccess(myMetadataAccess);
          throw new ApplicationException("file was modified while reading");
        }

        // Overloads share one key, so each key maps to a list; for example, two Foo overloads in
        // type N.T both land under (N.T, Foo).
        foreach (MetadataToken methodToken in myLowLevelMetadata.MethodDefs)
        {
          MethodProperties method =
            myLowLevelMetadata.GetMethodProperties(methodToken);
          TypeDefProperties containingTypeDef =
            myLowLevelMetadata.GetTypeDefProperties(method.DeclaringType);

          TypeFqnAndMethodName key = new TypeFqnAndMethodName(containingTypeDef.FullName, method.Name);
          if (!myMetadataMethodsByName.TryGetValue(key, out List<MetadataToken> methodTokens))
          {
            methodTokens = new List<MetadataToken>();
            myMetadataMethodsByName.Add(key, methodTokens);
          }

          methodTokens.Add(methodToken.Value);
        }
      }
      catch (Exception e)
      {
        // Any failure, including the modification check above, resets the object to the same empty
        // state as an invalid path and is logged as a warning rather than rethrown.
        myPeFile?.Dispose();
        myMetadataAccess = null;
        myLowLevelMetadata = null;
        myPeFile = null;
        MVID = Guid.Empty;
        ourLogger.Warn(e, ExceptionOrigin.OuterWorld, $"Can't load module metadata {moduleIlPath}");
      }
    }

    /// <summary>
    /// Starts from the method body hash and folds in the hashes of the method name and the
    /// declaring type's full name, so identical bodies in differently named methods or types give
    /// different results. Any exception yields null instead of a hash.
    /// </summary>
    public MethodBodyHash? CalculateHash(MetadataToken methodToken)
    {
      try
      {
        MethodProperties method = myLowLevelMetadata.GetMethodProperties(methodToken);
        TypeDefProperties typeDef = myLowLevelMetadata.GetTypeDefProperties(method.DeclaringType);

        var hash = myMethodBodyHashesCalculator.CalculateMethodBodyHash(methodToken);
        hash = hash.AddHash(method.Name.ComputeStringHash());
        hash = hash.AddHash(typeDef.FullName.ComputeStringHash());
        
        return new MethodBodyHash(hash);
      }
      catch 
      {
        return null;
      }
    }
    
    /// <summary>
    /// Throws when no metadata was loaded. An unknown name gives an empty list, and methods whose
    /// hash fails are left out, so the result can be shorter than the number of overloads.
    /// </summary>
    public List<KeyValuePair<MetadataToken, MethodBodyHash>> GetMethodsHashes(TypeFqnAndMethodName typeFqnAndMethodName)
    {
      if (!IsImageBodyLoaded)
      {
        throw new ApplicationException($"Method body is not loaded");
      }

      if (!myMetadataMethodsByName.TryGetValue(typeFqnAndMethodName, out List<MetadataToken> tokens))
        return new List<KeyValuePair<MetadataToken, MethodBodyHash>>();
      
      List<KeyValuePair<MetadataToken, MethodBodyHash>> methodsHashesAndTypes = new List<KeyValuePair<MetadataToken, MethodBodyHash>>();

      foreach (MetadataToken methodToken in tokens)
      {
        var hash = CalculateHash(methodToken);

        if (hash.HasValue)
        {
          methodsHashesAndTypes.Add(new KeyValuePair<MetadataToken, MethodBodyHash>(methodToken, hash.Value));
        }
      }

      return methodsHashesAndTypes;
    }

    public bool IsImageBodyLoaded => myMetadataAccess != null;
    
    /// <summary>
    /// Each release is skipped when its field is null, so this also works on an instance that never
    /// loaded.
    /// </summary>
    public void Dispose()
    {
      if (myMetadataAccess != null) 
        ILReaderMetadataProvider.Instance.DisposeMetadataAccess(myMetadataAccess);

      myPeFile?.Dispose();
    }
  }
}
