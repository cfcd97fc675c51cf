/*
 * Base form for resource editors, with a helper that turns names into valid C# identifiers.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using JetBrains.Annotations;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources
{
  internal class ResourceEditor : Form
  {
    [NotNull] private readonly Regex myNamingRule = new Regex(@"[\W]");
    [NotNull] private readonly CodeDomProvider myCodeDomProvider = CodeDomProvider.CreateProvider("C#");

    public virtual AddedResourceInfo AddedResource { get; protected set; }

    [NotNull]
    public virtual List<CreatedProjectResource> CreatedProjectResources { get; }

    /// <summary>
    /// A valid name is kept. Otherwise each non-word character becomes an underscore, and if the
    /// result is still invalid an underscore is prefixed: "my image.png" gives "my_image_png",
    /// "1icon" gives "_1icon", and "class" gives "_class".
    /// </summary>
    protected string PreprocessName(string name)
    {
      if (myCodeDomProvider.IsValidIdentifier(name))
        return name;

      var result = myNamingRule.Replace(name, "_");
      if (!myCodeDomProvider.IsValidIdentifier(result))
        return "_" + result;
      return result;
    }
  }
}
