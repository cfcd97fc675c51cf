using System;
using System.CodeDom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External
{
  /// <summary>Reads a whole number held as an object (a primitive expression's value) back as the int it was written
  /// from, where it fits, rather than as a long.</summary>
  public class Int32Converter : JsonConverter
  {
    public override bool CanConvert(Type objectType) => objectType == typeof(object);

    public override bool CanWrite => false;

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
      if (reader.TokenType != JsonToken.Integer)
        return serializer.Deserialize(reader);
      var value = Convert.ToInt64(reader.Value);
      return value >= int.MinValue && value <= int.MaxValue ? (object) (int) value : value;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
  }

  /// <summary>Reads a type reference through its constructors: setting its base type after its array rank would make an
  /// array's reference the reference of its element type.</summary>
  public class ReferenceTypeConverter : JsonConverter
  {
    public override bool CanConvert(Type objectType) => objectType == typeof(CodeTypeReference);

    public override bool CanWrite => false;

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
      if (reader.TokenType == JsonToken.Null)
        return null;
      var json = JObject.Load(reader);
      var elementType = json["ArrayElementType"]?.ToObject<CodeTypeReference>(serializer);
      var reference = elementType != null
        ? new CodeTypeReference(elementType, (int) json["ArrayRank"])
        : new CodeTypeReference((string) json["BaseType"], (CodeTypeReferenceOptions) (int) json["Options"]);
      foreach (var argument in json["TypeArguments"]?["$values"] ?? new JArray())
        reference.TypeArguments.Add(argument.ToObject<CodeTypeReference>(serializer));
      return reference;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
  }
}
