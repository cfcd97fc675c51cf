/*
 * Keeps monitored processes in a parent/child tree indexed by process id, built from start and
 * stop events that can arrive out of order. OnProcessStart puts in a placeholder node for a parent
 * it has not seen. It then either fills in an existing entry for the id or replaces it.
 * OnProcessStop ends a node's lifetime but drops the node only once no descendant is alive, and it
 * then climbs upward, dropping parents that are dead and have no live descendants. The dictionary
 * holds at most one node per id, but a node taken out of it can stay linked in its parent's
 * Children list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.EtwStreamingDal;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation
{
    public class ProcessTree
    {
        private static readonly ILogger ourLogger = Logger.GetLogger<ProcessTree>();

        /// <summary>
        /// Registers a parentless placeholder for an id with no real creation time or image name;
        /// Dictionary.Add throws if the id is already registered.
        /// </summary>
        [NotNull] public MonitoringProcessInfo CreateProcessStub(int processId)
        {
            return CreateProcessStubNode(processId).Process;
        }

        [NotNull]
        private ProcessNode CreateProcessStubNode(int processId)
        {
            // DateTime.MinValue and an empty name mark the stub until OnProcessStart fills them
            // in.
            var stub = new ProcessNode(processId, DateTime.MinValue, string.Empty, null);
            myProcessTree.Add(processId, stub);
            return stub;
        }

        [CanBeNull]
        public MonitoringProcessInfo GetProcess(int processId)
        {
            // Unknown ids give null rather than a stub, so a lookup never adds an entry.
            if (!myProcessTree.TryGetValue(processId, out var processNode))
            {
                return null;
            }

            return processNode.Process;
        }

        /// <summary>
        /// Example: a start for 11 with parent 10 makes a stub for 10; a later start for 10 with
        /// parent 4 fills in the stub's name and time and links it under 4, keeping the same
        /// MonitoringProcessInfo and lifetime.
        /// </summary>
        [NotNull]
        public MonitoringProcessInfo OnProcessStart([NotNull] int processId, [NotNull] DateTime creationTime, [NotNull] string imageName, [NotNull] int parentProcessId)
        {
            // The parent is resolved first so that every node created below can be attached to it.
            if (!myProcessTree.TryGetValue(parentProcessId, out var parentProcessNode))
            {
                ourLogger.Trace("no parent process found, create");
                parentProcessNode = CreateProcessStubNode(parentProcessId);
            }

            if (myProcessTree.TryGetValue(processId, out var processNode))
            {
                // The entry is updated in place when it has no parent yet or already has this
                // parent; only a different recorded parent causes a replacement.
                if (processNode.Parent == null || processNode.Parent.Process.ProcessId == parentProcessId)
                {
                    // Another of already registered processes has been launched by process with id processId
                    // Process was probably created after stop event for already registered process appeared
                    ourLogger.Trace("Ahead process found");
                    processNode.Process.ImageName = imageName;
                    processNode.Process.CreationTime = creationTime;
                    if (processNode.Parent == null)
                    {
                        processNode.Parent = parentProcessNode;
                        parentProcessNode.Children.Add(processNode);
                    }
                }
                else
                {
                    ourLogger.Trace("Another process found, child of {0}, replace", processNode.Parent.Process.ProcessId);
                    // Only the index entry goes; the old node stays in its former parent's
                    // Children, and RemoveProcess later checks node identity for this reason.
                    myProcessTree.Remove(processId);
                    processNode = CreateProcessNode(processId, creationTime, imageName,
                        parentProcessNode);
                }
            }
            else
            {
                ourLogger.Trace("No process found, register");
                processNode = CreateProcessNode(processId, creationTime, imageName, parentProcessNode);
            }

            return processNode.Process;
        }

        [NotNull]
        private ProcessNode CreateProcessNode([NotNull] int processId, [NotNull] DateTime creationTime,
            [NotNull] string imageName, [NotNull] ProcessNode parentProcessNode)
        {
            // Add throws on a duplicate id, so callers remove any existing entry before calling
            // this.
            var processNode = new ProcessNode(processId, creationTime, imageName, parentProcessNode);
            myProcessTree.Add(processId, processNode);
            parentProcessNode.Children.Add(processNode);
            return processNode;
        }

        public void OnProcessStop([NotNull] int processId)
        {
            // A stop for an id that was never started or was already removed is only logged.
            if (!myProcessTree.TryGetValue(processId, out var processNode))
            {
                ourLogger.Trace("No process found {0}", processId);
                return;
            }

            processNode.OnStop();
            // A node with live descendants stays registered so that its subtree remains reachable
            // and GetChildren still works for it.
            if (!processNode.HasAliveChildren)
            {
                RemoveProcess(processNode);
            }
            else
            {
                ourLogger.Trace("Has alive children, keep alive");
            }
        }

        private void RemoveProcess([NotNull] ProcessNode processNode)
        {
            ourLogger.Trace("Removing process {0} ", processNode.Process.ProcessId);
            // The index entry is removed only if it is this exact node, so removing a replaced
            // node never evicts the node that took over its id.
            if (myProcessTree.TryGetValue(processNode.Process.ProcessId, out var registeredProcessNode)
                && registeredProcessNode == processNode)
            {
                ourLogger.Trace("Removing process index");
                myProcessTree.Remove(processNode.Process.ProcessId);
            }
            else
            {
                ourLogger.Trace("Removing process not indexed");
            }

            var parent = processNode.Parent;
            if (parent != null)
            {
                parent.Children.Remove(processNode);
                // Example: 10 stopped earlier while child 11 was alive; when 11 stops, 11 is
                // detached, 10 is dead with no live children, and the recursion removes 10 as
                // well.
                if (!parent.IsAlive && !parent.HasAliveChildren)
                {
                    RemoveProcess(parent);
                }
                else
                {
                    ourLogger.Trace("Parent process has alive children {0}", parent.Process.ProcessId);
                }
            }
            else
            {
                ourLogger.Trace("Process has no parent");
            }
        }

        [NotNull]
        public List<MonitoringProcessInfo> GetChildren(int processId)
        {
            // The indexer throws KeyNotFoundException for an id that is not registered.
            return myProcessTree[processId].GetChildProcesses();
        }

        /// <summary>
        /// Tree node pairing a MonitoringProcessInfo with its parent link, its children and an
        /// alive flag.
        /// </summary>
        private class ProcessNode
        {
            [NotNull]
            public MonitoringProcessInfo Process { get; }
            
            [CanBeNull]
            public ProcessNode Parent { get; set; }

            /// <summary>
            /// Its lifetime is handed to MonitoringProcessInfo and is terminated by OnStop.
            /// </summary>
            private LifetimeDefinition ProcessLifetimeDefinition { get; } =
                new LifetimeDefinition();
            
            public bool IsAlive { get; private set; } = true;

            public readonly List<ProcessNode> Children = new List<ProcessNode>();

            public ProcessNode(int processId, DateTime creationTime, string imageName,
                ProcessNode parent)
            {
                Parent = parent;
                Process = new MonitoringProcessInfo(processId, creationTime, ProcessLifetimeDefinition.Lifetime,
                    imageName);
            }

            public List<MonitoringProcessInfo> GetChildProcesses()
            {
                var result = new List<MonitoringProcessInfo>(Children.Count);
                foreach (var child in Children)
                {
                    result.Add(child.Process);
                }

                return result;
            }

            public void OnStop()
            {
                ProcessLifetimeDefinition.Terminate();
                IsAlive = false;
            }

            /// <summary>
            /// Recurses through all descendants, so a dead child with a live grandchild still
            /// counts as alive.
            /// </summary>
            public bool HasAliveChildren => Children.Any(child => child.IsAlive || child.HasAliveChildren);
        }

        /// <summary>
        /// The single id index shared by every method; keys are unique, so one id maps to one node
        /// at a time.
        /// </summary>
        [NotNull]
        private readonly Dictionary<int, ProcessNode> myProcessTree =
            new Dictionary<int, ProcessNode>();
    }
}
