/*
 * Supplies System.Text.Json metadata that lets this serializer context read and write Checks.Check
 * and ClaudeSessions.Entry from fixed descriptions instead of discovering their members at run
 * time. For Check, the property metadata exposes twelve getters, but every setter either throws or
 * is absent, so reading JSON has to fill a Check through the constructor parameters listed by
 * CheckCtorParamInit, matched to properties by name. Writing can instead take the direct path in
 * CheckSerializeHandler, which emits the same twelve values in the same order and reuses the
 * shared PropName_ fields and the list handler defined elsewhere in this class. The
 * ClaudeSessionEntry property caches the type info it gets from Options, and
 * Create_ClaudeSessionEntry builds that info from the constructor, unless a custom converter
 * registered in the options takes over.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace IxteVia
{
#pragma warning disable 0162
#pragma warning disable CS0219
#pragma warning disable CS9113
    /// <summary>
    ///用于高效序列化和反序列化的元数据。
    /// </summary>
    internal sealed partial class ZenrilioJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds one JsonPropertyInfo per Check property through
        /// JsonMetadataServices.CreatePropertyInfo, bound to the options passed in. The array
        /// order, Id first and AllowedCommands last, is the same order CheckSerializeHandler writes
        /// in. A property added to or removed from Check has to be changed both here and in that
        /// handler.
        /// </summary>
        private static JsonPropertyInfo[] CheckPropInit(JsonSerializerOptions options)
        {
            // The size must equal the number of infoN blocks below. With eleven blocks, slot 11
            // would stay null. With thirteen, the last assignment would throw
            // IndexOutOfRangeException.
            var properties = new JsonPropertyInfo[12];

            // The throwing Setter marks Id as init-only. On read, its value reaches the object
            // only through the constructor parameter also named "Id", so the names here and in
            // CheckCtorParamInit must stay identical. AttributeProviderFactory is a factory, so
            // its reflection lookup runs only when something asks for the property's attributes.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Checks.Check),
                Converter = null,
                Getter = static obj => ((Checks.Check)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Checks.Check).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Both flags false declare Id non-nullable. When the options turn on
            // RespectNullableAnnotations, writing a null Id and reading a JSON null into it both
            // throw a JsonException. Without that option, the flags have no effect.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Checks.Check),
                Converter = null,
                Getter = static obj => ((Checks.Check)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Checks.Check).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Name follows the same pattern as Id: non-nullable in both directions, init-only, and
            // filled only through the constructor parameter at position 1.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Checks.Check),
                Converter = null,
                Getter = static obj => ((Checks.Check)obj).Message,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Checks.Check).GetProperty("Message", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Message is treated like Id and Name and fills constructor position 2.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Checks.Check),
                Converter = null,
                Getter = static obj => ((Checks.Check)obj).Sites,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Sites",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Checks.Check).GetProperty("Sites", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null)
            };
            // The type argument is spelled out because the property type is an interface,
            // IReadOnlyList<string>. On read, the list comes from the constructor parameter
            // "Sites", whose ParameterType is the same interface.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<string>>(options, info3);
            // Sites is the only list that is non-nullable in both directions. Commands leaves the
            // flags at their defaults, and AllowedCommands sets only the getter flag.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Checks.Check),
                Converter = null,
                Getter = static obj => ((Checks.Check)obj).Runner,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Runner",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Checks.Check).GetProperty("Runner", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Runner is a non-nullable string. When the JSON has no "Runner" member, the
            // constructor receives the default value declared for position 4 in
            // CheckCtorParamInit.
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new JsonPropertyInfoValues<IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Checks.Check),
                Converter = null,
                Getter = static obj => ((Checks.Check)obj).Commands,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Commands",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Checks.Check).GetProperty("Commands", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null)
            };
            // No nullability flags are set for Commands, so null passes here even with
            // RespectNullableAnnotations on. This agrees with its constructor parameter, which is
            // nullable and defaults to null.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<string>>(options, info5);

            var info6 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Checks.Check),
                Converter = null,
                Getter = static obj => ((Checks.Check)obj).Notify,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Notify",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Checks.Check).GetProperty("Notify", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Notify is a bool, a value type, so null cannot occur and no nullability flags are
            // set. A missing "Notify" member gives the constructor default false.
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Checks.Check),
                Converter = null,
                Getter = static obj => ((Checks.Check)obj).Log,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Log",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Checks.Check).GetProperty("Log", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Log works like Notify: a bool filled through constructor position 7, defaulting to
            // false.
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Checks.Check),
                Converter = null,
                Getter = static obj => ((Checks.Check)obj).OnlyIfChanged,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "OnlyIfChanged",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Checks.Check).GetProperty("OnlyIfChanged", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            // OnlyIfChanged is the third bool and fills constructor position 8, defaulting to
            // false.
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            // The declared type is string?, and the reflection lookup below still names
            // typeof(string), because nullable reference annotations do not change the runtime
            // type.
            var info9 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Checks.Check),
                Converter = null,
                Getter = static obj => ((Checks.Check)obj).LastResult,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "LastResult",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Checks.Check).GetProperty("LastResult", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);

            // Here the type really is Nullable<DateTime>, unlike the string? above. That is why
            // the reflection lookup names typeof(DateTime?) and why the handler writes this value
            // through the NullableDateTime type info.
            var info10 = new JsonPropertyInfoValues<global::System.DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Checks.Check),
                Converter = null,
                Getter = static obj => ((Checks.Check)obj).LastRun,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "LastRun",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Checks.Check).GetProperty("LastRun", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTime?), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTime?>(options, info10);

            // AllowedCommands has Setter = null and no entry in CheckCtorParamInit. The serializer
            // writes it, but nothing on a Check can receive it when reading.
            var info11 = new JsonPropertyInfoValues<IReadOnlyList<string>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Checks.Check),
                Converter = null,
                Getter = static obj => ((Checks.Check)obj).AllowedCommands,
                Setter = null,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "AllowedCommands",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Checks.Check).GetProperty("AllowedCommands", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<string>?>(options, info11);
            // Only the getter flag is set, because with no setter there is no read path to mark.
            // Under RespectNullableAnnotations, writing a Check whose AllowedCommands is null
            // would throw through the metadata path.
            properties[11].IsGetNullable = false;

            // The serializer calls this through PropertyMetadataInitializer. Each call allocates a
            // fresh array tied to the options given.
            return properties;
        }
        /// <summary>
        /// Writes a Check directly to the Utf8JsonWriter without reading the property metadata
        /// above. Renaming a JSON member therefore means changing the matching PropName_ field, and
        /// the key order written here is fixed.
        /// </summary>
        private void CheckSerializeHandler(Utf8JsonWriter writer, Checks.Check? value)
        {
            // A null Check becomes the single JSON token null, not an empty object. The early
            // return keeps WriteStartObject from running.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Utf8JsonWriter.WriteString writes JSON null when the string is null, so a null Id
            // gives "Id":null here whatever the nullability flags say.
            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_Name, value.Name);
            writer.WriteString(PropName_Message, value.Message);
            // The name is written first because the list handler writes only a value. It must
            // produce exactly one JSON value, or the object becomes malformed.
            writer.WritePropertyName(PropName_Sites);
            IReadOnlyListStringSerializeHandler(writer, value.Sites);
            writer.WriteString(PropName_Runner, value.Runner);
            writer.WritePropertyName(PropName_Commands);
            IReadOnlyListStringSerializeHandler(writer, value.Commands);
            // Booleans are written as the literals true or false. For example, Notify = true and
            // Log = false give "Notify":true,"Log":false.
            writer.WriteBoolean(PropName_Notify, value.Notify);
            writer.WriteBoolean(PropName_Log, value.Log);
            writer.WriteBoolean(PropName_OnlyIfChanged, value.OnlyIfChanged);
            // LastResult is string?, so a Check that has never stored a result writes
            // "LastResult":null.
            writer.WriteString(PropName_LastResult, value.LastResult);
            writer.WritePropertyName(PropName_LastRun);
            // Utf8JsonWriter has no direct method for a nullable DateTime, so the value goes
            // through the NullableDateTime type info. A null LastRun gives null, and a set value
            // gives the default ISO 8601 text, such as "2020-01-02T03:04:05".
            JsonSerializer.Serialize(writer, value.LastRun, NullableDateTime);
            writer.WritePropertyName(PropName_AllowedCommands);
            // AllowedCommands goes through the same list handler as Sites and Commands. It appears
            // in the output even though CheckCtorParamInit has no parameter to read it back.
            IReadOnlyListStringSerializeHandler(writer, value.AllowedCommands);
            // Closes the object opened above. The writer would report invalid JSON if anything
            // were written between here and the next value without a separator context.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Describes the eleven Check constructor parameters in positional order 0 to 10. The
        /// serializer pairs each JSON member with a parameter by the Name field, so these names
        /// must match the PropertyName values in CheckPropInit. AllowedCommands has no parameter.
        /// </summary>
        private static JsonParameterInfoValues[] CheckCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // Id, Name, Message and Sites have no default. Every later parameter has one. For
                // example, reading {"Id":"a","Name":"b","Message":"c","Sites":[]} passes Runner
                // "Claude", Commands null, false for Notify, Log and OnlyIfChanged, and null for
                // LastResult and LastRun.
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Message",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Sites",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Runner",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = "Claude",
                IsNullable = false
            },
            new()
            {
                Name = "Commands",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Notify",
                ParameterType = typeof(bool),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false
            },
            new()
            {
                Name = "Log",
                ParameterType = typeof(bool),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false
            },
            new()
            {
                Name = "OnlyIfChanged",
                ParameterType = typeof(bool),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false
            },
            new()
            {
                Name = "LastResult",
                ParameterType = typeof(string),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "LastRun",
                ParameterType = typeof(global::System.DateTime?),
                Position = 10,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };
        /// <summary>用于 <see cref="ClaudeSessions.Entry"/> 类型的元数据。
        /// </summary>
        public JsonTypeInfo<ClaudeSessions.Entry> ClaudeSessionEntry
        {
            // ??= stores the result of Options.GetTypeInfo on the first read, and later reads
            // return the cached field. The cast succeeds only if the resolver returns a
            // JsonTypeInfo<ClaudeSessions.Entry> for that type. Two threads doing the first read
            // at the same time may each call GetTypeInfo, and the field keeps whichever assignment
            // lands last.
            get => _ClaudeSessionEntry ??= (JsonTypeInfo<ClaudeSessions.Entry>)Options.GetTypeInfo(typeof(ClaudeSessions.Entry));
        }
        /// <summary>
        /// Builds the type info for ClaudeSessions.Entry bound to the given options. The result is
        /// a converter-based info when the options carry a custom converter for Entry, and
        /// otherwise an object info created from the constructor described below.
        /// </summary>
        private JsonTypeInfo<ClaudeSessions.Entry> Create_ClaudeSessionEntry(JsonSerializerOptions options)
        {
            // When the options hold a converter for Entry, this call hands back type info built
            // around that converter. The whole object description below is then skipped, and only
            // the resolver is stamped on at the end.
            if (!TryGetTypeInfoForRuntimeCustomConverter<ClaudeSessions.Entry>(options, out JsonTypeInfo<ClaudeSessions.Entry> jsonTypeInfo))
            {
                // ObjectCreator is null because Entry is built only through its seven-argument
                // constructor. The creator casts args by position: four strings, an int at index
                // 4, a string at 5 and a DateTime at 6. ClaudeSessionEntryCtorParamInit must list
                // its parameters in that same order, or a cast such as (int)args[4] fails with
                // InvalidCastException. Property and constructor metadata are supplied through
                // delegates, so they are built only when the serializer asks for them.
                var objectInfo = new JsonObjectInfoValues<ClaudeSessions.Entry>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new ClaudeSessions.Entry(
                        (string)args[0],
                        (string)args[1],
                        (string)args[2],
                        (string)args[3],
                        (int)args[4],
                        (string)args[5],
                        (global::System.DateTime)args[6]),
                    PropertyMetadataInitializer = _ => ClaudeSessionEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = ClaudeSessionEntryCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(ClaudeSessions.Entry).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(int), typeof(string), typeof(global::System.DateTime) }, null),
                    SerializeHandler = ClaudeSessionEntrySerializeHandler
                };
                // Combines the creator, the metadata initializers and
                // ClaudeSessionEntrySerializeHandler into one JsonTypeInfo for the given options.
                // The serializer may use that handler for writing when the options allow it.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ClaudeSessions.Entry>(options, objectInfo);
                // A null NumberHandling means the type sets no number handling of its own, so the
                // handling configured on the options applies. The int argument is then read and
                // written as the options dictate.
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }

            // Records this context as the source of the type info on both the converter path and
            // the object path. This lets the options recognise the info as coming from this
            // resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
