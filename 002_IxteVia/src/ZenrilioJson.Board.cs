/*
 * Builds System.Text.Json source-generation metadata for BoardLine, BoardPosition and
 * Checks.Check. Each Create_ method first defers to a converter registered at runtime in the
 * options. Otherwise it builds object metadata from three pieces: a creator that passes
 * constructor arguments by position, property descriptors, and a fast-path serialize handler.
 * Deserialization always goes through the constructor, because every property setter throws. The
 * handlers share the PropName_ values and IReadOnlyListInt32SerializeHandler with the rest of the
 * class, so BoardLine and BoardPosition write Refs the same way.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace IxteVia;

internal sealed partial class ZenrilioJson : JsonSerializerContext, IJsonTypeInfoResolver
{
 private JsonTypeInfo<BoardLine> Create_BoardLine(JsonSerializerOptions options)
 {
 // If the options carry a custom converter for BoardLine, its type info is used and the generated
 // metadata below is skipped; OriginatingResolver is still assigned on both branches.
 if (!TryGetTypeInfoForRuntimeCustomConverter<BoardLine>(options, out JsonTypeInfo<BoardLine> jsonTypeInfo))
 {
 // ObjectCreator is null, so there is no parameterless construction: args[0] and args[1] are cast
 // to string and IReadOnlyList<int>, and that order must match the Position values in
 // BoardLineCtorParamInit.
 JsonObjectInfoValues<BoardLine> objectInfo = new()
 {
 ObjectCreator = null,
 ObjectWithParameterizedConstructorCreator = static args => new BoardLine((string)args[0], (IReadOnlyList<int>)args[1]),
 PropertyMetadataInitializer = _ => BoardLinePropInit(options),
 ConstructorParameterMetadataInitializer = BoardLineCtorParamInit,
 ConstructorAttributeProviderFactory = static () => typeof(BoardLine).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, [typeof(string), typeof(IReadOnlyList<int>)], modifiers: null),
 SerializeHandler = BoardLineSerializeHandler
 };

 // NumberHandling left null means the number handling configured on the options applies to this
 // type.
 jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<BoardLine>(options, objectInfo);
 jsonTypeInfo.NumberHandling = null;
 }

 // Stamps this context as the resolver that produced the info, whether it came from a custom
 // converter or from generated metadata.
 jsonTypeInfo.OriginatingResolver = this;
 return jsonTypeInfo;
 }

 private static JsonPropertyInfo[] BoardLinePropInit(JsonSerializerOptions options)
 {
 // The array length must equal the number of descriptors filled in below, here Text and Refs.
 JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
 // The setter throws because Text can only be supplied through the constructor; reading uses the
 // getter, and writing a value goes through the parameterized creator instead.
 JsonPropertyInfoValues<string> info0 = new()
 {
 IsProperty = true,
 IsPublic = true,
 IsVirtual = false,
 DeclaringType = typeof(BoardLine),
 Converter = null,
 Getter = static obj => ((BoardLine)obj).Text,
 Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
 IgnoreCondition = null,
 HasJsonInclude = false,
 IsExtensionData = false,
 NumberHandling = default,
 PropertyName = "Text",
 JsonPropertyName = null,
 AttributeProviderFactory = static () => typeof(BoardLine).GetProperty("Text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null)
 };
 properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
 // Both flags record Text as non-nullable, so options that enforce nullable annotations reject a
 // null here on read or write.
 properties[0].IsGetNullable = false;
 properties[0].IsSetNullable = false;
 JsonPropertyInfoValues<IReadOnlyList<int>> info1 = new()
 {
 IsProperty = true,
 IsPublic = true,
 IsVirtual = false,
 DeclaringType = typeof(BoardLine),
 Converter = null,
 Getter = static obj => ((BoardLine)obj).Refs,
 Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
 IgnoreCondition = null,
 HasJsonInclude = false,
 IsExtensionData = false,
 NumberHandling = default,
 PropertyName = "Refs",
 JsonPropertyName = null,
 AttributeProviderFactory = static () => typeof(BoardLine).GetProperty("Refs", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(IReadOnlyList<int>), types: [], modifiers: null)
 };
 // Refs uses the same pattern as Text: a getter for reading, a throwing setter, and non-nullable
 // flags.
 properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
 properties[1].IsGetNullable = false;
 properties[1].IsSetNullable = false;
 return properties;
 }

 /// <summary>
 /// Fast path used when serializing: a null BoardLine becomes a JSON null, otherwise an object is
 /// written with Text before Refs.
 /// </summary>
 private void BoardLineSerializeHandler(Utf8JsonWriter writer, BoardLine? value)
 {
 if (value == null)
 {
 writer.WriteNullValue();
 return;
 }

 writer.WriteStartObject();
 writer.WriteString(PropName_Text, value.Text);
 writer.WritePropertyName(PropName_Refs);
 // Refs is written through the shared list handler rather than a converter lookup, so BoardLine
 // and BoardPosition emit lists identically.
 IReadOnlyListInt32SerializeHandler(writer, value.Refs);
 writer.WriteEndObject();
 }

 /// <summary>
 /// Each Name must match a property name so incoming JSON values bind to the right argument;
 /// Position is the index into the args array used by the creator lambda.
 /// </summary>
 private static JsonParameterInfoValues[] BoardLineCtorParamInit() => new JsonParameterInfoValues[]
 {
 new()
 {
 Name = "Text",
 ParameterType = typeof(string),
 Position = 0,
 HasDefaultValue = false,
 DefaultValue = null,
 IsNullable = false
 },

 new()
 {
 Name = "Refs",
 ParameterType = typeof(IReadOnlyList<int>),
 Position = 1,
 HasDefaultValue = false,
 DefaultValue = null,
 IsNullable = false
 }
 };

 /// <summary>
 /// The first access resolves the type info through Options and caches it in _BoardPosition, and
 /// later accesses return the cached instance.
 /// </summary>
 public JsonTypeInfo<BoardPosition> BoardPosition => _BoardPosition ??= (JsonTypeInfo<BoardPosition>)Options.GetTypeInfo(typeof(BoardPosition));

 private JsonTypeInfo<BoardPosition> Create_BoardPosition(JsonSerializerOptions options)
 {
 // This is the same converter check as for BoardLine; a runtime converter for BoardPosition
 // replaces all generated metadata.
 if (!TryGetTypeInfoForRuntimeCustomConverter<BoardPosition>(options, out JsonTypeInfo<BoardPosition> jsonTypeInfo))
 {
 JsonObjectInfoValues<BoardPosition> objectInfo = new()
 {
 ObjectCreator = null,
 ObjectWithParameterizedConstructorCreator = static args => new BoardPosition((string)args[0], (string)args[1], (IReadOnlyList<int>)args[2]),
 PropertyMetadataInitializer = _ => BoardPositionPropInit(options),
 ConstructorParameterMetadataInitializer = BoardPositionCtorParamInit,
 ConstructorAttributeProviderFactory = static () => typeof(BoardPosition).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, [typeof(string), typeof(string), typeof(IReadOnlyList<int>)], modifiers: null),
 SerializeHandler = BoardPositionSerializeHandler
 };

 jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<BoardPosition>(options, objectInfo);
 jsonTypeInfo.NumberHandling = null;
 }

 jsonTypeInfo.OriginatingResolver = this;
 return jsonTypeInfo;
 }

 private static JsonPropertyInfo[] BoardPositionPropInit(JsonSerializerOptions options)
 {
 // Three slots for Who, Text and Refs, filled in the same order as the constructor parameters.
 JsonPropertyInfo[] properties = new JsonPropertyInfo[3];
 // Who follows the same pattern as the other properties: a getter for reading, a setter that
 // throws, and a value supplied only via the constructor.
 JsonPropertyInfoValues<string> info0 = new()
 {
 IsProperty = true,
 IsPublic = true,
 IsVirtual = false,
 DeclaringType = typeof(BoardPosition),
 Converter = null,
 Getter = static obj => ((BoardPosition)obj).Who,
 Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
 IgnoreCondition = null,
 HasJsonInclude = false,
 IsExtensionData = false,
 NumberHandling = default,
 PropertyName = "Who",
 JsonPropertyName = null,
 AttributeProviderFactory = static () => typeof(BoardPosition).GetProperty("Who", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null)
 };
 properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
 properties[0].IsGetNullable = false;
 properties[0].IsSetNullable = false;
 JsonPropertyInfoValues<string> info1 = new()
 {
 IsProperty = true,
 IsPublic = true,
 IsVirtual = false,
 DeclaringType = typeof(BoardPosition),
 Converter = null,
 Getter = static obj => ((BoardPosition)obj).Text,
 Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
 IgnoreCondition = null,
 HasJsonInclude = false,
 IsExtensionData = false,
 NumberHandling = default,
 PropertyName = "Text",
 JsonPropertyName = null,
 AttributeProviderFactory = static () => typeof(BoardPosition).GetProperty("Text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: [], modifiers: null)
 };
 properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
 properties[1].IsGetNullable = false;
 properties[1].IsSetNullable = false;
 JsonPropertyInfoValues<IReadOnlyList<int>> info2 = new()
 {
 IsProperty = true,
 IsPublic = true,
 IsVirtual = false,
 DeclaringType = typeof(BoardPosition),
 Converter = null,
 Getter = static obj => ((BoardPosition)obj).Refs,
 Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
 IgnoreCondition = null,
 HasJsonInclude = false,
 IsExtensionData = false,
 NumberHandling = default,
 PropertyName = "Refs",
 JsonPropertyName = null,
 AttributeProviderFactory = static () => typeof(BoardPosition).GetProperty("Refs", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(IReadOnlyList<int>), types: [], modifiers: null)
 };
 properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
 properties[2].IsGetNullable = false;
 properties[2].IsSetNullable = false;
 return properties;
 }

 /// <summary>
 /// A null value becomes a JSON null; otherwise the properties are written in the fixed order Who,
 /// Text, Refs.
 /// </summary>
 private void BoardPositionSerializeHandler(Utf8JsonWriter writer, BoardPosition? value)
 {
 if (value == null)
 {
 writer.WriteNullValue();
 return;
 }

 writer.WriteStartObject();
 // PropName_Text is shared with BoardLineSerializeHandler, so both types emit the same key for
 // Text.
 writer.WriteString(PropName_Who, value.Who);
 writer.WriteString(PropName_Text, value.Text);
 writer.WritePropertyName(PropName_Refs);
 IReadOnlyListInt32SerializeHandler(writer, value.Refs);
 writer.WriteEndObject();
 }

 /// <summary>
 /// Position 0 to 2 must stay aligned with the casts in the BoardPosition creator lambda; a
 /// mismatch would hand a value to the wrong parameter.
 /// </summary>
 private static JsonParameterInfoValues[] BoardPositionCtorParamInit() => new JsonParameterInfoValues[]
 {
 new()
 {
 Name = "Who",
 ParameterType = typeof(string),
 Position = 0,
 HasDefaultValue = false,
 DefaultValue = null,
 IsNullable = false
 },

 new()
 {
 Name = "Text",
 ParameterType = typeof(string),
 Position = 1,
 HasDefaultValue = false,
 DefaultValue = null,
 IsNullable = false
 },

 new()
 {
 Name = "Refs",
 ParameterType = typeof(IReadOnlyList<int>),
 Position = 2,
 HasDefaultValue = false,
 DefaultValue = null,
 IsNullable = false
 }
 };

 /// <summary>
 /// Caches Checks.Check type info in _Check on first access, the same way the BoardPosition
 /// property does.
 /// </summary>
 public JsonTypeInfo<Checks.Check> Check => _Check ??= (JsonTypeInfo<Checks.Check>)Options.GetTypeInfo(typeof(Checks.Check));

 private JsonTypeInfo<Checks.Check> Create_Check(JsonSerializerOptions options)
 {
 // A custom converter for Checks.Check supplied through the options takes precedence over the
 // generated metadata that follows.
 if (!TryGetTypeInfoForRuntimeCustomConverter<Checks.Check>(options, out JsonTypeInfo<Checks.Check> jsonTypeInfo))
 {
 JsonObjectInfoValues<Checks.Check> objectInfo = new()
 {
 ObjectCreator = null,
 ObjectWithParameterizedConstructorCreator = static args => new Checks.Check((string)args[0], (string)args[1], (string)args[2], (IReadOnlyList<string>)args[3], (string)args[4], (IReadOnlyList<string>)args[5], (bool)args[6], (bool)args[7], (bool)args[8], (string)args[9], (DateTime?)args[10]),
 PropertyMetadataInitializer = _ => CheckPropInit(options),
 ConstructorParameterMetadataInitializer = CheckCtorParamInit,
 ConstructorAttributeProviderFactory = static () => typeof(Checks.Check).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, [typeof(string), typeof(string), typeof(string), typeof(IReadOnlyList<string>), typeof(string), typeof(IReadOnlyList<string>), typeof(bool), typeof(bool), typeof(bool), typeof(string), typeof(DateTime?)], modifiers: null),
 SerializeHandler = CheckSerializeHandler
 };

 // The object info combines the parameterized creator, CheckPropInit and CheckCtorParamInit, and
 // CheckSerializeHandler for writing.
 jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Checks.Check>(options, objectInfo);
 jsonTypeInfo.NumberHandling = null;
 }

 jsonTypeInfo.OriginatingResolver = this;
 return jsonTypeInfo;
 }
}
