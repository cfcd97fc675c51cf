/*
 * Plugs the project-resource serializers into designer serialization. A request for a member
 * serializer of a property descriptor gets the current member serializer wrapped. A request for a
 * component's CodeDom serializer gets the current component serializer wrapped. In both cases the
 * existing serializer becomes the fallback.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Serialization
{
  public class JetSerializationProvider : IDesignerSerializationProvider
  {
    private readonly IServiceContainer myContainer;

    public JetSerializationProvider(IServiceContainer container)
    {
      myContainer = container;
    }

    public object GetSerializer(
      IDesignerSerializationManager manager,
      object currentSerializer,
      Type objectType,
      Type serializerType)
    {
      // Without an existing serializer there is nothing to fall back to, so no wrapper is offered.
      if (currentSerializer == null) return null;

      // The is-checks keep a serializer that is already wrapped from being wrapped a second time.
      if (serializerType == typeof(MemberCodeDomSerializer) 
          && typeof(PropertyDescriptor).IsAssignableFrom(objectType)
          && !(currentSerializer is JetProjectResourceMemberCodeDomSerializer))
      {
        return new JetProjectResourceMemberCodeDomSerializer((MemberCodeDomSerializer) currentSerializer);
      }
      if (serializerType == typeof(CodeDomSerializer) && typeof(IComponent).IsAssignableFrom(objectType) && !(currentSerializer is JetProjectResourceComponentCodeDomSerializer))
      {
        return new JetProjectResourceComponentCodeDomSerializer(myContainer, (CodeDomSerializer) currentSerializer);
      }
      return null;
    }
  }
}
