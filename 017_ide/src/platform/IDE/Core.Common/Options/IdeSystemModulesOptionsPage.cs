/*
 * Shows system modules grouped by category in a checkbox tree and edits them through the options
 * manager inside one transaction tied to the page lifetime. The constructor opens the transaction,
 * fills an invisible root with lazy category nodes, and binds each node's checkbox, selection and
 * expansion to the manager. The Add, Remove and Reset buttons change both the tree and the
 * manager, and they share the currently selected node. OnOk sets a flag, and when the lifetime
 * ends that flag chooses between commit and rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.Collections;
using JetBrains.Common.SystemModulesOptionsManager.Resources;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.DataFlow;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.IDE.UI.Options;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.Feature.Services.UI.Validation;
using JetBrains.Rider.Model;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Common.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Options
{
  [OptionsPage(PageId, "Call Tree folding", typeof(SystemModuleFoldingThemedIcons.SystemModuleFolding), ParentId = "dotTrace", Sequence = 0.7d, HelpKeyword = "Reference__Dialog_Boxes__Options__System_Module_Folding")]
  public sealed class IdeSystemModulesOptionsPage : BeSimpleOptionsPage
  {
    private const string PageId = "SystemModuleFolding2";
    
    /// <summary>
    /// Every read and edit of module state goes through this manager, and all edits fall inside the
    /// transaction opened in the constructor.
    /// </summary>
    [NotNull] private readonly JetBrains.Common.SystemModulesOptionsManager.SystemModulesOptionsManager myOptionsMgr;
    
    /// <summary>
    /// Set only by OnOk and read once, when the page lifetime ends, to choose commit or rollback.
    /// </summary>
    private bool myPageCommitted;

    /// <summary>
    /// Base tree node. The tree builder gets each node's rows from Children, and Parent lets Remove
    /// climb to the category and the root.
    /// </summary>
    private class TreeItem
    {
      public string Text { get; }
      [CanBeNull] public TreeItem Parent { get; }
      public readonly ListEvents<TreeItem> Children;

      protected TreeItem(Lifetime lifetime, [CanBeNull]TreeItem parent, string text)
      {
        Text = text;
        Parent = parent;
        // The list name is built from the text, so a category "Foo" gets "Foo.Items".
        Children = new ListEvents<TreeItem>(lifetime, Text + ".Items");
      }
    }

    /// <summary>
    /// Invisible root whose Children are the tree's top-level category rows.
    /// </summary>
    private class FakeRoot : TreeItem
    {
      public FakeRoot(Lifetime lifetime) : base(lifetime, null, "FakeRoot")
      {
      }
    }

    /// <summary>
    /// Placeholder child shown under a category until it is expanded. Its checkbox shows the
    /// category's aggregate state.
    /// </summary>
    private class LoadingItem : TreeItem
    {
      public LoadingItem(Lifetime lifetime, [CanBeNull] TreeItem parent, bool? isEnabled) : base(lifetime, parent, "Loading...")
      {
        IsEnabled = isEnabled;
      }

      /// <summary>
      /// Null stands for a mixed state, where some modules are enabled and some are not.
      /// </summary>
      public bool? IsEnabled { get; }
    }

    private class CategoryItem : TreeItem
    {
      public CategoryItem(Lifetime lifetime, [CanBeNull] TreeItem parent, string text) : base(lifetime, parent, text)
      {
      }
    }

    private class LazyCategoryItem : CategoryItem
    {
      private readonly bool myIsPreconfigured;
      
      /// <summary>
      /// Pairs of (enabled, module name), read by LoadModules as (isEnabled, text).
      /// </summary>
      [NotNull] private readonly IList<Pair<bool, string>> myModulesToLoad;

      /// <summary>
      /// Guards against reloading, which would clear children added later, such as a module added
      /// through the dialog.
      /// </summary>
      private bool myIsLoaded;

      public LazyCategoryItem(Lifetime lifetime, TreeItem parent, string text, bool isPreconfigured,
        [NotNull]IList<Pair<bool, string>> modulesToLoad)
        : base(lifetime, parent, text)
      {
        myIsPreconfigured = isPreconfigured;
        myModulesToLoad = modulesToLoad;
        bool? categoryState;
        // With three modules of which one is enabled, the count is 1, which is neither 0 nor 3, so
        // the state is null. An empty list gives 0 and therefore false, because that check comes
        // first.
        var countWithTrueStatus = modulesToLoad.Count(pair => pair.First);
        if (countWithTrueStatus == 0)
        {
          categoryState = false;
        } else if (countWithTrueStatus == modulesToLoad.Count)
        {
          categoryState = true;
        }
        else
        {
          categoryState = null;
        }
        // The placeholder makes the category expandable before any module node exists.
        Children.Add(new LoadingItem(lifetime, this, categoryState));
      }

      public void LoadModules(Lifetime lifetime)
      {
        if (myIsLoaded)
          return;
        
        // Removes the placeholder before the real modules are added.
        Children.Clear();
        foreach (var (isEnabled, text) in myModulesToLoad)
        {
          // Modules inherit the category's preconfigured flag, which decides whether they are bold
          // and whether they can be removed.
          var childItem = new ModuleItem(lifetime, this, text, isEnabled, myIsPreconfigured);
          Children.Add(childItem);
        }
        myIsLoaded = true;
      }
    }

    private class ModuleItem : TreeItem
    {
      public bool IsEnabled { get; }
      public bool IsPreconfigured { get; }
      /// <summary>
      /// Set for a newly added module so that its row is selected when the tree binds it.
      /// </summary>
      public bool IsInitiallySelected { get; set; }

      public ModuleItem(Lifetime lifetime, TreeItem parent, string text, bool isEnabled, bool isPreconfigured) : base(
        lifetime, parent, text)
      {
        IsEnabled = isEnabled;
        IsPreconfigured = isPreconfigured;
      }
    }
    
    public IdeSystemModulesOptionsPage(
      Lifetime lifetime,
      [NotNull] OptionsPageContext optionsPageContext,
      [NotNull] OptionsSettingsSmartContext optionsSettingsSmartContext,
      [NotNull] IDialogHost dialogHost,
      [NotNull] JetBrains.Common.SystemModulesOptionsManager.SystemModulesOptionsManager optionsMgr,
      [NotNull] IShellLocks shellLocks,
      [NotNull] IconHostBase iconHostBase)
      : base(lifetime, optionsPageContext, optionsSettingsSmartContext)
    {
      if (optionsPageContext == null) throw new ArgumentNullException(nameof(optionsPageContext));
      if (optionsSettingsSmartContext == null) throw new ArgumentNullException(nameof(optionsSettingsSmartContext));
      if (dialogHost == null) throw new ArgumentNullException(nameof(dialogHost));
      if (shellLocks == null) throw new ArgumentNullException(nameof(shellLocks));
      if (iconHostBase == null) throw new ArgumentNullException(nameof(iconHostBase));
      myOptionsMgr = optionsMgr ?? throw new ArgumentNullException(nameof(optionsMgr));
      // Starts the transaction now. When the page lifetime ends, it commits if OK was pressed and
      // rolls back otherwise, so a cancel discards every Enable, Disable, Add and Reset made here.
      lifetime.Bracket(() => myOptionsMgr.StartTransaction(),
        () =>
        {
          if (myPageCommitted)
            myOptionsMgr.CommitTransaction();
          else
            myOptionsMgr.RollbackTransaction();
        });

      var fakeRoot = new FakeRoot(lifetime);
      FillTree(lifetime, fakeRoot);

      // Shared state: the Add dialog takes its default category from it, and the Remove button
      // uses it for its target and its enabled state.
      var selectedNode = new Property<TreeItem>(lifetime, nameof(IdeSystemModulesOptionsPage) + "." + "SelectedNode");
      var tree = fakeRoot.Children.GetBeTreeWithCheckBoxes(lifetime,
        (nodeLt, element, checkBoxProps, treeProps) =>
        {
          // Any change in this row's selection stores the row's element as the selected node.
          checkBoxProps.ListNodeProperties.Selected.Change.Advise_RaisingFront(nodeLt, () => selectedNode.Value = element);
          var isBold = false;
          switch (element)
          {
            case LazyCategoryItem lazyCategoryItem:
              // Expanding a lazy category replaces its placeholder with module nodes that live on
              // this node's lifetime.
              treeProps.Expanded.Change.Advise_RaisingFront(nodeLt, () =>lazyCategoryItem.LoadModules(nodeLt));
              break;
            case LoadingItem loadingItem:
            {
              // The placeholder mirrors the category aggregate, and null shows as indeterminate.
              checkBoxProps.Included.Value = loadingItem.IsEnabled;
              break;
            }
            case ModuleItem moduleItem:
            {
              // User-defined modules are drawn in bold.
              isBold = !moduleItem.IsPreconfigured;
              checkBoxProps.Included.Value = moduleItem.IsEnabled;
              // Each toggle that has a new value writes through to the manager, keyed by the
              // module's text.
              checkBoxProps.Included.Change.Advise_HasNew(nodeLt, args => myOptionsMgr.EnableModule(moduleItem.Text, args.New.Value));
              if (moduleItem.IsInitiallySelected)
              {
                // Selecting the row also fires the selection handler above, so a newly added
                // module becomes the selected node.
                checkBoxProps.ListNodeProperties.Selected.Value = true;
              }
              break;
            }
          }
          return new List<BeControl>{ GetLabel(element.Text, isBold) }; 
        },
        item => item.Children);
      
      tree.Configuration.AutoScroll.Value = BeScrollSettings.Both;
      
      var addButton = ConvertMnemonic(SystemModulesConstants.AddButtonText).GetButton(lifetime,
        () =>
        {
          var categoryProperty = new Property<string>(lifetime, "CategoryInput", string.Empty);
          var moduleProperty = new Property<string>(lifetime, "ModuleInput", string.Empty);
          // Opens a 350 by 150 modal dialog. On submit, OnDialogSubmit adds the module using the
          // category and name that the dialog wrote into the two properties.
          dialogHost.ShowModal(lifetime, shellLocks, "SystemModulesOptionsPage.AddModule", SystemModulesConstants.AddModuleDialogTitle, dialogLt => CreateAddDialogContent(dialogLt, selectedNode, categoryProperty, moduleProperty, fakeRoot), () =>
            OnDialogSubmit(lifetime, categoryProperty, moduleProperty, fakeRoot), null, BeControlSizes.GetCustomSize(350, 150));
        });
      var removeButton = ConvertMnemonic(SystemModulesConstants.RemoveButtonText).GetButton(lifetime,
        () =>
        {
          // The button is enabled only for a user-defined ModuleItem (see FlowIntoRd below), so
          // the cast is expected to succeed.
          var selectedNodeValue = selectedNode.Value as ModuleItem;
          myOptionsMgr.DisableModule(selectedNodeValue.Text);
          if (selectedNodeValue.Parent == null)
            throw new ApplicationException();
          var parent = selectedNodeValue.Parent;
          parent.Children.Remove(selectedNodeValue);
          // Removing a category's last module also removes the now-empty category from the root.
          if (parent.Children.IsEmpty())
          {
            var parentsParent = parent.Parent;
            if (parentsParent == null)
              return;
            parentsParent.Children.Remove(parent);
          }
        });
      // Keeps Remove enabled only while the selection is a module that is not preconfigured.
      selectedNode.FlowIntoRd(lifetime, removeButton.Enabled,
        item => item is ModuleItem moduleItem && !moduleItem.IsPreconfigured);
      var resetButton = ConvertMnemonic(SystemModulesConstants.ResetButtonText).GetButton(lifetime,
        () =>
        {
          // Resets the manager, then rebuilds the whole tree from its module maps. This drops any
          // loaded or added nodes.
          myOptionsMgr.ResetSettings();
          fakeRoot.Children.Clear();
          FillTree(lifetime, fakeRoot);
        });
      var buttonsContainer = new BeControl[] {addButton, removeButton, resetButton}.GetAutoGrid();
      var beforeTable = SystemModulesConstants.BeforeTableText.GetMultilineLabel("\n");
      var afterTable = SystemModulesConstants.AfterTableText.GetBeLabel();
      var table = GetGrid(GridOrientation.Vertical,
        (beforeTable, BeSizingType.Content),
        (tree, BeSizingType.Fill),
        (afterTable, BeSizingType.Content),
        (buttonsContainer, BeSizingType.Content));
      
      AddControl(table, true);
    }

    /// <summary>
    /// Turns an ampersand mnemonic marker into an underscore, so "&amp;Add" becomes "_Add".
    /// </summary>
    private static string ConvertMnemonic(string input)
    {
      return input.Replace("&", "_");
    }

    /// <summary>
    /// Bold text needs a rich-text control, while plain text uses a simple label.
    /// </summary>
    private static BeControl GetLabel(string text, bool isBold)
    {
      BeControl label;
      if (isBold)
        label = new RichStringModel(text, fontStyle: FontStyle.Bold).ToModelRichText().GetBeRichText(null, false, null);
      else
        label = text.GetBeLabel();
      return label;
    }

    /// <summary>
    /// Walks the whole tree, finds the category with the entered name, and rejects a module name
    /// that matches an existing module node. If the category is missing, it creates a plain,
    /// non-lazy category under the root.
    /// </summary>
    private void OnDialogSubmit(Lifetime lifetime, Property<string> categoryProperty, Property<string> moduleProperty, FakeRoot fakeRoot)
    {
      CategoryItem existingCategory = null;
      foreach (var item in fakeRoot.TraverseTree<TreeItem>(node => node.Children, null, false))
      {
        switch (item)
        {
          case LazyCategoryItem lazyCategoryItem when lazyCategoryItem.Text == categoryProperty.Value:
            // Loads the category first. A later expansion would otherwise clear its children and
            // lose the module appended below.
            lazyCategoryItem.LoadModules(lifetime);
            existingCategory = lazyCategoryItem;
            break;
          case CategoryItem categoryItem when categoryItem.Text == categoryProperty.Value:
            existingCategory = categoryItem;
            break;
          case ModuleItem moduleItem when moduleItem.Text == moduleProperty.Value:
            // Shows an error naming the category that already holds the module, and adds nothing.
            MessageBox.ShowError(string.Format(SystemModulesConstants.AddModuleDuplicateErrorTextPrecise, moduleItem.Parent.Text), SystemModulesConstants.AddModuleDialogTitle);
            return;
        }
      }
      if (existingCategory == null)
      {
        existingCategory = new CategoryItem(lifetime, fakeRoot, categoryProperty.Value);
        fakeRoot.Children.Add(existingCategory);
      }

      // The new module is enabled and user-defined, so it is bold and removable, and it is
      // selected when bound.
      var newModule = new ModuleItem(lifetime, existingCategory, moduleProperty.Value, true, false) {IsInitiallySelected = true};
      existingCategory.Children.Add(newModule);
      // The manager is updated only after the node is in the tree, and only on the non-duplicate
      // path.
      myOptionsMgr.AddModule(existingCategory.Text, newModule.Text);
    }

    private static BeControl CreateAddDialogContent(
      Lifetime dialogLt, 
      IProperty<TreeItem> selectedNode,
      Property<string> categoryProperty, 
      Property<string> moduleProperty,
      FakeRoot fakeRoot)
    {
      // The default category comes from the selection: a module gives its parent, a category gives
      // itself, and anything else gives an empty string.
      var initialCategory = GetCurrentCategory(selectedNode.Value)?.Text ?? string.Empty;
      categoryProperty.Value = initialCategory;
      // Only the root's children are expanded, so the combo box lists the top-level category
      // names.
      var categories = fakeRoot
        .TraverseTree<TreeItem>(item => item is FakeRoot root ? root.Children : Enumerable.Empty<TreeItem>(), null, true)
        .OfType<CategoryItem>()
        .Select(item => item.Text)
        .ToList();
      var categoryInput = categoryProperty.GetEditableBeComboBox(dialogLt, categories).WithTextNotEmpty(dialogLt)
        .WithDescription("Category: ", dialogLt);
      // The name must be non-empty and a valid file name before the dialog can submit.
      var moduleInput = moduleProperty.GetBeTextBox(dialogLt).WithTextNotEmpty(dialogLt).WithValidFileName(dialogLt, "Module name")
        .WithDescription("Name: ", dialogLt);
      var table = GetSpanGrid("auto, *");
      table.AddColumnElementToNewRow(categoryInput);
      table.AddColumnElementToNewRow(moduleInput);
      return table;
    }

    [CanBeNull]
    private static CategoryItem GetCurrentCategory([CanBeNull] TreeItem selectedNodeValue)
    {
      switch (selectedNodeValue)
      {
        case ModuleItem moduleItem:
          return moduleItem.Parent as CategoryItem;
        case CategoryItem categoryItem:
          return categoryItem;
        default:
          return null;
      }
    }

     /// <summary>
     /// Preconfigured categories are added first, so they appear above user-defined ones.
     /// </summary>
     private void FillTree(Lifetime lifetime, FakeRoot fakeRoot)
    {
      FillTree(lifetime, fakeRoot, myOptionsMgr.PreconfiguredModules, true);
      FillTree(lifetime, fakeRoot, myOptionsMgr.UserDefinedModules, false);
    }

    /// <summary>
    /// Creates one lazy category per map key. The modules are turned into nodes only when the
    /// category is expanded.
    /// </summary>
    private void FillTree(Lifetime lifetime, TreeItem fakeRoot, OneToListMap<string, Pair<bool, string>> categoriesSource, bool isPreconfigured)
    {
      foreach (var (category, modules) in categoriesSource)
      {
        var categoryNode = new LazyCategoryItem(lifetime, fakeRoot, category, isPreconfigured, modules);
        fakeRoot.Children.Add(categoryNode);
      }
    }

    public override bool OnOk()
    {
      // The commit happens later, when the page lifetime ends and the bracket in the constructor
      // runs.
      myPageCommitted = true;
      return true;
    }
  }
}
