/*
 * Builds one SettingsSchema at construction by reflecting over VelveNoAppSettings, and GetSchema
 * keeps returning that same instance. Each root property only supplies a base path. Fields are
 * produced for the properties of its type, each with a path, a kind and a whole-value flag, and
 * are then decorated from entitlement, deprecation, optional/removable, display and validation
 * attributes. Fields are added before their children, and object-kind non-dictionary properties
 * are walked recursively, so the list comes out depth-first with each parent ahead of its
 * descendants.
 */
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.Policies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.Settings.Infrastructure;

public sealed class SettingsSchemaBuilder
{
    private const uint SCHEMA_VERSION = 1;
    /// <summary>
    /// Built once in the constructor, so GeneratedAt records construction time and stays the same
    /// on every GetSchema call.
    /// </summary>
    private readonly SettingsSchema _cachedSchema;

    public SettingsSchemaBuilder()
    {
        _cachedSchema = BuildSchema();
    }

    public SettingsSchema GetSchema() => _cachedSchema;

    private SettingsSchema BuildSchema()
    {
        // GeneratedAt is whole Unix seconds in UTC.
        var schema = new SettingsSchema
        {
            SchemaVersion = SCHEMA_VERSION,
            GeneratedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };

        var rootType = typeof(VelveNoAppSettings);

        foreach (var prop in rootType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (ShouldSkipProperty(prop))
                continue;

            // The root property itself gets no field, and its path only prefixes the fields found
            // inside its type.
            var basePath = "/" + GetJsonPropertyName(prop);
            ProcessType(prop.PropertyType, basePath, schema.Fields);
        }

        return schema;
    }

