/*
 * Reads assignments of project-wide resources when code is loaded, and otherwise defers to a
 * wrapped CodeDom serializer. Deserialize handles each statement on its own. An assignment whose
 * right side carries project-resource user data sets the property to the resource's image. It also
 * records the resource in the component's site dictionary, where
 * JetProjectResourceMemberCodeDomSerializer finds it to write the same reference back. The
 * Serialize and naming members delegate unchanged.
 */
using System;
using System.CodeDom;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using JetBrains.Diagnostics;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services;
using JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Resources;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Serialization
{
  public class JetProjectResourceComponentCodeDomSerializer : CodeDomSerializer
  {
    private readonly CodeDomSerializer myDefaultSerializer;
    private readonly DesignerExceptionService myExceptionService;

    /// <summary>
    /// UserData keys on the right-hand property reference: the first marks a project resource, and
    /// the second holds the strong type name of the resource class.
    /// </summary>
    private const string ProjectResourceId = "ProjectGlobalResource";
    private const string ProjectResourceStrongTypeName = "ResourceClassStrongName";
    /// <summary>
    /// Prefix of the site-dictionary key; the property name is appended, giving e.g.
    /// "JetProjectResource-Image".
    /// </summary>
    public const string ProjectResourceDictionaryBaseId = "JetProjectResource-";

    public JetProjectResourceComponentCodeDomSerializer(IServiceContainer container, CodeDomSerializer defaultSerializer)
    {
      myExceptionService = container.GetService<DesignerExceptionService>();
      myDefaultSerializer = defaultSerializer;
    }

    /// <summary>
    /// Any exception raised while reading is passed to the exception service, and null is returned
    /// instead of propagating it.
    /// </summary>
    public override object Deserialize(IDesignerSerializationManager manager, object codeObject)
    {
      try
      {
        if (codeObject is CodeStatementCollection statements)
        {
          object returnValue = null;

          foreach (CodeStatement statement in statements)
          {
            // Only the first statement not handled as a project resource goes to the default
            // serializer, and its result becomes the return value. Later ones are read with
            // DeserializeStatement. Resource statements never change the returned object.
            if (!TryDeserializeProjectResourceStatement(manager, statement))
            {
              if (returnValue == null)
              {
                returnValue = myDefaultSerializer.Deserialize(manager, new CodeStatementCollection(new CodeStatement[] {statement}));
              }
              else
              {
                DeserializeStatement(manager, statement);
              }
            }
          }

          return returnValue;
        }
        return myDefaultSerializer.Deserialize(manager, codeObject);
      }
      catch (Exception e)
      {
        myExceptionService.ProcessException(e);
      }
      return null;
    }

    private bool TryDeserializeProjectResourceStatement(IDesignerSerializationManager manager, CodeStatement statement)
    {
      if (!(statement is CodeAssignStatement assignStatement)) return false;
      return TryDeserializeProjectResourceAssigmentStatement(manager, assignStatement);
    }

    /// <summary>
    /// Returns false, leaving the statement to normal reading, unless three things hold. The left
    /// side must be a property on an object that the default serializer turns into a component.
    /// That component must have a property with exactly that name, matched case-sensitively. The
    /// right side must resolve to a project resource.
    /// </summary>
    private bool TryDeserializeProjectResourceAssigmentStatement(IDesignerSerializationManager manager, CodeAssignStatement assignStatement)
    {
      if (!(assignStatement.Left is CodePropertyReferenceExpression targetPropertyReferenceExpression))
        return false;
      if (!(assignStatement.Right is CodePropertyReferenceExpression resourceReferenceExpression))
        return false;

      if (!(myDefaultSerializer.Deserialize(manager, targetPropertyReferenceExpression.TargetObject) is IComponent component))
        return false;

      var propertyDescriptor = TypeDescriptor.GetProperties(component).Find(targetPropertyReferenceExpression.PropertyName, false);
      if (propertyDescriptor == null) return false;

      var resource = TryGetPropertyReferenceResource(manager, resourceReferenceExpression);
      if (resource == null)
        return false;

      // The property receives only the resource's image; the dictionary keeps the whole resource,
      // so saving can emit the reference instead of the image.
      propertyDescriptor.SetValue(component, resource.Value.Image);
      SaveComponentResource(component, targetPropertyReferenceExpression.PropertyName, resource.Value);
      return true;
    }

    /// <summary>
    /// Take a right side such as Resources.Logo whose user data marks a project resource. This
    /// finds the resource file by the stored strong type name and returns its entry for "Logo". It
    /// returns null when the marker or the file is missing. A missing JetProjectResourceService
    /// fails the NotNull assertion.
    /// </summary>
    private static ProjectResource? TryGetPropertyReferenceResource(IDesignerSerializationManager manager, CodePropertyReferenceExpression propertyReferenceExpression)
    {
      var hasProjectResourceUserData = propertyReferenceExpression.UserData.Contains(ProjectResourceId);
      if (!hasProjectResourceUserData)
        return null;
      var strongName = (string) propertyReferenceExpression.UserData[ProjectResourceStrongTypeName];
      var resourceService = manager.GetService<JetProjectResourceService>().NotNull("resourceService != null");
      var resource = resourceService.GetProjectResourceFile(strongName);
      if (resource == null)
        return null;
      var propertyReferenceName = propertyReferenceExpression.PropertyName;
      return resource[propertyReferenceName];
    }

    private static void SaveComponentResource(IComponent component, string propertyName, ProjectResource resource)
    {
      // Uses the same key format the member serializer reads; a component site without a
      // dictionary service fails the assertion.
      var dictionaryService = component.Site.GetService<IDictionaryService>().NotNull("dictionaryService != null");
      dictionaryService.SetValue(ProjectResourceDictionaryBaseId + propertyName, resource);
    }

    public override string GetTargetComponentName(CodeStatement statement, CodeExpression expression, Type targetType)
    {
      return myDefaultSerializer.GetTargetComponentName(statement, expression, targetType);
    }

    public override object Serialize(IDesignerSerializationManager manager, object value)
    {
      return myDefaultSerializer.Serialize(manager, value);
    }

    public override object SerializeAbsolute(IDesignerSerializationManager manager, object value)
    {
      return myDefaultSerializer.SerializeAbsolute(manager, value);
    }

    public override CodeStatementCollection SerializeMember(IDesignerSerializationManager manager, object owningObject, MemberDescriptor member)
    {
      return myDefaultSerializer.SerializeMember(manager, owningObject, member);
    }

    public override CodeStatementCollection SerializeMemberAbsolute(IDesignerSerializationManager manager, object owningObject, MemberDescriptor member)
    {
      return myDefaultSerializer.SerializeMemberAbsolute(manager, owningObject, member);
    }
  }
}
