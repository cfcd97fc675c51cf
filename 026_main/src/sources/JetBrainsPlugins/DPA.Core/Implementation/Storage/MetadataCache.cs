/*
 * Persists and loads method and sequence-point metadata, keeping one in-memory model per stored ID
 * in five ChunkHashMaps. Each entity has a Persist, Get and Load path: Persist writes strings
 * first, then dependent entities, then the entity row, while Get serves from the cache or falls
 * back to Load, which rebuilds the model from its row and resolves nested IDs through the other
 * Get methods. Documents, modules and method name parts are private and reached only through
 * methods and sequence points.
 */
using System;
using DPA.Plugin.Dal.Storage;
using JetBrains.Common.Util;
using JetBrains.Util.DataStructures;
using JetBrains.Annotations;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Implementation.Inspector.Inspections
{
  [UsedImplicitly]
  public class MetadataCache : IMetadataCache
  {
    [NotNull] private readonly IMetadataStorage myMetadataStorage;
    [NotNull] private readonly IStringStorage myStringStorage;

    /// <summary>
    /// Filled by both the Persist and the Load paths; once an ID is present, later Get calls, and
    /// Persist calls that reach storage, return that stored instance.
    /// </summary>
    private readonly ChunkHashMap<DocumentId, Document> myDocumentCache = new ChunkHashMap<DocumentId, Document>();
    private readonly ChunkHashMap<ModuleId, Module> myModuleCache = new ChunkHashMap<ModuleId, Module>();
    private readonly ChunkHashMap<MethodNamePartsId, MethodNameParts> myMethodNamePartsCache = new ChunkHashMap<MethodNamePartsId, MethodNameParts>();
    private readonly ChunkHashMap<MethodId, Method> myMethodCache = new ChunkHashMap<MethodId, Method>();
    private readonly ChunkHashMap<SequencePointId, SequencePoint> mySequencePointCache = new ChunkHashMap<SequencePointId, SequencePoint>();

    public MetadataCache([NotNull] IMetadataStorage metadataStorage, [NotNull] IStringStorage stringStorage)
    {
      myMetadataStorage = metadataStorage;
      myStringStorage = stringStorage ?? throw new ArgumentNullException(nameof(stringStorage));
    }

    /// <summary>
    /// Cache-aside lookup: on a miss it calls load and caches the result; if load throws, nothing
    /// is added, so the next call for that ID tries again.
    /// </summary>
    private static TModel Get<TId, TModel>(TId id, ChunkHashMap<TId, TModel> map, Func<TId, TModel> load) where TModel : class
    {
      if (map.TryGetValue(id, out var result))
        return result;

      result = load(id);
      map.Add(id, result);
      return result;
    }

    #region Document

    private Document PersistDocument([NotNull] Document model)
    {
      // A model with a non-empty ID is treated as already stored and returned as given, without
      // writing or caching anything.
      if (!model.Id.IsEmpty)
        return model;

      var urlPersisted = myStringStorage.PersistString(model.Url);

      var documentDal = new Dal.Document(urlPersisted.Id, model.ChecksumAlgorithmId, model.Checksum);

      var documentId = myMetadataStorage.Documents.Persist(documentDal);

      // If the cache already holds a Document under the returned ID, that instance is returned and
      // no new model is built, keeping one model per ID.
      if (myDocumentCache.TryGetValue(documentId, out var result))
        return result;

      // The rebuilt model takes the string value returned by PersistString rather than the
      // caller's original Url.
      model = new Document(documentId, urlPersisted.Value, model.ChecksumAlgorithmId, model.Checksum);

      myDocumentCache.Add(model.Id, model);
      return model;
    }

    private Document GetDocument(DocumentId id)
    {
      return Get(id, myDocumentCache, LoadDocument);
    }

    private Document LoadDocument(DocumentId documentId)
    {
      var documentDal = myMetadataStorage.Documents.Load(documentId);

      // The stored row holds only the URL's string ID, resolved here through string storage.
      return new Document(documentId, myStringStorage.LoadString(documentDal.Url), documentDal.ChecksumAlgorithmId, documentDal.Checksum);
    }

    #endregion

    #region Module

    private Module PersistModule([NotNull] Module model)
    {
      if (!model.Id.IsEmpty)
        return model;

      var namePersisted = myStringStorage.PersistString(model.Name);

      var moduleDal = new Dal.Module(namePersisted.Id);

      var moduleId = myMetadataStorage.Modules.Persist(moduleDal);

      if (myModuleCache.TryGetValue(moduleId, out var result))
        return result;

      model = new Module(moduleId, namePersisted.Value);

      myModuleCache.Add(model.Id, model);
      return model;
    }

    private Module GetModule(ModuleId id)
    {
      return Get(id, myModuleCache, LoadModule);
    }

    private Module LoadModule(ModuleId moduleId)
    {
      var moduleDal = myMetadataStorage.Modules.Load(moduleId);

      return new Module(moduleId, myStringStorage.LoadString(moduleDal.NameId));
    }

    #endregion

    #region MethodNameParts

    private MethodNameParts PersistMethodNameParts([NotNull] MethodNameParts model)
    {
      if (!model.Id.IsEmpty)
        return model;

      // Each of the three strings is persisted on its own and the row stores only their IDs; the
      // EtwSignature ID is read back from the Signature field in LoadMethodNameParts.
      var namespaceAndTypePersisted = myStringStorage.PersistString(model.NamespaceAndType);
      var namePersisted = myStringStorage.PersistString(model.Name);
      var etwSignaturePersisted = myStringStorage.PersistString(model.EtwSignature);

      var methodNamePartsDal = new Dal.MethodNameParts(namespaceAndTypePersisted.Id, namePersisted.Id, etwSignaturePersisted.Id);

      var methodNamePartsId = myMetadataStorage.MethodNameParts.Persist(methodNamePartsDal);

      if (myMethodNamePartsCache.TryGetValue(methodNamePartsId, out var result))
        return result;

      model = new MethodNameParts(methodNamePartsId, namespaceAndTypePersisted.Value, namePersisted.Value, etwSignaturePersisted.Value);

      myMethodNamePartsCache.Add(model.Id, model);
      return model;
    }

    private MethodNameParts GetMethodNameParts(MethodNamePartsId id)
    {
      return Get(id, myMethodNamePartsCache, LoadMethodNameParts);
    }

    private MethodNameParts LoadMethodNameParts(MethodNamePartsId methodNamePartsId)
    {
      var methodNamePartsDal = myMetadataStorage.MethodNameParts.Load(methodNamePartsId);

      return new MethodNameParts(methodNamePartsId,
        myStringStorage.LoadString(methodNamePartsDal.NamespaceAndType), 
        myStringStorage.LoadString(methodNamePartsDal.Name),
        myStringStorage.LoadString(methodNamePartsDal.Signature));
    }

    #endregion

    #region Method

    public Method PersistMethod([NotNull] Method model)
    {
      if (!model.Id.IsEmpty)
        return model;

      // Module and name parts go first because the method row needs their IDs; each returns early
      // if already stored.
      var modulePersisted = PersistModule(model.Module);
      var methodNamePartsPersisted = PersistMethodNameParts(model.NameParts);

      var methodDal = new Dal.Method(methodNamePartsPersisted.Id, modulePersisted.Id);

      var methodId = myMetadataStorage.Methods.Persist(methodDal);

      if (myMethodCache.TryGetValue(methodId, out var result))
        return result;

      // The new Method references the persisted module and name-parts instances, which may be
      // cached ones rather than the caller's.
      model = new Method(methodId, modulePersisted, methodNamePartsPersisted);

      myMethodCache.Add(model.Id, model);
      return model;
    }

    public Method GetMethod(MethodId id)
    {
      return Get(id, myMethodCache, LoadMethod);
    }

    private Method LoadMethod(MethodId methodId)
    {
      var methodDal = myMetadataStorage.Methods.Load(methodId);

      // Nested module and name parts go through the cache, so methods sharing a module ID share
      // one Module instance.
      return new Method(methodId, GetModule(methodDal.ModuleId), GetMethodNameParts(methodDal.NamePartsId));
    }

    #endregion

    #region SequencePoint

    public SequencePoint PersistSequencePoint([NotNull] SequencePoint model)
    {
      if (!model.Id.IsEmpty)
        return model;

      // The document is persisted first for the same reason: the sequence-point row stores its ID.
      var documentPersisted = PersistDocument(model.Document);

      var sequencePointDal = new Dal.SequencePoint(model.DocumentPosition, documentPersisted.Id);

      var sequencePointId = myMetadataStorage.SequencePoints.Persist(sequencePointDal);

      if (mySequencePointCache.TryGetValue(sequencePointId, out var result))
        return result;

      model = new SequencePoint(sequencePointId, model.DocumentPosition, documentPersisted);

      mySequencePointCache.Add(model.Id, model);
      return model;
    }

    public SequencePoint GetSequencePoint(SequencePointId id)
    {
      return Get(id, mySequencePointCache, LoadSequencePoint);
    }

    private SequencePoint LoadSequencePoint(SequencePointId sequencePointId)
    {
      var sequencePointDal = myMetadataStorage.SequencePoints.Load(sequencePointId);

      // DocumentPosition is copied as stored; only the document is resolved by ID through the
      // cache.
      return new SequencePoint(sequencePointId, sequencePointDal.DocumentPosition, GetDocument(sequencePointDal.DocumentId));
    }

    #endregion
  }
}
