/*
 * Marks classes as snapshot presentation components; MeansImplicitUse keeps code analysis from
 * flagging them as unused.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Parts;

namespace JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation
{
  [AttributeUsage(AttributeTargets.Class)]
  [MeansImplicitUse]
  public class SnapshotPresentationComponentAttribute : ComponentAttribute
  {
  }
}
