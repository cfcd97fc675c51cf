/*
 * Holds a method's namespace-and-type, name and raw ETW signature text, and derives readable forms
 * from them on demand. Signature text is parsed, turned into a function signature by a visitor and
 * rendered by one of two shared presenters: the default configuration for display, and the full
 * configuration, after EtwSignaturePatch.Apply adjusts the parse, for StrongSignature. Each
 * derived string is cached in a field on first use. Read and Write serialize the three strings in
 * the same order; the id is not written.
 */
using DPA.Plugin.Model.Id;
using DPA.Plugin.Util;
using JetBrains.Annotations;
using JetBrains.Common.SignatureDefinitions;
using JetBrains.DotTrace.Dal.Timeline.NewMetadata.Parser;
using JetBrains.DotTrace.Dal.Timeline.NewMetadata.Parser.Symbols;
using JetBrains.DotTrace.Dal.Timeline.NewMetadata.Parser.Visitors;
using JetBrains.Serialization;
using JetBrains.Util;
using JetBrains.Util.Logging;
using System;
using System.Text;
using DPA.Plugin.Implementation.Util;

namespace DPA.Plugin.Model {
  public class MethodNameParts {

    private static readonly SignaturePresenter ourDisplaySignaturePresenter =
      new SignaturePresenter(SignaturePresenterConfiguration.DefaultConfiguration);

    private static readonly SignaturePresenter ourStrongSignaturePresenter =
      new SignaturePresenter(SignaturePresenterConfiguration.FullConfiguration);

    private static readonly ILogger ourLogger = Logger.GetLogger<MethodNameParts>();

    /// <summary>
    /// Null means not yet built; once set they are reused, since BuildSignature never returns null.
    /// </summary>
    private string myStrongSignature;
    private string myTypeName;
    private string myDisplaySignature;


    public MethodNameParts(string namespaceAndType, string name, string etwSignature)
      : this(MethodNamePartsId.Empty, namespaceAndType, name, etwSignature) { }

    public MethodNameParts(
      MethodNamePartsId id, string namespaceAndType, string name, string etwSignature) {
      Id = id;
      NamespaceAndType = namespaceAndType;
      Name = name;
      EtwSignature = etwSignature;
    }

    public MethodNamePartsId Id { get; }

    public string NamespaceAndType { get; }
    public string Name { get; }

    public string EtwSignature { get; }

    /// <summary>
    /// Parses the ETW text, lets the optional patcher change the parsed signature before the
    /// visitor processes it, then presents it. A null from the Catch wrapper falls back to the raw
    /// text in backticks, so "abc" yields "`abc`".
    /// </summary>
    private static string BuildSignature(
      [NotNull] string etwSignature,
      SignaturePresenter signaturePresenter,
      Action<EtwSignature> signaturePatcher = null) =>
      ourLogger.Catch(
        () => {
          var signature = EtwSignatureParser.ParseSignature(etwSignature);
          var visitor = new SignatureDefinitionVisitor();
          signaturePatcher?.Invoke(signature);
          var functionSignature = visitor.Process(signature);
          return signaturePresenter.GetPresentation(functionSignature, null);
        }) ?? "`" + etwSignature + "`";

    public string StrongSignature =>
      myStrongSignature ?? (myStrongSignature =
        BuildSignature(EtwSignature, ourStrongSignaturePresenter, EtwSignaturePatch.Apply));

    private string DisplaySignature => myDisplaySignature ?? (myDisplaySignature =
                                         BuildSignature(EtwSignature, ourDisplaySignaturePresenter));

    public string Type => myTypeName ?? (myTypeName = IssueTypeNameConverter.Convert(NamespaceAndType, false));

    public string TypeAndName => Type + "." + Name;

    /// <summary>
    /// With Type "A", Name "M" and display signature "int" this gives "A.M(int)".
    /// </summary>
    public string TypeAndNameAndSignature => Type + "." + Name + "(" + DisplaySignature + ")";

    /// <summary>
    /// Unlike Type, the converter is called here with true and its result is not cached.
    /// </summary>
    public string Fqn => IssueTypeNameConverter.Convert(NamespaceAndType, true) + "." + Name + "(" + DisplaySignature
                           + ")";


    public override string ToString() => NamespaceAndType + "." + Name + "(" + EtwSignature + ")";

    /// <summary>
    /// Reads namespaceAndType, name and etwSignature in Write's order; the result has
    /// MethodNamePartsId.Empty.
    /// </summary>
    [UsedImplicitly]
    public static MethodNameParts Read(UnsafeReader reader) =>
      new MethodNameParts(reader.ReadString(), reader.ReadString(), reader.ReadString());


    [UsedImplicitly]
    public void Write(UnsafeWriter writer) {
      writer.Write(NamespaceAndType);
      writer.Write(Name);
      writer.Write(EtwSignature);
    }
  }
}
