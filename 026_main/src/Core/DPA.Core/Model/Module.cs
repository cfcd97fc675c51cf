/*
 * Names a module and holds its id; built from a name alone, it carries ModuleId.Empty and
 * IsPersisted is false.
 */
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Model {
  public class Module {
    public ModuleId Id { get; }
    public string Name { get; }

    public Module(ModuleId id, string name) {
      Id = id;
      Name = name;
    }

    public Module(string name)
      : this(ModuleId.Empty, name) { }

    public bool IsPersisted => Id != ModuleId.Empty;
  }
}
