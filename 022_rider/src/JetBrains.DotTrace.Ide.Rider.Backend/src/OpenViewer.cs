/*
 * Declares the GetDataRules delegate, a function type that takes a list of control id strings and
 * returns a sequence of data rules for those controls.
 */
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Common.Util.Threading.Queues;
using JetBrains.DotTrace.Common.DalSession;
using JetBrains.DotTrace.Common.DalSession.Default;
using JetBrains.DotTrace.DataStructures.CallTree;
using JetBrains.DotTrace.DataStructures.CallTree.Backend;
using JetBrains.DotTrace.DataStructures.CallTree.ModifiableTreeNode;
using JetBrains.DotTrace.DataStructures.Other;
using JetBrains.DotTrace.Ide.Core.Main.Backend.CallTreeNodeViewModelDescend;
using JetBrains.DotTrace.Ide.Core.Main.Backend.CallTreeNodeViewModelFilter;
using JetBrains.DotTrace.Ide.Core.Main.Backend.CallTreeSettings;
using JetBrains.DotTrace.Ide.Core.Main.Backend.Diff.Model;
using JetBrains.DotTrace.Ide.Core.Main.Backend.ExternallyProvidedUI;
using JetBrains.DotTrace.Ide.Core.Main.Backend.LifetimedFilter.CallTreeWrappers;
using JetBrains.DotTrace.Ide.Core.Main.Backend.LifetimedFilter.SessionAggregators.CallTree;
using JetBrains.DotTrace.Ide.Core.Main.Backend.LifetimedFilter.SessionAggregators.Diff.Interface;
using JetBrains.DotTrace.Ide.Core.Main.Backend.MenuDataRules;
using JetBrains.DotTrace.Ide.Core.Main.Backend.Viewers;
using JetBrains.Lifetimes;
using JetBrains.RdBackend.Common.Features;
using JetBrains.RdBackend.Common.Features.BuildSettings;
using JetBrains.RdBackend.Common.Features.Diff;
using JetBrains.RdBackend.Common.Features.Stages;
using JetBrains.Rider.Model;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Rider.ShellComponents
{
  /// <summary>
  /// The List is a reference type, so the target method gets the caller's own instance and any
  /// change it makes to it is visible to the caller. The result is an IEnumerable, so the target
  /// may produce it lazily, and the delegate sets no bound on how many rules come back or whether
  /// the sequence is empty.
  /// </summary>
  public delegate IEnumerable<IDataRule> GetDataRules(List<string> controlId);
}