    private void ProcessType(Type type, string basePath, IList<SettingsField> fields)
    {
        var nullableUnderlying = Nullable.GetUnderlyingType(type);
        if (nullableUnderlying != null)
        {
            type = nullableUnderlying;
        }

        // A leaf type has no properties to describe, so a leaf-typed root property contributes no
        // fields.
        if (IsLeafType(type))
        {
            return;
        }

        // The attribute is read from the containing type, not from each property, so it decides
        // partial updates for all of that type's direct properties.
        var partialUpdatesAttr = type.GetCustomAttribute<PartialUpdatesAttribute>();

        foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (ShouldSkipProperty(prop))
                continue;

            var jsonPropertyName = GetJsonPropertyName(prop);
            var propPath = $"{basePath}/{jsonPropertyName}";

            // Comparing to true treats a missing attribute, which gives null, as not supporting
            // partial updates.
            var fieldDescriptor = BuildFieldFromProperty(prop, propPath, partialUpdatesAttr?.Supported == true);
            
            if (fieldDescriptor != null)
            {
                fields.Add(fieldDescriptor);

                // Dictionaries also map to Object, but their public properties such as Count and
                // Keys are not walked as settings.
                if (fieldDescriptor.Kind == FieldKind.Object && !IsLeafType(prop.PropertyType) && !IsDictionaryType(prop.PropertyType))
                {
                    // A field whose kind was switched to Enum because it has allowed values is not
                    // walked, even if its type is an object.
                    ProcessType(prop.PropertyType, propPath, fields);
                }
            }
        }
    }

    private SettingsField? BuildFieldFromProperty(PropertyInfo prop, string path, bool parentSupportsPartial)
    {
        var field = new SettingsField
        {
            Path = path,
            Kind = GetFieldKind(prop.PropertyType),
            WholeValueOnly = !parentSupportsPartial || IsCollectionType(prop.PropertyType)
        };

        ProcessEntitlementAttribute(prop, field);
        ProcessDeprecationAttribute(prop, field);
        ProcessOptionalAttribute(prop, field);
        ProcessDisplayAttribute(prop, field);
        // Validation runs last among these calls, and the check after this reads the EnumValues it
        // may have set.
        ProcessValidationAttributes(prop, field);

        if (field.EnumValues != null && field.EnumValues.Values.Count > 0)
        {
            // Any non-empty value list forces Enum, so a numeric property tied to the framerates
            // policy is reported as Enum, not Number.
            field.Kind = FieldKind.Enum;
        }

        return field;
    }

    private void ProcessEntitlementAttribute(PropertyInfo prop, SettingsField field)
    {
        var attr = prop.GetCustomAttribute<EntitlementGatedAttribute>();
        if (attr != null && attr.EntitlementTypes.Length > 0)
        {
            field.EntitlementGated = true;
            // EntitlementType keeps only the first entry, while the loop below copies all entries,
            // the first included, into EntitlementTypes.
            field.EntitlementType = attr.EntitlementTypes[0].ToString();

            foreach (var entType in attr.EntitlementTypes)
            {
                field.EntitlementTypes.Add(entType.ToString());
            }
        }
    }

    private void ProcessDeprecationAttribute(PropertyInfo prop, SettingsField field)
    {
        var attr = prop.GetCustomAttribute<DeprecatedSettingAttribute>();
        if (attr != null)
        {
            field.IsDeprecated = true;
            field.DeprecationMessage = attr.Message;
            field.RemovalVersion = attr.RemovalVersion;
            field.SinceVersion = attr.SinceVersion;
        }
    }

    private void ProcessOptionalAttribute(PropertyInfo prop, SettingsField field)
    {
        // Both flags are assigned on every call, so an absent attribute sets false.
        field.Optional = prop.GetCustomAttribute<OptionalSettingAttribute>() != null;
        field.Removable = prop.GetCustomAttribute<RemovableSettingAttribute>() != null;
    }

    private void ProcessDisplayAttribute(PropertyInfo prop, SettingsField field)
    {
        var attr = prop.GetCustomAttribute<DisplayMetadataAttribute>();
        if (attr != null)
        {
            field.DisplayName = attr.DisplayName;
            field.Description = attr.Description;
        }
    }

    private void ProcessValidationAttributes(PropertyInfo prop, SettingsField field)
    {
        var derivedPolicyAttr = prop.GetCustomAttribute<DeriveFromPolicyAttribute>();
        if (derivedPolicyAttr != null)
        {
            // A policy attribute takes precedence, and AllowedValues is not consulted even when
            // the policy lookup returns null.
            field.EnumValues = DeriveEnumValuesFromPolicy(derivedPolicyAttr.PolicyKey);
        }
        else
        {
            var allowedValuesAttr = prop.GetCustomAttribute<AllowedValuesAttribute>();
            if (allowedValuesAttr != null && allowedValuesAttr.Values.Length > 0)
            {
                field.EnumValues = new EnumValues();
                foreach (var val in allowedValuesAttr.Values)
                {
                    // Null allowed values are stored as empty strings.
                    field.EnumValues.Values.Add(val?.ToString() ?? "");
                }
            }
        }

        var boundsAttr = prop.GetCustomAttribute<NumberBoundsAttribute>();
        if (boundsAttr != null)
        {
            field.NumberBounds = new NumberBounds
            {
                Min = boundsAttr.Min,
                Max = boundsAttr.Max
            };
        }

        var constraintsAttr = prop.GetCustomAttribute<StringConstraintsAttribute>();
        if (constraintsAttr != null)
        {
            field.StringConstraints = new StringConstraints
            {
                MinLength = (uint)constraintsAttr.MinLength,
                MaxLength = (uint)constraintsAttr.MaxLength,
                Pattern = constraintsAttr.Pattern
            };
        }

        var urlAttr = prop.GetCustomAttribute<UrlAttribute>();
        if (urlAttr != null)
        {
            if (field.StringConstraints == null)
            {
                field.StringConstraints = new StringConstraints();
            }
            // An explicit StringConstraints pattern is kept, and the URL pattern fills the slot
            // only when it is empty. AllowEmpty adds a "^$" alternative so an empty string also
            // matches.
            if (string.IsNullOrEmpty(field.StringConstraints.Pattern))
            {
                field.StringConstraints.Pattern = urlAttr.AllowEmpty ? @"^$|^https?://.*" : @"^https?://.*";
            }
        }

        var unitAttr = prop.GetCustomAttribute<UnitAttribute>();
        if (unitAttr != null)
        {
            field.Unit = unitAttr.Unit.ToString();
        }
    }

    /// <summary>
    /// Unknown keys return null. The first two keys copy their lists from RecordingPolicy views,
    /// and if a view is empty the method also returns null. Each DefaultValue is a fixed string
    /// that is not checked against the list.
    /// </summary>
    private EnumValues? DeriveEnumValuesFromPolicy(string policyKey)
    {
        var enumValues = new EnumValues();

        switch (policyKey)
        {
            case "ResolutionOrder":
                foreach (var resolution in RecordingPolicy.ResolutionOrderView)
                {
                    enumValues.Values.Add(resolution);
                }
                enumValues.DefaultValue = "1080p";
                break;

            case "ValidFramerates":
                foreach (var framerate in RecordingPolicy.ValidFrameratesView)
                {
                    enumValues.Values.Add(framerate.ToString());
                }
                enumValues.DefaultValue = "60";
                break;

            case "QualityPresets":
                enumValues.Values.Add("low");
                enumValues.Values.Add("medium");
                enumValues.Values.Add("high");
                enumValues.Values.Add("ultra");
                enumValues.Values.Add("custom");
                enumValues.DefaultValue = "medium";
                break;

            default:
                return null;
        }

        if (enumValues.Values.Count == 0)
            return null;

        return enumValues;
    }

    private static FieldKind GetFieldKind(Type type)
    {
        var nullableUnderlying = Nullable.GetUnderlyingType(type);
        if (nullableUnderlying != null)
        {
            type = nullableUnderlying;
        }

        // The checks run in order: string, bool, numeric or enum as Number, remaining leaves
        // (char, DateTime, TimeSpan, Guid, Uri and the like) as String, dictionaries as Object,
        // sequences as Array, and everything else as Object. A DateTime? is unwrapped first and
        // becomes String.
        if (type == typeof(string))
            return FieldKind.String;

        if (type == typeof(bool))
            return FieldKind.Boolean;

        if (IsNumericType(type) || type.IsEnum)
            return FieldKind.Number;

        if (IsLeafType(type))
            return FieldKind.String;

        if (IsDictionaryType(type))
            return FieldKind.Object;

        if (IsEnumerableSequence(type))
            return FieldKind.Array;

        return FieldKind.Object;
    }

    private static bool IsNumericType(Type type)
    {
        return type == typeof(int) ||
               type == typeof(long) ||
               type == typeof(float) ||
               type == typeof(double) ||
               type == typeof(decimal) ||
               type == typeof(short) ||
               type == typeof(byte) ||
               type == typeof(uint) ||
               type == typeof(ulong) ||
               type == typeof(ushort) ||
               type == typeof(sbyte);
    }

    private static bool IsDictionaryType(Type type)
    {
        if (!type.IsGenericType)
            return false;

        var genericDef = type.GetGenericTypeDefinition();
        if (genericDef == typeof(Dictionary<,>))
            return true;

        if (genericDef == typeof(IDictionary<,>))
            return true;

        // Also matches generic types that implement IDictionary<,>, such as SortedDictionary, but
        // a non-generic class implementing it is rejected by the first check.
        return type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
    }

    private static bool IsEnumerableSequence(Type type)
    {
        if (type == typeof(string))
            return false;

        if (type.IsArray)
            return true;

        if (!type.IsGenericType)
            return false;

        var genericDef = type.GetGenericTypeDefinition();
        // Only these exact generic definitions count as arrays, so a class derived from List<T> is
        // reported as Object.
        return genericDef == typeof(List<>) ||
               genericDef == typeof(IList<>) ||
               genericDef == typeof(ICollection<>) ||
               genericDef == typeof(IEnumerable<>) ||
               genericDef == typeof(HashSet<>) ||
               genericDef == typeof(ISet<>);
    }

    /// <summary>
    /// Used only for WholeValueOnly, where both sequences and dictionaries force whole-value
    /// replacement.
    /// </summary>
    private static bool IsCollectionType(Type type)
    {
        return IsEnumerableSequence(type) || IsDictionaryType(type);
    }

    private static bool IsLeafType(Type type)
    {
        return type.IsPrimitive ||
               type.IsEnum ||
               type == typeof(string) ||
               type == typeof(decimal) ||
               type == typeof(DateTime) ||
               type == typeof(DateTimeOffset) ||
               type == typeof(TimeSpan) ||
               type == typeof(Guid) ||
               type == typeof(Uri);
    }

    private static bool ShouldSkipProperty(PropertyInfo prop)
    {
        // Ignored and extension-data properties have no named JSON member, so they are left out of
        // the schema.
        return prop.GetCustomAttribute<JsonIgnoreAttribute>() != null ||
               prop.GetCustomAttribute<JsonExtensionDataAttribute>() != null;
    }

    private static string? GetJsonPropertyName(PropertyInfo property)
    {
        var jsonPropertyAttribute = property.GetCustomAttribute<JsonPropertyNameAttribute>();
        if (jsonPropertyAttribute != null)
        {
            return jsonPropertyAttribute.Name;
        }

        // Without an attribute only the first letter is lowered, for example "FrameRate" becomes
        // "frameRate".
        var name = property.Name;
        if (string.IsNullOrEmpty(name)) return name;
        var c = char.ToLowerInvariant(name[0]);
        return c + name.Substring(1);
    }
}
