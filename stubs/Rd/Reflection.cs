// Stand-in for Rd's reflection serializers (JetBrains.Rd.Reflection): the catalog of the types a protocol carries, and
// the registrar that registers serializers for them.
using System;
using System.Collections.Generic;

namespace JetBrains.Rd.Reflection
{
  public interface ITypesCatalog
  {
    IEnumerable<Type> Types { get; }
  }

  public interface ITypesRegistrar
  {
    void RegisterTypes(ISerializers serializers);
  }
}
