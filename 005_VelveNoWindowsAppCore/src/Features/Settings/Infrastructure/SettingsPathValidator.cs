/*
 * Builds, by reflection over a root settings type (VelveNoAppSettings by default), a
 * case-insensitive registry that maps slash-separated paths to metadata, then uses it to check
 * pointers and batches of (path, value) updates. The constructor fills the registry first and then
 * derives the valid top-level categories from its keys, so that order must hold. Public instance
 * properties not marked JsonIgnore or JsonExtensionData each become a path segment. Leaf types
 * stop the walk, collections are registered as wholes without their elements, and any other type
 * is registered as an object and its properties are walked. Leaf paths carry rules taken from
 * DataAnnotations Range, StringLength and RegularExpression attributes, and ValidateBatch applies
 * these rules to non-null values.
 */
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.Settings.Infrastructure;

public class SettingsPathValidator : ISettingsPathValidator
{
    /// <summary>
    /// Keys are compared ordinal-ignore-case, so "/a/b" and "/A/B" are the same entry and the later
    /// registration wins.
    /// </summary>
    private readonly Dictionary<string, PathMetadata> _pathRegistry;
    /// <summary>
    /// Holds the first segment of each registry key and is filled only after the registry exists.
    /// </summary>
    private readonly HashSet<string> _validCategories;
    private readonly Type _rootSettingsType;

    /// <summary>
    /// BuildPathsForProperty sets exactly one of IsLeaf, IsObject and IsCollection. ElementType is
    /// set only for collections, and ValidationRules is filled only for leaves.
    /// </summary>
    public class PathMetadata
    {
        public string Path { get; set; } = string.Empty;
        public Type PropertyType { get; set; } = typeof(object);
        public Type? ElementType { get; set; }
        public bool IsLeaf { get; set; }
        public bool IsObject { get; set; }
        public bool IsCollection { get; set; }
        public bool AllowWholeReplacement { get; set; }
        public bool ReadOnly { get; set; }
        public List<IValidationRule> ValidationRules { get; set; } = new();
    }

    public SettingsPathValidator() : this(typeof(VelveNoAppSettings))
    {
    }

    public SettingsPathValidator(Type rootSettingsType)
    {
        // Must be assigned before BuildPathRegistry runs, because that method reads it. A null
        // argument throws before any reflection happens.
        _rootSettingsType = rootSettingsType ?? throw new ArgumentNullException(nameof(rootSettingsType));
        _pathRegistry = BuildPathRegistry();
        // Runs after the registry is built, because it reads the registry's keys.
        _validCategories = DeriveValidCategories();
    }

    /// <summary>
    /// Exposes the live registry through a read-only interface rather than a copy.
    /// </summary>
    public IReadOnlyDictionary<string, PathMetadata> Schema => _pathRegistry;

