/*
 * Declares the JSON request and response bodies as immutable records. JsonPropertyName fixes each
 * camelCase wire name, so renaming a C# parameter leaves the serialized format unchanged.
 */
namespace Elvoro.License.Contracts.Wire;

public sealed record AcceptedResponse([property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status);

/// <summary>
/// Attached files travel inline in the request as name and content text pairs, not as separate
/// uploads.
/// </summary>
public sealed record BugReportRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("summary")] string Summary,
    [property: System.Text.Json.Serialization.JsonPropertyName("action")] string Action,
    [property: System.Text.Json.Serialization.JsonPropertyName("section")] string Section,
    [property: System.Text.Json.Serialization.JsonPropertyName("appVersion")] string AppVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("osVersion")] string OsVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("reportedUtc")] System.DateTimeOffset ReportedUtc,
    [property: System.Text.Json.Serialization.JsonPropertyName("files")] System.Collections.Generic.IReadOnlyList<BugReportTextFile> Files);

public sealed record BugReportTextFile(
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("content")] string Content);

/// <summary>
/// Both this timestamp and ReportedUtc are DateTimeOffset values, so System.Text.Json writes them
/// with their offset included.
/// </summary>
public sealed record BugReportResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("reportId")] string ReportId,
    [property: System.Text.Json.Serialization.JsonPropertyName("submittedUtc")] System.DateTimeOffset SubmittedUtc);

/// <summary>
/// ApplicationEditionMajor defaults to null, and a null value is left out of the serialized JSON
/// entirely. Callers that never set it therefore send a body with no applicationEditionMajor field
/// at all.
/// </summary>
public sealed record ActivateRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("licenseKey")] string LicenseKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("installationId")] string InstallationId,
    [property: System.Text.Json.Serialization.JsonPropertyName("machineName")] string MachineName,
    [property: System.Text.Json.Serialization.JsonPropertyName("applicationEditionMajor"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] int? ApplicationEditionMajor = null);
