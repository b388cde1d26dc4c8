/*
 * Keeps the signed-in user's session details, roles and permission entries, and answers role and
 * permission checks against them. A custom converter reads each permission entry from JSON as
 * either a bare feature name or an object with feature and deviceScope. HasPermission finds the
 * first entry for a feature and weighs its scope against whether the caller is on an office
 * computer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorkSessionTracker.Desktop.Services;

public class UserSessionService
{
    public string? CurrentUserId { get; set; }
    public string? UserName { get; set; }
    public string? Token { get; set; }
    public int? SessionId { get; set; }
    public int? WorkPeriodId { get; set; }
    public string? UserType { get; set; }

    public List<string> Roles { get; set; } = new();
    public List<UserPermissionEntry> Permissions { get; set; } = new();

    /// <summary>
    /// Role names match regardless of case, so "Admin" and "admin" count as the same role.
    /// </summary>
    public bool IsInRole(string role) =>
        Roles.Contains(role, StringComparer.OrdinalIgnoreCase);

    public bool HasPermission(string feature, bool isOfficeComputer = true)
    {
        // Only the first entry for a feature counts; a later duplicate with another scope is
        // ignored. Null entries, which the converter leaves for other JSON kinds, match nothing.
        var entry = Permissions.FirstOrDefault(p => string.Equals(p?.Feature, feature, StringComparison.OrdinalIgnoreCase));
        if (entry is null) return false;
        // Scope strings compare case-sensitively. Any value other than the two exact strings, such
        // as "Any", "officeonly" or an empty string, grants the feature on either kind of
        // computer.
        return entry.DeviceScope switch
        {
            "OfficeOnly" => isOfficeComputer,
            "RemoteOnly" => !isOfficeComputer,
            _           => true  // "Any"
        };
    }

    public void Clear()
    {
        CurrentUserId = null;
        UserName      = null;
        Token         = null;
        SessionId     = null;
        WorkPeriodId  = null;
        UserType      = null;
        // New lists replace the old ones, so a list reference taken before Clear keeps its former
        // contents.
        Roles         = new();
        Permissions   = new();
    }
}

[JsonConverter(typeof(UserPermissionEntryConverter))]
public record UserPermissionEntry(string Feature, string DeviceScope);

public class UserPermissionEntryConverter : JsonConverter<UserPermissionEntry>
{
    public override UserPermissionEntry? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            // A bare string such as "reports" becomes ("reports", "Any").
            return new UserPermissionEntry(reader.GetString() ?? string.Empty, "Any");
        }

        if (reader.TokenType == JsonTokenType.StartObject)
        {
            string feature = string.Empty;
            string deviceScope = "Any";

            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    string propName = reader.GetString() ?? string.Empty;
                    // Moves from the property name onto its value, so GetString and Skip act on
                    // the value. Skip passes over a nested object or array in one step.
                    reader.Read();
                    // Property names match regardless of case. A null deviceScope value falls back
                    // to "Any".
                    if (string.Equals(propName, "feature", StringComparison.OrdinalIgnoreCase))
                        feature = reader.GetString() ?? string.Empty;
                    else if (string.Equals(propName, "deviceScope", StringComparison.OrdinalIgnoreCase))
                        deviceScope = reader.GetString() ?? "Any";
                    else
                        reader.Skip();
                }
            }

            return new UserPermissionEntry(feature, deviceScope);
        }

        // Numbers, booleans and arrays yield no entry, leaving a null in the list; an array is
        // skipped whole.
        reader.Skip();
        return null;
    }

    public override void Write(Utf8JsonWriter writer, UserPermissionEntry value, JsonSerializerOptions options)
    {
        // Every entry is written in object form, so an entry read from a bare string comes back as
        // an object with deviceScope "Any".
        writer.WriteStartObject();
        writer.WriteString("feature", value.Feature);
        writer.WriteString("deviceScope", value.DeviceScope);
        writer.WriteEndObject();
    }
}
