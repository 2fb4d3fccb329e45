/*
 * Declares the enumerations used by detection-policy models: value transforms, OCR case, hint and
 * preprocessing profiles, merge modes, state and trigger types, evidence logic and operators,
 * unknown-phase handling and condition types.
 */
using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Members carry no explicit values, so each numbers from 0 in declaration order; inserting or
/// reordering members shifts the integers of those after it.
/// </summary>
public enum TransformType
{
    Uppercase,
    Lowercase,
    Trim,
    Number,
    Int,
    Float,
    Boolean,
    Count
}

public enum OcrCaseNorm
{
    None,
    Upper,
    Lower,
    Title
}

public enum OcrHint
{
    Text,
    Numbers,
    Alphanumeric,
    UppercaseOnly
}

public enum OcrPreprocProfile
{
    WhiteOverlay,
    DigitsHighContrast,
    SmallCaps,
    LogText,
    BannerWord,
    Grayscale,
    MaxChannel,
    MaxChannelBright,
    MaxChannelBrightTrim,
    MinChannel
}

/// <summary>
/// By declaration order, Replace, Append and Prepend are 0, 1 and 2.
/// </summary>
public enum MergeMode
{
    Replace,
    Append,
    Prepend
}

/// <summary>
/// Describes the state type of a detection policy state.
/// </summary>
public enum StateType
{
    [JsonPropertyName("normal")]
    Normal,

    [JsonPropertyName("initial")]
    Initial,

    [JsonPropertyName("final")]
    Final,

    [JsonPropertyName("composite")]
    Composite,

    [JsonPropertyName("transient")]
    Transient
}

public enum TriggerType
{
    [JsonPropertyName("keyword")]
    Keyword,

    [JsonPropertyName("pattern")]
    Pattern,

    [JsonPropertyName("composite")]
    Composite,

    [JsonPropertyName("entity")]
    Entity,

    [JsonPropertyName("absence")]
    Absence,

    [JsonPropertyName("transition")]
    Transition
}

public enum EvidenceLogic
{
    And,
    Or
}

/// <summary>
/// Eleven members, so the implicit values run from Equals at 0 to AtScoreLimit at 10.
/// </summary>
public enum EvidenceOperator
{
    Equals,
    Contains,
    StartsWith,
    EndsWith,
    Matches,
    Exists,
    Absent,
    AnyOf,
    FuzzyAnyOf,
    FuzzyAnyOfCatalog,
    AtScoreLimit
}

public enum UnknownPhaseBehavior
{
    UseDefault,
    Error,
    Skip
}

public enum ConditionType
{
    [JsonPropertyName("always")]
    Always,

    [JsonPropertyName("data")]
    Data,

    [JsonPropertyName("time")]
    Time,

    [JsonPropertyName("count")]
    Count,

    [JsonPropertyName("and")]
    And,

    [JsonPropertyName("or")]
    Or,

    [JsonPropertyName("not")]
    Not
}
