/*
 * Defines the top-level dotTrace options page and its General child page, where the user edits
 * snapshot storage settings. Each setting shown is wrapped by GetUiProperty in a private binding
 * that keeps a separate UI-side property, so edits do not touch the real settings until the user
 * confirms. On OK, every binding is validated first, and the settings are written back only after
 * all of them pass. After building its own controls, the General page passes itself to the
 * IDE-specific options component so that component can add controls at the end.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.PersistentMap;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.DotTrace.Ide.Core.Common.Icons;
using JetBrains.IDE;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions.PathActions;
using JetBrains.IDE.UI.Options;
using JetBrains.IDE.UI.OptionsDialog;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.UI.RichText;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.UI.Controls.FileSystem;
using JetBrains.DataFlow;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.Profiler.ProfilingSessions.Util;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Options
{
  /// <summary>
  /// Registers the top-level page with no icon. The General page attaches under it through its
  /// ParentId.
  /// </summary>
  [OptionsPage(PageId, "dotTrace", null, Sequence = 5.4D, HelpKeyword = "Reference__Dialog_Boxes__Options")]
  public class DotTraceOptionsPage : BeSimpleOptionsPage
  {
    /// <summary>
    /// Hides the base PageId. Both the attribute above and the child page's ParentId use this
    /// value.
    /// </summary>
    public new const string PageId = "dotTrace";

    public DotTraceOptionsPage(Lifetime lifetime, OptionsPageContext optionsPageContext, OptionsSettingsSmartContext optionsSettingsSmartContext, bool wrapInScrollablePanel = false) : base(lifetime, optionsPageContext, optionsSettingsSmartContext, wrapInScrollablePanel)
    {
      
    }
  }

  /// <summary>
  /// Sequence 0 places General first among the children of the dotTrace page.
  /// </summary>
  [OptionsPage(PageId, "General", typeof(DotTraceThemedIcons.DotTrace16), Sequence = 0, ParentId = DotTraceOptionsPage.PageId, HelpKeyword = "Reference_Timeline_Viewer_in_Visual_Studio_Options_General")]
  public class DotTraceIdeGeneralOptionsPage : BeSimpleOptionsPage
  {
    /// <summary>
    /// Holds every binding made by GetUiProperty, and OnOk validates and applies them. Bindings
    /// compare by the identity of their settings property, so binding the same property a second
    /// time is rejected.
    /// </summary>
    [NotNull]
    private readonly HashSet<IBoundProperties> myBoundProperties = new HashSet<IBoundProperties>();

    public new const string PageId = "DotTraceVsGeneral";

    public DotTraceIdeGeneralOptionsPage(Lifetime lifetime, OptionsPageContext optionsPageContext, OptionsSettingsSmartContext optionsSettingsSmartContext, [NotNull] ISnapshotsSettingsProvider settingsProvider, ICommonFileDialogs commonFileDialogs, IconHostBase iconHostBase, DotTraceIdeSpecificGeneralOptions ideSpecific, bool wrapInScrollablePanel = false) : base(lifetime, optionsPageContext, optionsSettingsSmartContext, wrapInScrollablePanel)
    {
      // Add header caption
      AddHeader("Temporary snapshot storage");

      // Add option fields
      BeCheckbox beCheckbox = AddBoolOption(GetUiProperty(settingsProvider.IsAutoSaveEnabled), new RichText("Auto-save all collected snapshots in temporary storage"), "You cannot disable this option in dotTrace 2021.1. Planned for 2021.2");
      // The checkbox stays bound to the setting, but the user cannot change it. The string passed
      // above explains why.
      beCheckbox.Enabled.Value = false;

      // Wrap contents into text indent
      using (IndentCookie indentCookie = Indent())
      {
        AddText("The temporary storage is cleared automatically based on the time and storage size limits set below.");

        // Add delete snapshots by period
        IProperty<int> cleanupThreshold = GetUiProperty(settingsProvider.CleanupThreshold);
        AddKeyword("Auto-delete snapshots");
        // The spinner limits the day count to 0–9999, and the trailing label states that 0 means
        // no age limit.
        BeGrid cleanupThresholdOption = BeControls.GetAutoGrid(GridOrientation.Horizontal, new BeControl[]
        {
          BeCreationExtensions.GetBeLabel("Auto-delete snapshots that were not opened in last "),
          BeCreationExtensions.GetBeSpinner(cleanupThreshold, lifetime, 0, 9999),
          BeCreationExtensions.GetBeLabel(" days (0 removes the limit)")
        });
        AddControl(cleanupThresholdOption);

        // Add delete snapshots greater by the total size
        IProperty<int> sizeThreshold = GetUiProperty(settingsProvider.CleanupSizeThreshold);
        // The spinner limits the size to 0–9999 GB, and 0 removes the size limit.
        BeGrid sizeThresholdOption = BeControls.GetAutoGrid(GridOrientation.Horizontal, new BeControl[]
        {
          BeCreationExtensions.GetBeLabel("Auto-delete old snapshots so that the storage size never exceeds "),
          BeCreationExtensions.GetBeSpinner(sizeThreshold, lifetime, 0, 9999),
          BeCreationExtensions.GetBeLabel(" GB (0 removes the limit)")
        });
        AddControl(sizeThresholdOption);
      }
      
      // Setting up snapshot storage path
      IProperty<FileSystemPath> storeSettingProperty = settingsProvider.CurrentSnapshotsStore;
      FileSystemPath storeInputValue = storeSettingProperty.Value;
      // The setting holds a FileSystemPath while the folder chooser edits text. The binding shows
      // FullPath and parses the string back when the page applies its changes.
      IProperty<string> pathStringValue = GetUiProperty(storeSettingProperty, file => file.FullPath, name => FileSystemPath.Parse(name));
      // Three path rules each raise an error state when they fail. The extra check then requires
      // write permission on the directory: it returns an empty message with Success, or an error
      // message naming the path.
      AddFolderChooserOption(pathStringValue, storeInputValue, storeInputValue, iconHostBase, commonFileDialogs, settingsProvider.OldStorePaths.Select(p => p.FullPath), "Snapshot files location:", new[]
      { 
        (BeSimplePathValidationRules.Exists, ValidationStates.Error),
        (BeSimplePathValidationRules.NoSystemDirectories, ValidationStates.Error),
        (BeSimplePathValidationRules.IsRelativeTo, ValidationStates.Error)
      }, path => DirectoryUtil.HasWritePermissionOnDir(path.FullPath)
        ? ("", ValidationStates.Success)
        : ($"You do not have permission to save to {path.FullPath}. Please contact your system administrator.", ValidationStates.Error));
      // Good opportunity for other IDEs to introduce their own UI options here.
      ideSpecific.Append(this);
    }

    [NotNull]
    private IProperty<T> GetUiProperty<T>([NotNull] IProperty<T> settingsProperty)
    {
      // Uses identity conversions for settings whose value type the UI edits directly.
      return GetUiProperty(settingsProperty, t => t, t => t);
    }

    [NotNull]
    private IProperty<TOut> GetUiProperty<TIn, TOut>([NotNull] IProperty<TIn> settingsProperty, [NotNull] Func<TIn, TOut> convert, [NotNull] Func<TOut, TIn> convertBack)
    {
      BoundProperties<TIn, TOut> boundProperties = new BoundProperties<TIn, TOut>(settingsProperty, convert, convertBack);
      // HashSet.Add returns false when a binding for the same settings property with the same type
      // arguments already exists. Binding a property twice therefore throws.
      if (!myBoundProperties.Add(boundProperties))
        throw new InvalidOperationException(string.Format("The property {0} has been bound to UI before", settingsProperty.Id));
      return boundProperties.UiProperty;
    }

    public override bool OnOk()
    {
      // All stops at the first binding that fails. Returning false reports failure to the options
      // dialog. Because applying starts only after every binding has validated, no setting is
      // written when any check fails.
      if (!myBoundProperties.All(p => p.Validate()))
        return false;

      foreach (IBoundProperties boundProperty in myBoundProperties)
        boundProperty.Apply();

      return true;
    }

    /// <summary>
    /// Pairs a settings property with a UI copy seeded from its converted value. The settings side
    /// is written only in Apply.
    /// </summary>
    private class BoundProperties<TIn, TOut> : IBoundProperties
    {
      [NotNull]
      private readonly IProperty<TIn> mySettingsProperty;

      [NotNull]
      private readonly Func<TIn, TOut> myConvert;

      [NotNull]
      private readonly Func<TOut, TIn> myConvertBack;

      [NotNull]
      private readonly Property<TOut> myUiProperty;

      public BoundProperties([NotNull] IProperty<TIn> settingsProperty, [NotNull] Func<TIn, TOut> convert, [NotNull] Func<TOut, TIn> convertBack)
      {
        mySettingsProperty = settingsProperty ?? throw new ArgumentNullException(nameof(settingsProperty));
        myConvert = convert ?? throw new ArgumentNullException(nameof(convert));
        myConvertBack = convertBack ?? throw new ArgumentNullException(nameof(convertBack));
        // The UI property's id is the settings property's text plus "*UI". Its initial value is
        // the converted current setting; for example, a store path becomes its FullPath string.
        myUiProperty = new Property<TOut>(string.Format("{0}*UI", settingsProperty), convert(mySettingsProperty.Value));
      }

      public IProperty<TOut> UiProperty => myUiProperty;

      public void Reset()
      {
        myUiProperty.Value = myConvert(mySettingsProperty.Value);
      }

      public void Apply()
      {
        mySettingsProperty.Value = myConvertBack(myUiProperty.Value);
      }

      public bool Validate()
      {
        // The result is discarded. Validate succeeds unless the back-conversion throws, so it only
        // checks that the UI value converts.
        myConvertBack(myUiProperty.Value);
        return true;
      }

      private bool Equals(BoundProperties<TIn, TOut> other)
      {
        return ReferenceEquals(mySettingsProperty, other.mySettingsProperty);
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // The runtime types must match exactly, so two bindings of one settings property with
        // different TOut are not equal.
        if (obj.GetType() != GetType()) return false;
        return Equals((BoundProperties<TIn, TOut>) obj);
      }

      public override int GetHashCode()
      {
        // Uses the identity hash, which agrees with the reference equality used in Equals.
        return mySettingsProperty != null ? RuntimeHelpers.GetHashCode(mySettingsProperty) : 0;
      }
    }

    /// <summary>
    /// A non-generic view that lets bindings with different type arguments share one set.
    /// </summary>
    private interface IBoundProperties
    {
      void Reset();

      void Apply();

      bool Validate();
    }
  }
}