    private Dictionary<string, PathMetadata> BuildPathRegistry()
    {
        var registry = new Dictionary<string, PathMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in _rootSettingsType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Ignored and extension-data properties have no named JSON member, so they get no
            // path.
            if (property.GetCustomAttribute<JsonIgnoreAttribute>() == null &&
                property.GetCustomAttribute<JsonExtensionDataAttribute>() == null)
            {
                var jsonPropertyName = GetJsonPropertyName(property);
                // A JsonPropertyName attribute with an empty name yields no path for that
                // property.
                if (!string.IsNullOrEmpty(jsonPropertyName))
                {
                    BuildPathsForProperty(registry, $"/{jsonPropertyName}", property.PropertyType, property);
                }
            }
        }
        return registry;
    }

    private HashSet<string> DeriveValidCategories()
    {
        // Example: "/display/scale" becomes "display/scale" after TrimStart, splits into at most
        // two parts, and yields "display". Every key descends from a root property, so the
        // categories are the JSON names of the root properties.
        return _pathRegistry.Keys
            .Select(k => k.TrimStart('/').Split('/', 2)[0])
            .Where(c => !string.IsNullOrEmpty(c))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private void BuildPathsForProperty(Dictionary<string, PathMetadata> registry, string currentPath, Type propertyType, PropertyInfo? propertyInfo)
    {
        // Unwrapping Nullable<T> first means an int? property is registered as an int leaf.
        var underlyingType = Nullable.GetUnderlyingType(propertyType);
        if (underlyingType != null)
        {
            propertyType = underlyingType;
        }

        if (IsLeafType(propertyType))
        {
            registry[currentPath] = new PathMetadata
            {
                Path = currentPath,
                PropertyType = propertyType,
                ValidationRules = GetValidationRules(propertyInfo),
                IsLeaf = true
            };
            return;
        }

        // Collection members get no paths of their own, so a pointer into a collection's contents
        // is not found in the registry.
        if (IsCollectionType(propertyType, out var elementType))
        {
            registry[currentPath] = new PathMetadata
            {
                Path = currentPath,
                PropertyType = propertyType,
                ElementType = elementType,
                IsCollection = true,
                AllowWholeReplacement = true
            };
            return;
        }

        // Any type that is neither a leaf nor a recognised collection, whether class or struct, is
        // treated as an object. It carries no validation rules, and its public properties are
        // walked below.
        registry[currentPath] = new PathMetadata
        {
            Path = currentPath,
            PropertyType = propertyType,
            IsObject = true,
            AllowWholeReplacement = true
        };

        foreach (var nestedProperty in propertyType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (nestedProperty.GetCustomAttribute<JsonIgnoreAttribute>() == null &&
                nestedProperty.GetCustomAttribute<JsonExtensionDataAttribute>() == null)
            {
                var nestedJsonName = GetJsonPropertyName(nestedProperty);
                if (!string.IsNullOrEmpty(nestedJsonName))
                {
                    var nestedPath = $"{currentPath}/{nestedJsonName}";
                    BuildPathsForProperty(registry, nestedPath, nestedProperty.PropertyType, nestedProperty);
                }
            }
        }
    }

    private static bool IsLeafType(Type type)
    {
        // IsPrimitive covers bool, char, the integer types, float and double, while decimal is not
        // primitive and is listed separately.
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

    private static bool IsCollectionType(Type type, out Type? elementType)
    {
        elementType = null;

        if (type.IsArray)
        {
            elementType = type.GetElementType();
            return true;
        }

        if (!type.IsGenericType)
            return false;

        var genericTypeDefinition = type.GetGenericTypeDefinition();

        // Only these exact generic definitions match, so a class that merely derives from List<T>
        // falls through and is treated as an object.
        if (genericTypeDefinition == typeof(List<>) ||
            genericTypeDefinition == typeof(IList<>) ||
            genericTypeDefinition == typeof(ICollection<>) ||
            genericTypeDefinition == typeof(IEnumerable<>) ||
            genericTypeDefinition == typeof(HashSet<>) ||
            genericTypeDefinition == typeof(ISet<>))
        {
            elementType = type.GetGenericArguments()[0];
            return true;
        }

        if (genericTypeDefinition == typeof(Dictionary<,>) ||
            genericTypeDefinition == typeof(IDictionary<,>))
        {
            var genericArgs = type.GetGenericArguments();
            // For dictionaries the element type is the value type, and the key type is not
            // recorded.
            elementType = genericArgs[1];
            return true;
        }

        return false;
    }

    /// <summary>
    /// An attribute name always wins, even if it is empty. Otherwise only the first letter is
    /// lowered, for example "MaxItems" becomes "maxItems".
    /// </summary>
    private static string? GetJsonPropertyName(PropertyInfo property)
    {
        var jsonPropertyAttribute = property.GetCustomAttribute<JsonPropertyNameAttribute>();
        if (jsonPropertyAttribute != null)
        {
            return jsonPropertyAttribute.Name;
        }

        var name = property.Name;
        if (string.IsNullOrEmpty(name)) return name;
        var c = char.ToLowerInvariant(name[0]);
        return c + name.Substring(1);
    }

    private static List<IValidationRule> GetValidationRules(PropertyInfo? property)
    {
        var rules = new List<IValidationRule>();

        // The null-conditional calls give an empty rule list when no PropertyInfo is passed.
        var rangeAttribute = property?.GetCustomAttribute<System.ComponentModel.DataAnnotations.RangeAttribute>();
        if (rangeAttribute != null)
        {
            rules.Add(new RangeRule(rangeAttribute.Minimum, rangeAttribute.Maximum));
        }

        var stringLengthAttribute = property?.GetCustomAttribute<System.ComponentModel.DataAnnotations.StringLengthAttribute>();
        if (stringLengthAttribute != null)
        {
            rules.Add(new StringLengthRule(stringLengthAttribute.MinimumLength, stringLengthAttribute.MaximumLength));
        }

        var regexAttribute = property?.GetCustomAttribute<System.ComponentModel.DataAnnotations.RegularExpressionAttribute>();
        if (regexAttribute != null)
        {
            rules.Add(new RegexRule(regexAttribute.Pattern));
        }

        return rules;
    }

    public bool IsValidPath(string pointer, out string? error)
    {
        error = null;
        if (!JsonPointerHelper.IsValidPointer(pointer, out error))
        {
            return false;
        }

        // The first segment, after stripping leading slashes, is the category. For example
        // "/display/scale" gives "display".
        var parts = pointer.TrimStart('/').Split('/', 2);
        if (parts.Length == 0)
        {
            error = "Empty path";
            return false;
        }

        var category = parts[0];
        if (!_validCategories.Contains(category))
        {
            error = $"Invalid top-level category: {category}. Valid categories: {string.Join(", ", _validCategories)}";
            return false;
        }

        // An exact match on a registered path, case-insensitive, succeeds at once.
        if (_pathRegistry.TryGetValue(pointer, out _))
        {
            return true;
        }

        // Also accepts a pointer that is an ancestor of a registered path. The appended "/" keeps
        // "/ab" from matching "/abc/x". This is a linear scan over all keys.
        if (_pathRegistry.Keys.Any(p => p.StartsWith(pointer + "/", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        error = $"Path does not exist in settings schema: {pointer}";
        return false;
    }

    public PathMetadata? GetPathMetadata(string pointer)
    {
        // Only exact registry keys return metadata; an ancestor that IsValidPath accepts through
        // the prefix scan returns null here.
        return _pathRegistry.TryGetValue(pointer, out var metadata) ? metadata : null;
    }

    public Type? GetPathType(string pointer)
    {
        return _pathRegistry.TryGetValue(pointer, out var metadata) ? metadata.PropertyType : null;
    }

    public bool ValidateBatch(IEnumerable<(string Path, object? Value)> operations, out Dictionary<string, string> errors)
    {
        // Errors are keyed case-insensitively, so two operations whose paths differ only in case
        // share one entry and the later message overwrites the earlier one.
        errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Every operation is checked and all failures are collected; processing does not stop at
        // the first bad path.
        foreach (var (path, value) in operations)
        {
            if (!IsValidPath(path, out var pathError))
            {
                errors[path] = pathError ?? "Invalid path";
                continue;
            }

            // This check runs only after IsValidPath has accepted the path.
            if (path.Contains("[") || path.Contains("]"))
            {
                errors[path] = "Array indices are not supported. Replace entire collection instead.";
                continue;
            }

            // Null values skip rule checks entirely, and only the first failing rule's message is
            // recorded for a path.
            if (value != null && _pathRegistry.TryGetValue(path, out var metadata))
            {
                foreach (var rule in metadata.ValidationRules)
                {
                    if (!rule.Validate(value, out var ruleError))
                    {
                        errors[path] = ruleError ?? "Validation failed";
                        break;
                    }
                }
            }
        }

        // An empty batch yields true.
        return errors.Count == 0;
    }

    public Dictionary<string, object?> GetSettingsSchema()
    {
        // Uses the default case-sensitive comparer, unlike the registry, and reports only the type
        // name, the flags and the rule class names.
        var schema = new Dictionary<string, object?>();
        foreach (var (path, metadata) in _pathRegistry)
        {
            schema[path] = new
            {
                metadata.PropertyType.Name,
                metadata.IsLeaf,
                metadata.IsObject,
                metadata.IsCollection,
                metadata.AllowWholeReplacement,
                ValidationRules = metadata.ValidationRules.Select(r => r.GetType().Name).ToList()
            };
        }
        return schema;
    }

    public interface IValidationRule
    {
        bool Validate(object value, out string? error);
    }

    /// <summary>
    /// Compares through IComparable.CompareTo against the boxed attribute bounds. Built-in numeric
    /// types throw when the boxed argument has a different type, for example a long value against
    /// int bounds, and the catch turns that into an error.
    /// </summary>
    private class RangeRule : IValidationRule
    {
        private readonly object _min;
        private readonly object _max;

        public RangeRule(object min, object max)
        {
            _min = min;
            _max = max;
        }

        public bool Validate(object value, out string? error)
        {
            error = null;
            try
            {
                if (value is not IComparable comparable)
                {
                    error = "Value is not comparable";
                    return false;
                }
                if (comparable.CompareTo(_min) < 0 || comparable.CompareTo(_max) > 0)
                {
                    error = $"Value must be between {_min} and {_max}";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = $"Range validation failed: {ex.Message}";
                return false;
            }
        }
    }

    private class StringLengthRule : IValidationRule
    {
        private readonly int _minLength;
        private readonly int _maxLength;

        public StringLengthRule(int minLength, int maxLength)
        {
            _minLength = minLength;
            _maxLength = maxLength;
        }

        public bool Validate(object value, out string? error)
        {
            error = null;
            if (value is not string strValue)
            {
                error = "Value must be a string";
                return false;
            }
            // Both bounds are inclusive. With bounds 2 and 5, "ab" and "abcde" pass while "a"
            // fails.
            if (strValue.Length < _minLength || strValue.Length > _maxLength)
            {
                error = $"String length must be between {_minLength} and {_maxLength}";
                return false;
            }
            return true;
        }
    }

    private class RegexRule : IValidationRule
    {
        private readonly string _pattern;

        public RegexRule(string pattern)
        {
            _pattern = pattern;
        }

        public bool Validate(object value, out string? error)
        {
            error = null;
            if (value is not string strValue)
            {
                error = "Value must be a string";
                return false;
            }
            // Grouping the pattern and anchoring it with \z makes it match the whole string. For
            // "a|b", the result "^(?:a|b)\z" rejects "ab", whereas "^a|b\z" would accept it. Using
            // \z instead of $ also rejects a trailing newline.
            if (!System.Text.RegularExpressions.Regex.IsMatch(strValue, "^(?:" + _pattern + @")\z"))
            {
                error = $"Value does not match pattern: {_pattern}";
                return false;
            }
            return true;
        }
    }
}
