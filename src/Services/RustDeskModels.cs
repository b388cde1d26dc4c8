using System.Net.Http.Json;
using System.Text.Json;
using WorkSessionTracker.Desktop.ViewModels;

namespace WorkSessionTracker.Desktop.Services;

/// <summary>Result of a RustDesk rule operation.</summary>
public record RustDeskOperationResult(bool Success, string Message, List<string> CommandsExecuted);

/// <summary>Aggregate access status for RustDesk.</summary>
public record RustDeskStatusResult(string GlobalState, int ActiveIpRules, int TotalRules, DateTime CheckedAtUtc);

/// <summary>A single RustDesk access rule entry.</summary>
public record RustDeskRuleResult(
    int Id, string IpAddress, string AccessType,
    DateTime? AllowedFromUtc, DateTime? AllowedToUtc,
    bool IsEnabled, bool IsActive, string? Notes,
    string? CreatedBy, DateTime CreatedAtUtc, DateTime UpdatedAtUtc);
