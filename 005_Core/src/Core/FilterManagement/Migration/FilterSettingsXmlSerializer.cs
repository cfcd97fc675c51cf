/*
 * Reads legacy coverage and attribute filter sets out of an XML element so they can be migrated.
 * The coverage reader looks for an include and an exclude container under the element and turns
 * each Filter child into a filter with four masks and an enabled flag. The attribute reader takes
 * AttributeFilter children directly under the element and keeps only their class mask. In both
 * readers a missing mask becomes "*", and a filter with no IsEnabled attribute counts as enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.velriRo.Workspace.Contract.Filtering;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.Interactive.Core.FilterManagement.Migration
{
  internal static class CoverageFilterSetXmlSerializer
  {
    /// <summary>
    /// These names must match the stored XML exactly; renaming one makes the matching masks read as
    /// "*" or whole filter lists read as empty.
    /// </summary>
    private const string
      IncludeFiltersElementName = "IncludeFilters",
      ExcludeFiltersElementName = "ExcludeFilters",
      FilterElementName = "Filter",
      ModuleMaskAttributeName = "ModuleMask",
      ModuleVersionMaskAttributeName = "ModuleVersionMask",
      ClassMaskAttributeName = "ClassMask",
      FunctionMaskAttributeName = "FunctionMask",
      IsEnabled = "IsEnabled";

    [NotNull]
    public static CoverageFilterSet ReadFromXml([NotNull] XmlElement element)
    {
      if (element == null)
        throw new ArgumentNullException("element");

      // Include and exclude lists are read independently, so a missing container yields an empty
      // list for that side only.
      var includeFilters = ReadFilters(element, IncludeFiltersElementName);
      var excludeFilters = ReadFilters(element, ExcludeFiltersElementName);

      return new CoverageFilterSet(includeFilters, excludeFilters);
    }

    [NotNull, ItemNotNull]
    private static IEnumerable<CoverageFilter> ReadFilters([NotNull] XmlElement element, [NotNull] string filtersElementName)
    {
      // A bare name is a relative XPath, so only a direct child is matched, and only the first one
      // if several exist; the same lookup serves the exclude container too.
      XmlNode includeFiltersElement = element.SelectSingleNode(filtersElementName);

      XmlNodeList filterElements = includeFiltersElement?.SelectNodes(FilterElementName);

      // A missing container makes the ?. yield null, which maps to a shared empty list rather than
      // an error.
      if (filterElements == null)
      {
        return EmptyList<CoverageFilter>.InstanceList;
      }

      // OfType drops non-element nodes such as comments, and the Select is deferred, so the XML is
      // read only when the result is enumerated. Example: <Filter ClassMask="Foo.*"/> gives module
      // "*", version "*", class "Foo.*", function "*", enabled true.
      return filterElements.
        OfType<XmlElement>().
        Select(
          filterElement => new CoverageFilter(
            filterElement.HasAttribute(ModuleMaskAttributeName)
              ? filterElement.GetAttribute(ModuleMaskAttributeName)
              : "*",
            filterElement.HasAttribute(ModuleVersionMaskAttributeName)
              ? filterElement.GetAttribute(ModuleVersionMaskAttributeName)
              : "*",
            filterElement.HasAttribute(ClassMaskAttributeName)
              ? filterElement.GetAttribute(ClassMaskAttributeName)
              : "*",
            filterElement.HasAttribute(FunctionMaskAttributeName)
              ? filterElement.GetAttribute(FunctionMaskAttributeName)
              : "*",
            !filterElement.HasAttribute(IsEnabled) ||
            XmlUtil.GetAttribute<bool>(filterElement, IsEnabled).GetValueOrDefault(true)));
    }
  }

  internal static class AttributeFilterSetXmlSerializer
  {
    private const string
      FilterElementName = "AttributeFilter",
      ClassMaskAttributeName = "ClassMask",
      AssemblyOrModuleMaskAttributeName = "AssemblyOrModule",
      IsEnabled = "IsEnabled";

    [NotNull]
    public static AttributeFilterSet ReadFromXml([NotNull] XmlElement element)
    {
      if (element == null)
        throw new ArgumentNullException("element");

      // Unlike coverage filters, attribute filters sit directly under the given element with no
      // container element.
      var excludeFilters = ReadFilters(element);

      return new AttributeFilterSet(excludeFilters);
    }

    [NotNull, ItemNotNull]
    private static IEnumerable<AttributeFilter> ReadFilters([NotNull] XmlNode element)
    {
      var filters = new List<AttributeFilter>();

      if (element == null)
      {
        return filters;
      }

      XmlNodeList filterElements = element.SelectNodes(FilterElementName);

      if (filterElements == null)
      {
        return filters;
      }

      // Non-element nodes in the list are skipped by the as-cast below.
      foreach (object node in filterElements)
      {
        var filterElement = node as XmlElement;
        if (filterElement == null)
        {
          continue;
        }

        string classMask = filterElement.HasAttribute(ClassMaskAttributeName) ?
          filterElement.GetAttribute(ClassMaskAttributeName) :
          "*";

        string assemblyOrModuleMask = filterElement.HasAttribute(AssemblyOrModuleMaskAttributeName) ?
          filterElement.GetAttribute(AssemblyOrModuleMaskAttributeName) :
          "*";

        // Any character other than '*' makes the module mask specific. Such a mask is logged and
        // then ignored; an empty mask counts as not specific and is not logged.
        if (assemblyOrModuleMask.Any(c => c != '*'))
        {
          Logger.GetLogger(typeof(AttributeFilterSetXmlSerializer)).Info(
            "Attribute filter's 'module' parameter is obsolete and will be ignored ({0})",
            assemblyOrModuleMask);
          // All is true for an empty string, so an empty or all-asterisk class mask is dropped
          // here. Example: AssemblyOrModule="MyLib" with no ClassMask is dropped, while with
          // ClassMask="Foo" it becomes a filter on "Foo" alone.
          if (classMask.All(c => c == '*'))
          {
            continue;
          }
        }

        var filter = new AttributeFilter(
          classMask,
          !filterElement.HasAttribute(IsEnabled) ||
          XmlUtil.GetAttribute<bool>(filterElement, IsEnabled).GetValueOrDefault(true));

        filters.Add(filter);
      }

      return filters;
    }
  }
}
