/*
 * Builds the Rider editor panel for a profiling configuration: a name box, then controls built
 * from a tree of configuration nodes, then an optional "not available" notice. BuildTypeLines
 * walks the tree depth-first and turns boolean nodes into checkboxes, enum nodes into combo boxes,
 * and the start-mode node into radio buttons. Each control writes straight back to the
 * configuration's info, standalone-argument or core-options object by dynamic field access.
 * Checkbox properties are recorded by (target type, field name) so later checkboxes can tie their
 * enabled state to earlier ones, which requires the referenced checkbox to come first in traversal
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Collections;
using JetBrains.Collections.Viewable;
using JetBrains.Common.UI.WPF.Theming;
using JetBrains.Common.Util.Shell;
using JetBrains.DotTrace.DataStructures.resources.DotTraceCore.ThemedIcons;
using JetBrains.DotTrace.Ide.Rider.Helpers;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.Info;
using JetBrains.Profiler.Configuration.Options;
using JetBrains.Profiler.Configurations;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.Argument.Presenter;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Profiler.Windows.Info.Presenter;
using JetBrains.Profiler.Windows.Options;
using ControlKind = JetBrains.Profiler.Windows.Options.ControlKind;
using JetBrains.Reflection;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.ProfilingConfigurations
{
  public static class UIBuilder
  {
    // all node types here should have an entry in UI
    static readonly Dictionary<Type, string> ourDescriptions = new Dictionary<Type, string>
    {
      {typeof(ProfileChildProcesses), StandaloneArgumentPresenter.GetProfileChildProcessesName()},
      {typeof(EnableJitInlining), PerformanceInfoPresenter.GetEnableJitInliningName()},
      {typeof(PrecisionMode), PerformanceInfoPresenter.GetPrecisionModeName()},
      {typeof(SamplingMeterKinds), TimeMeasurement},
      {typeof(SamplingMeterKindsLinux), TimeMeasurement},
      {typeof(TracingMeterKinds), TimeMeasurement},
      {typeof(StartMode), StartMode},
      {typeof(ProfileNative), TimelineInfoPresenter.GetProfileNativeName()},
      {typeof(LoadPdb), TimelineInfoPresenter.GetLoadPdbName()},
      {typeof(EnableTpl), TimelineInfoPresenter.GetEnableTplName()},
      {typeof(EnableDebugOutput), TimelineInfoPresenter.GetEnableDebugOutputName()},
      {typeof(EnableNativeAllocations), TimelineInfoPresenter.GetEnableNativeAllocationsName()},
      {typeof(MonoLoadPdb), TimelineInfoPresenter.GetLoadPdbName()},
      {typeof(MonoEnableNativeAllocations), TimelineInfoPresenter.GetEnableNativeAllocationsName()},
      {typeof(AdvancedHeader), "Advanced"}
    };

    /// <summary>
    /// Maps an enum type to a function naming one of its values. The combo box indexes this by the
    /// node's enum type without a fallback, so an enum type with no entry throws when its items are
    /// presented.
    /// </summary>
    static readonly Dictionary<Type, Func<object, string>> ourEnumValueDescriptions =
      new Dictionary<Type, Func<object, string>>
      {
        {typeof(MeterKind), k => PerformanceInfoPresenter.GetMeterKindName((MeterKind) k)},
      };

    static readonly string ourWarningText =
      "Warning: Due to .NET Core limitations, sampling profiling is not stable on .NET Core 3.0 or earlier. " +
                        "The profiled application may hang or crash during profiling.";

    /// <summary>
    /// Background for the instability warning, with separate light and dark theme variants.
    /// </summary>
    static readonly AbstractColor ourWarningColor = new DualColor(new RgbaColor(255, 248, 209, 255), new RgbaColor(29, 56, 87, 255));

    /// <summary>
    /// Node types that get the instability warning row. Matching is by exact runtime type, so
    /// subclasses do not qualify.
    /// </summary>
    static readonly HashSet<Type> ourWarningConfigurations = new()
    {
      typeof(SamplingLinuxExperimental)
    };

    /// <summary>
    /// Shared description for the sampling, Linux sampling and tracing meter-kind nodes.
    /// </summary>
    const string TimeMeasurement = "Time measurement";
    /// <summary>
    /// Has the same name as the StartMode node type: in value position the name resolves to this
    /// constant, and in type position (typeof, patterns) to the type.
    /// </summary>
    const string StartMode = "Start Mode";

    private const string ControlProfilingManually = "Control profiling manually";
    private const string ControlProfilingViaApi = "Control profiling via API";

    /// <summary>
    /// Any action other than Run or Attach throws.
    /// </summary>
    public static string GetConfigurationUnavailableText(ProfilingAction action)
    {
      switch (action)
      {
        case ProfilingAction.Run:
          return "This profiling configuration does not apply to the selected run configuration";
        case ProfilingAction.Attach:
          return "This profiling configuration does not apply when attaching to a process";
        default:
          throw new ArgumentOutOfRangeException(nameof(action), action, null);
      }

    }

    /// <summary>
    /// Stacks a name row (auto-sized label, filling text box) above a two-column grid of node
    /// controls. When unavailableText is non-null, a header and an icon label are appended at the
    /// bottom.
    /// </summary>
    [NotNull]
    public static BeControl BuildEditorBeControl(Lifetime typeLifetime, Node typeRoot,
      ConfigurationEntry entry, [CanBeNull] string unavailableText, [NotNull] IconHostBase iconHost)
    {
      var beTextBox = entry.Name.GetBeTextBox(typeLifetime, false, ValidationStyle.ERROR_INDICATOR, BeInvalidValuePropagation.FLOW_INTO_FIELD);
      var panel = BeControls.GetGrid(GridOrientation.HORIZONTAL, new (BeControl, BeSizingType)[]
        {
          ("Name: ".GetBeLabel(), BeSizingType.AUTO),
          (beTextBox, BeSizingType.FILL),
        }
      );

      var typeGrid = BeControls.GetSpanGrid("auto,*");
      // Created fresh for each editor, so enable-state lookups only see checkboxes of this
      // configuration; BuildTypeLines fills it as checkboxes are made.
      var bindingPropertyStorage = new Dictionary<(Type Type, string FieldName), object>();
      // Each control gets its own row, in traversal order.
      foreach (var line in BuildTypeLines(typeLifetime, typeRoot, entry.Configuration, bindingPropertyStorage))
        typeGrid.AddColumnElementToNewRow(line);

      var rootPanel = BeControls.GetEmptyGrid(GridOrientation.VERTICAL).AddElements(
        (panel, BeSizingType.AUTO),
        (typeGrid, BeSizingType.FILL)
      );

      if (unavailableText != null)
      {
        var profilingIsNotAvailablePanel = BeControls.GetEmptyGrid(GridOrientation.VERTICAL, BeMarginType.None).AddElements(
          new BeHeader(HeaderStyle.START),
          unavailableText.GetBeLabel(iconHost.Transform(DotTraceCoreThemedIcons.ProfilingNotAvailable.Id))
        );
        rootPanel.AddElement(profilingIsNotAvailablePanel, BeSizingType.AUTO, BeAlignment.MIDDLE_LEFT);
      }

      return rootPanel;
    }

    /// <summary>
    /// Returns controls in pre-order of the node tree; also records every checkbox property into
    /// bindingPathToProperty.
    /// </summary>
    [NotNull]
    private static List<BeControl> BuildTypeLines(Lifetime typeLifetime, Node typeRoot, ProfileConfiguration config,
      Dictionary<(Type Type, string FieldName), object> bindingPathToProperty)
    {
      // Holds the three possible binding targets. argument and coreOptions are null when the
      // configuration's objects are not of those types.
      var st = new
      {
        info = config.Info,
        argument = config.Argument as StandaloneArgument,
        coreOptions = config.CoreOptions as CoreOptions
      };

      var lines = new List<BeControl>();
      // Explicit stack gives an iterative pre-order walk: each node is handled before its
      // children.
      var nodesToProcess = new Stack<Node>();
      nodesToProcess.Push(typeRoot);
      while (nodesToProcess.Count > 0)
      {
        var node = nodesToProcess.Pop();
        var nodeType = node.GetType();

        var baseType = nodeType.BaseType;

        // Every handled case ends in continue, which skips both the warning check and the pushing
        // of children. So only unmatched (container) nodes have their children visited or can add
        // a warning.
        switch (node)
        {
          // Contributes no row.
          case EmptyNode:
            continue;
          case AdvancedHeader:
          {
            var desc = GetDescription(nodeType);
            var header = BeControls.GetHeader(desc);
            lines.Add(header);
          }
            continue;
          // Adds three rows: two radio buttons and an indented checkbox.
          case StartMode startMode:
            var lineControls = StartModeLines(typeLifetime, node, startMode, st.coreOptions, st.info);
            lines.AddRange(lineControls);
            continue;
          case BooleanValueNode boolNode:
          {
            var (bindTarget, bindTargetFieldName) = FindBindTargetAndFieldName(boolNode);
            var desc = GetDescription(nodeType);
            var checkbox = BoundCheckbox(typeLifetime, nodeType.Name, desc, bindTarget, bindTargetFieldName);
            // Add throws on a duplicate key, so two boolean nodes bound to the same type and field
            // in one tree fail here.
            bindingPathToProperty.Add((bindTarget.GetType(), bindTargetFieldName), checkbox.Property);
            if (boolNode.PropertyBindings != null)
            {
              foreach (var (property, fieldName) in boolNode.PropertyBindings)
              {
                switch (property)
                {
                  // Only Enabled bindings have an effect; other Property values are ignored. This
                  // checkbox stays enabled only while the referenced checkbox is true. Disabling
                  // it also unchecks it, which writes false to its own bound field.
                  case Property.Enabled:
                    BindIsEnabledToCheckboxValue(typeLifetime, bindingPathToProperty,
                      fieldName,
                      value =>
                      {
                        checkbox.Enabled.Value = value == true;
                        if (!checkbox.Enabled.Value)
                          checkbox.Property.Value = false;
                      });
                    break;
                }
              }
            }

            lines.Add(checkbox);
          }
            continue;
          case IEnumValue enumBoundNode:
          {
            // Takes the first generic argument of the node's direct base type, which must be an
            // enum or the build throws. For example, a base type generic over MeterKind yields
            // MeterKind.
            var genericType = baseType.GetGenericArguments()[0];
            if (genericType.IsEnum)
            {
              var enumType = genericType;
              var (bindTarget, bindTargetFieldName) = FindBindTargetAndFieldName(enumBoundNode);
              // Values are matched by name, via ToString and Enum.Parse, so each value's text must
              // equal an enum member name.
              var items = enumBoundNode.Values.Select(o => Enum.Parse(enumType, o.ToString()));

              var description = BeControls.GetRichText();
              description.SetText(GetDescription(nodeType));
              // The initial selection is the bound field's current value, parsed the same way.
              // Choosing an item writes it back into that field.
              var comboBox = BeControls.GetComboBox(typeLifetime, items, (l, element, properties) => 
                  PresentComboboxItem(ourEnumValueDescriptions[enumType](element)),
                Enum.Parse(enumType, bindTarget.GetDynamicFieldOrProperty(bindTargetFieldName).ToString()), "", o => bindTarget.SetDynamicFieldOrProperty(bindTargetFieldName, o));
              var panel = BeControls.GetGrid(GridOrientation.HORIZONTAL,
                (description, BeSizingType.AUTO),
                (comboBox, BeSizingType.FILL)
              );

              lines.Add(panel);
            }
            else
              throw new InvalidOperationException(
                $"Invalid generic type {genericType}. Enum type is expected.");
            continue;
          }
        }

        // warn about unstable sampling configuration
        if (ourWarningConfigurations.Contains(nodeType))
        {
          // The color is applied to the label, then a 5-unit margin is added on every side, and
          // the color is applied again to the padded control.
          var warningText = ourWarningText.GetBeLabel(null, true).WithColor(ourWarningColor, typeLifetime);
          var m5 = BeMarginType.StandardPadding5;
          var warning = warningText.WithMargin(BeMargins.Create(m5, m5, m5, m5), Lifetime.Eternal)
            .WithColor(ourWarningColor, typeLifetime);
          lines.Add(warning);
        }

        // Children are pushed in reverse so they pop, and therefore appear, in their listed order.
        if (node.Children != null)
          for (var i = node.Children.Count - 1; i >= 0; i--)
            nodesToProcess.Push(node.Children[i]);
      }

      return lines;

      (object bindTarget, string bindTargetFieldName) FindBindTargetAndFieldName(IValue value)
      {
        // Targets are tried in the order info, argument, coreOptions, so a node bound to several
        // targets uses the first that matches.
        if (value.BindTo.TryGetValue(st.info.GetType(), out var fieldName))
          return (st.info, fieldName);
        if (st.argument != null && value.BindTo.TryGetValue(st.argument.GetType(), out fieldName))
          return (st.argument, fieldName);
        if (value.BindTo.TryGetValue(st.coreOptions.GetType(), out fieldName))
          return (st.coreOptions, fieldName);

        // Thrown when none of the configuration's objects appears in the node's BindTo map.
        throw new ApplicationException("Can't find binding target for type " + value.GetType().Name);
      }
    }

    /// <summary>
    /// An unknown node type logs an error and falls back to its type name as the label.
    /// </summary>
    private static string GetDescription(Type nodeType)
    {
      if (ourDescriptions.TryGetValue(nodeType, out var desc))
        return desc;
      Logger.LogError("Can't find description for type: " + nodeType.Name);
      return nodeType.Name;
    }

    /// <summary>
    /// Subscribes onUpdate to the checkbox property stored under bindingPath. If it is missing (not
    /// yet built) or has the wrong type, only an error is logged, and the dependent checkbox keeps
    /// its default enabled state.
    /// </summary>
    private static void BindIsEnabledToCheckboxValue(Lifetime typeLifetime,
      IReadOnlyDictionary<(Type type, string fieldName), object> bindingPropertyStorage,
      (Type type, string fieldName) bindingPath,
      Action<bool?> onUpdate)
    {
      if (!bindingPropertyStorage.TryGetValue(bindingPath, out var property))
      {
        Logger.LogError(
          $"Can't find property by path ({bindingPath.type}.{bindingPath.fieldName}). Check order of appearance.");
        return;
      }

      if (!(property is IViewableProperty<bool?> p))
      {
        Logger.LogError(
          $"Can't cast property ({bindingPath.type}.{bindingPath.fieldName}) to IViewableProperty<bool?>.");
        return;
      }

      p.Advise(typeLifetime, onUpdate);
    }

    private static BeControl PresentComboboxItem(string str)
    {
      // Adds a 2-unit top margin to each combo-box item label.
      return str.GetBeLabel().WithMargin(BeMargins.Create((BeMarginType.Top, 2)));
    }

    /// <summary>
    /// Iterator, so nothing runs until the caller enumerates it (AddRange does). The "manual" radio
    /// is preselected unless the core options hold ProfilingApi. Selecting it writes User and
    /// deselecting it writes ProfilingApi. The start-immediately checkbox is bound to the info
    /// field and enabled only while "manual" is selected.
    /// </summary>
    private static IEnumerable<BeControl> StartModeLines(Lifetime lifetime, Node node, StartMode startMode,
      CoreOptions coreOptions, IInfo info)
    {
      var controlKindFieldName = startMode.UseApiBindTo[coreOptions.GetType()];
      var isProfilingViaApi = coreOptions.GetDynamicFieldOrProperty(controlKindFieldName);
      // The field must hold a boxed ControlKind, or the cast throws.
      var controlKind = (ControlKind) isProfilingViaApi;
      var startMoveFieldName = startMode.StartImmediatelyBindTo[info.GetType()];

      var controlManually = BeControls.GetRadioButton(ControlProfilingManually, controlKind != ControlKind.ProfilingApi);
      controlManually.Property.Advise(lifetime,
        v => { coreOptions.SetDynamicFieldOrProperty(controlKindFieldName, v ? ControlKind.User : ControlKind.ProfilingApi); });
      
      var startImmediately = BoundCheckbox(lifetime, node.GetType().Name,
        PerformanceInfoPresenter.GetStartImmediatelyName(), info, startMoveFieldName);
      // Start-immediately is enabled only while manual control is selected.
      controlManually.Property.FlowIntoRd(lifetime, startImmediately.Enabled);

      var controlViaApi = BeControls.GetRadioButton(ControlProfilingViaApi, controlKind == ControlKind.ProfilingApi);

      // Makes the two radio buttons mutually exclusive, so choosing API deselects manual and
      // triggers its ProfilingApi write.
      new[] { controlManually, controlViaApi }.SetSingleSelection(lifetime);

      yield return controlManually;
      yield return startImmediately.WithMargin(BeMargins.Create((BeMarginType.Left, 1)));
      yield return controlViaApi;
    }

    /// <summary>
    /// The field must hold a bool, or the initial read throws. Every toggle is then written back
    /// into the same field.
    /// </summary>
    [NotNull]
    private static BeCheckbox BoundCheckbox(Lifetime lifetime, [NotNull] string controlId, [NotNull] string description,
      [NotNull] object @object, [NotNull] string fieldName)
    {
      var current = (bool) @object.GetFieldOrPropertyValue(fieldName);
      var checkbox = BeControls.GetCheckBox(description, controlId, isChecked: current);
      checkbox.Property.Advise(lifetime, b => @object.SetDynamicFieldOrProperty(fieldName, b));

      return checkbox;
    }
  }
}
