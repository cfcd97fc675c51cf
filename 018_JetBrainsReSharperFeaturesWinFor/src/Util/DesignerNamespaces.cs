// Namespaces of the designer that the files import and use nothing of.
namespace JetBrains.ReSharper.Features.WinForms.Designer.Util { }
namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Methods { }
