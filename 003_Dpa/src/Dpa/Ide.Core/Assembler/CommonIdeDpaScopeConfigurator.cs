/*
 * Wires DPA services into a solution's dependency-injection scopes by wrapping another
 * IDpaScopeConfigurator. The solution scope imports IDE components, registers IDE-side singletons
 * and lets the wrapped configurator add its own. Only after that does it build the services that
 * must start eagerly. The cached per-configuration scope is passed straight through. The
 * presentation scope gets tool windows, highlighting and indicators, and the tool windows are
 * built only once the model reports them visible.
 */
using Armature;
using Armature.Core;
using DPA.Plugin.Assembler;
using DPA.Plugin.Dal.Storage;
using DPA.Plugin.Dal.Storage.Impl;
using DPA.Plugin.Implementation;
using DPA.Plugin.Interfaces;
using DPA.Plugin.SolutionComponents;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Collections.Viewable;
using JetBrains.DocumentManagers;
using JetBrains.IDE.StackTrace;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.SolutionStructure.SolutionConfigurations;
using JetBrains.Rider.Model;
using JetBrains.TextControl;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.DPA.Ide.Core.IdeEvents;
using JetBrains.DPA.Ide.Core.Presentation;
using JetBrains.DPA.Ide.Core.SolutionComponents;
using JetBrains.Application.PersistentMap;
using JetBrains.Application.UI.Help;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.Common.Ide.Core.DocumentsMarkup;

namespace JetBrains.DPA.Ide.Core.Assembler
{
    public class CommonIdeDpaScopeConfigurator : IDpaScopeConfigurator
    {
        private readonly IComponentContainer mySolutionComponentContainer;
        /// <summary>
        /// The wrapped configurator; each Setup method here calls it after this class's own
        /// registrations.
        /// </summary>
        private readonly IDpaScopeConfigurator myConfigurator;

        public CommonIdeDpaScopeConfigurator(IComponentContainer solutionComponentContainer, IDpaScopeConfigurator configurator)
        {
            mySolutionComponentContainer = solutionComponentContainer;
            myConfigurator = configurator;
        }

        public void SetupDpaScope(DpaSolutionScope scope)
        {
            var builder = scope.Builder;

            // Components are imported first, so they are registered before any Build call below
            // resolves a service.
            InjectComponents(builder, mySolutionComponentContainer);

            builder.Treat<FrontendStatisticsSubscription>().AsIs().AsSingleton();
            // Built eagerly; registration alone would not construct it.
            builder.Build<FrontendStatisticsSubscription>();


            builder.Treat<IStorageLocation>().AsCreated<StorageLocation>().AsSingleton();
            builder.Treat<DpaHost>().AsIs().AsSingleton();
            builder.Treat<ActiveConfigurationManagerService>().AsIs().AsSingleton();
            // CompletionComponent comes from the solution container, so the presentation scope
            // below sets the completion source on that shared instance.
            builder.InjectFromContainer<CompletionComponent>(mySolutionComponentContainer);
            
            builder.Treat<IToolWindowActivator>().AsCreated<ToolWindowActivator>().AsSingleton();
            
            // Runs after these registrations and before the eager builds, so anything it registers
            // is available when DpaHost and ActiveConfigurationManagerService are constructed.
            myConfigurator.SetupDpaScope(scope);

            builder.Build<DpaHost>();
            // Constructing this service starts tracking the active configuration, which creates
            // the first presentation scope.
            builder.Build<ActiveConfigurationManagerService>();
        }

        public void SetupBuildConfigurationCachedScope(BuildConfigurationCachedScope scope)
        {
            // The cached per-configuration scope needs no IDE-specific setup, so it is delegated
            // unchanged.
            myConfigurator.SetupBuildConfigurationCachedScope(scope);
        }

        public void SetupBuildConfigurationPresentationScope(BuildConfigurationPresentationScope scope)
        {
            var builder = scope.Builder;

            // These lines only register services; the Build calls at the end decide which are
            // constructed and when.
            builder.Treat<HighlightingService>().AsIs().AsSingleton();
            builder.Treat<IssuesToolWindow>().AsIs().AsSingleton();
            builder.Treat<ThresholdsToolWindow>().AsIs().AsSingleton();

            builder.Treat<IndicatorIssuesCount>().AsIs().AsSingleton();
            builder.Treat<UIEventsStatistics>().AsIs().AsSingleton();
            builder.Treat<IndicatorUpdater>().AsIs().AsSingleton();
            
            myConfigurator.SetupBuildConfigurationPresentationScope(scope);


            DpaModel dpaModel = builder.Build<DpaModel>();
            // Tool windows are built only once the model reports them visible. Returning isVisible
            // ends the subscription at the first true value, so each window is constructed once
            // per scope lifetime, while false values keep waiting.
            dpaModel.IsToolWindowVisible.AdviseUntil(builder.Build<Lifetime>(), isVisible =>
            {
                if (isVisible)
                {
                    builder.Build<IssuesToolWindow>();
                    builder.Build<ThresholdsToolWindow>();
                }
                return isVisible;
            });
            builder.Build<UIEventsStatistics>();
            builder.Build<IndicatorUpdater>();
            builder.Build<HighlightingService>();
            // Points the shared CompletionComponent at this scope's completion source, replacing
            // any source assigned earlier.
            builder.Build<CompletionComponent>().CompletionSource = builder.Build<ICompletionSource>();
        }
        

        /// <summary>
        /// Makes the components held by the given container resolvable through the DPA builder.
        /// </summary>
        private void InjectComponents(Builder builder,  IComponentContainer container)
        {
            builder.InjectFromContainer<IShellLocks>(container);
            builder.InjectFromContainer<ActionGroupHost>(container);
            builder.InjectFromContainer<IActionDefs>(container);
            builder.InjectFromContainer<BeControlsDataRuleProvider>(container);
            builder.InjectFromContainer<IconHostBase>(container);
            builder.InjectFromContainer<ISolution>(container);
            builder.InjectFromContainer<DocumentManager>(container);
            builder.InjectFromContainer<IDocumentMarkupManager>(container);
            builder.InjectFromContainer<ITextControlManager>(container);
            builder.InjectFromContainer<StackTracePathResolverCache>(container);
            builder.InjectFromContainer<ISettingsStore>(container);
            builder.InjectFromContainer<HelpSystem>(container);
            builder.InjectFromContainer<IOptionsDialogViewOwner>(container);
            builder.InjectFromContainer<ISolutionCaches>(container);
            builder.InjectFromContainer<DbDriverManager>(container);
            builder.InjectFromContainer<IActiveConfigurationManager>(container);
            builder.InjectFromContainer<IDocumentChecksumsCache>(container);
            builder.InjectFromContainer<ThresholdSettings>(container);
            // IThresholdSettings is redirected to ThresholdSettings, so both resolve to the
            // container's instance.
            builder.Treat<IThresholdSettings>().As<ThresholdSettings>();
            builder.InjectFromContainer<IFilterSettings>(container);
            builder.InjectFromContainer<IdeCustomization>(container);
            builder.InjectFromContainer<ITaskSchedulerManager>(container);
            builder.InjectFromContainer<IDpaStatistics>(container);
            builder.InjectFromContainer<IDpaSolutionStatistics>(container);

            // DpaModel is bound to the existing instance in DpaModelContainer, so building
            // DpaModel returns that model instead of a new one.
            builder.Treat<DpaModel>().AsInstance(container.GetComponent<DpaModelContainer>().Model);
        }
    }
}
