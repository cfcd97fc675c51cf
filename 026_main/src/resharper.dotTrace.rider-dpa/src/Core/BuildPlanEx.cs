/*
 * Extension that registers, in an Armature build plan, the T component fetched once from a
 * solution component container at call time.
 */
using Armature;
using Armature.Core;
using JetBrains.Application.Components;
// ReSharper disable CheckNamespace


namespace DPA.Plugin.Assembler
{
  public static class BuildPlanEx
  {
    public static void InjectFromContainer<T>(this BuildPlansCollection builder, IComponentContainer solutionComponentContainer)
    {
      builder.Treat<T>().AsInstance(solutionComponentContainer.GetComponent<T>());
    }
  }
}
