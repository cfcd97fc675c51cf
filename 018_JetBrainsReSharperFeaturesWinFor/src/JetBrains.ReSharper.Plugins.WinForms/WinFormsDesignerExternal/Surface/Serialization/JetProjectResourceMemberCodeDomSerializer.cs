/*
 * Emits and reads back references to project-wide resources when property assignments are written
 * to code. Serialize first looks for a ProjectResource in the component's site dictionary, stored
 * under JetProjectResourceComponentCodeDomSerializer.ProjectResourceDictionaryBaseId plus the
 * property name. That serializer records the entry while reading such an assignment. If an entry
 * is found, a strong-typed reference is written; otherwise the wrapped default member serializer
 * handles the property.
 */
using System.CodeDom;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Serialization
{
  public class JetProjectResourceMemberCodeDomSerializer : MemberCodeDomSerializer
  {
    /// <summary>
    /// Serializer being wrapped; it handles every property that has no stored project resource, and
    /// it answers ShouldSerialize.
    /// </summary>
    private readonly MemberCodeDomSerializer myDefaultSerializer;

    public JetProjectResourceMemberCodeDomSerializer(MemberCodeDomSerializer defaultSerializer)
    {
      myDefaultSerializer = defaultSerializer;
    }

    public override void Serialize(IDesignerSerializationManager manager, object value, MemberDescriptor descriptor, CodeStatementCollection statements)
    {
      if (!SerializeProjectResource(manager, value, descriptor, statements))
      {
        myDefaultSerializer.Serialize(manager, value, descriptor, statements);
      }
    }

    /// <summary>
    /// Returns false at the first missing piece, so Serialize falls back to the default serializer.
    /// Take a property Image whose component site dictionary holds a resource under
    /// "JetProjectResource-Image": this adds "&lt;target&gt;.Image =
    /// global::&lt;StrongTypeName&gt;.&lt;ID&gt;".
    /// </summary>
    private bool SerializeProjectResource(IDesignerSerializationManager manager, object value, MemberDescriptor descriptor, CodeStatementCollection statements)
    {
      var propertyDescriptor = descriptor as PropertyDescriptor;
      if (propertyDescriptor == null) return false;

      var component = value as IComponent;
      if (component == null) return false;

      // A property still at its default value gets no statement here and is passed to the default
      // serializer.
      if (!propertyDescriptor.ShouldSerializeValue(component)) return false;

      var target = SerializeToExpression(manager, value);
      if (target == null) return false;

      var dictionaryService = component.Site.TryGetService<IDictionaryService>();
      if (dictionaryService == null)
        return false;

      var dictionaryKey = JetProjectResourceComponentCodeDomSerializer.ProjectResourceDictionaryBaseId + propertyDescriptor.Name;

      if (!(dictionaryService.GetValue(dictionaryKey) is ProjectResource result))
        return false;
      
      var resourceTargetExpression = new CodeTypeReferenceExpression(new CodeTypeReference(result.StrongTypeName, CodeTypeReferenceOptions.GlobalReference));
      var resourceReferenceExpression = new CodePropertyReferenceExpression(resourceTargetExpression, result.ID);

      var assignStatement = new CodeAssignStatement(new CodePropertyReferenceExpression(target, propertyDescriptor.Name), resourceReferenceExpression);
      statements.Add(assignStatement);

      return true;
    }

    public override bool ShouldSerialize(IDesignerSerializationManager manager, object value, MemberDescriptor descriptor)
    {
      return myDefaultSerializer.ShouldSerialize(manager, value, descriptor);
    }
  }
}
