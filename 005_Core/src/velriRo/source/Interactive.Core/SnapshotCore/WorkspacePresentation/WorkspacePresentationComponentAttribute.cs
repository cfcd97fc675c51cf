/*
 * Component attribute for classes registered at the workspace presentation level, and
 * MeansImplicitUse keeps those classes from being reported as unused.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Parts;

namespace JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation
{
    [MeansImplicitUse]
    [AttributeUsage(AttributeTargets.Class)]
    public class WorkspacePresentationComponentAttribute : ComponentAttribute
    {
    }
}
