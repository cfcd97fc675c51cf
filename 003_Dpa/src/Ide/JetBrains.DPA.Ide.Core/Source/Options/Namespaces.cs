// The DPA plug-in's namespaces that the filter dialogs import and use nothing of.
namespace DPA.Plugin.Implementation.Filter { }
namespace DPA.Plugin.Presentation { }
