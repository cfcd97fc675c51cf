/*
 * Base for dependency scopes. It builds an Armature Builder chained to the given parent builders,
 * with a logging stage ahead of the cache, initialize and create stages. It also registers the
 * owning Lifetime so scoped components can resolve it. When that lifetime terminates, the logger's
 * recorded instantiations and registrations are printed.
 */
using Armature;
using Armature.Core;
using Armature.Core.BuildActions;
using Armature.Core.BuildActions.Constructor;
using Armature.Core.BuildActions.Parameter;
using Armature.Core.UnitMatchers;
using Armature.Core.UnitMatchers.Parameters;
using Armature.Core.UnitSequenceMatcher;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Assembler
{
  public class StandardScope
  {
    public readonly Builder Builder;
    public readonly ArmatureRegistrationLogger RegistrationLogger = new ArmatureRegistrationLogger();

    protected StandardScope(Lifetime lifetime, params Builder[] parentBuilders)
    {
      Builder = CreateStandardInjector(parentBuilders, RegistrationLogger);
      lifetime.OnTermination(() =>
        {
          ArmatureRegistrationLoggerEx.PrintInstantiations(this);
          ArmatureRegistrationLoggerEx.PrintRegistrations(this);
        });
      // Registering the lifetime as an instance is what lets SessionScope resolve Lifetime through
      // Builder in Start and Abort.
      Builder.Treat<Lifetime>()
      .AsInstance(lifetime);
    }

    private static Builder CreateStandardInjector(Builder[] parentBuilders, ArmatureRegistrationLogger logger)
    {
      var result = new Builder(
        new object[]
        {
          "Log",
          BuildStage.Cache,
          BuildStage.Initialize,
          BuildStage.Create,
        }, parentBuilders);

      // Default rules apply to every unit. A constructor marked as an inject point is used first,
      // falling back to the longest constructor. Parameter values come from an inject point, then
      // from ordinary resolution, then from the parameter's default value.
      result.Add(
        new AnyUnitSequenceMatcher
        {
          logger.GetSequenceMatcher("Log"),
          new AnyUnitSequenceMatcher
          {
            new LastUnitSequenceMatcher(ConstructorMatcher.Instance).AddBuildAction(
              BuildStage.Create,
              new OrderedBuildActionContainer
              {
                new GetInjectPointConstructorBuildAction(),
                GetLongestConstructorBuildAction.Instance,
              }),
          },
          new AnyUnitSequenceMatcher
          {
            new LastUnitSequenceMatcher(ParameterValueMatcher.Instance).AddBuildAction(
              BuildStage.Create,
              new OrderedBuildActionContainer
              {
                CreateParameterValueForInjectPointBuildAction.Instance,
                CreateParameterValueBuildAction.Instance,
                GetDefaultParameterValueBuildAction.Instance,
              }),
          },
        });
      return result;
    }
  }
}
