/*
 * Persists three groups of records: method body hashes per module instance, keyed by
 * MetadataToken; module and method instances under generated ids; and active issues, each mapped
 * to an array of MethodInstanceIds. Each record group has its own create, get, update or remove
 * calls, and one call logs statistics for all of them.
 */
using System.Collections.Generic;
using JetBrains.Application.PersistentMap;
using JetBrains.Metadata.Access;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Dal.Storage {
  public interface IOutdaterArchiveStorage {
    Dictionary<MetadataToken, MethodBodyHash> TryGetMethodBodyHashes(ModuleInstanceId moduleInstanceId);
    void SetMethodBodyHashes(ModuleInstanceId moduleInstanceId, Dictionary<MetadataToken, MethodBodyHash> hashes);
    ModuleInstanceId CreateModuleInstance(ModuleInstance moduleInstance);
    ModuleInstance GetModuleInstance(ModuleInstanceId moduleInstanceId);
    void RemoveModuleInstance(ModuleInstanceId moduleInstanceId);
    /// <summary>
    /// The cleaning enumerator is built from a predicate over ids. It walks ModuleInstanceId and
    /// ModuleInstance pairs through the persistent map's IKeyValueEnumerator.
    /// </summary>
    IKeyValueEnumerator<ModuleInstanceId, ModuleInstance> GetModuleInstanceCleaningEnumerator(System.Func<ModuleInstanceId, bool> removeAllMatches);

    MethodInstanceId CreateMethodInstance(MethodInstance methodInstance);
    MethodInstance GetMethodInstance(MethodInstanceId methodInstanceId);
    void RemoveMethodInstance(MethodInstanceId methodInstanceId);
    void UpdateMethodInstance(MethodInstanceId methodInstanceId, MethodInstance methodInstance);
    IKeyValueEnumerator<MethodInstanceId, MethodInstance> GetMethodInstanceCleaningEnumerator(System.Func<MethodInstanceId, bool> removeAllMatches);

    /// <summary>
    /// Active issues link an IssueId to method instances. AddActiveIssue and UpdateActiveIssue both
    /// take a whole MethodInstanceId array.
    /// </summary>
    IEnumerable<KeyValuePair<IssueId, MethodInstanceId[]>> EnumerateActiveIssues();
    void RemoveActiveIssue(IssueId issueId);
    void AddActiveIssue(IssueId issueId, MethodInstanceId[] methodInstanceIds);
    void UpdateActiveIssue(IssueId issueId, MethodInstanceId[] methodInstanceIds);

    void LogStatistics();
  }
}
