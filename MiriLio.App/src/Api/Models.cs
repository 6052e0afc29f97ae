/*
 * Shapes the JSON bodies exchanged with the API. Records carry outgoing requests, and classes with
 * setters receive responses, which System.Text.Json fills member by member. Non-nullable strings
 * and nested objects start as "" or new(), so a field missing from the body leaves a usable value,
 * while nullable members mark fields whose absence callers must handle. Nested types group what
 * arrives together: LoginResponse holds its TokenPair, the device list holds DeviceDto and
 * SlotDto, and the register and generate responses each wrap one of them.
 */
using System;
using System.Collections.Generic;

namespace MiriLio.App.Api;

// Request and response bodies of the MiriLio API, with only the members the app reads. Names
// go over the wire in camelCase (Json.Options). Lists default to empty, because an empty body
// is read as "{}" and callers use them without null checks.

public sealed record LoginRequest(string Email, string Password);

public sealed record RegisterRequest(string Email, string Password, string? FullName);

public sealed record ResendVerificationRequest(string Email);

public sealed class LoginResponse
{
    /// <summary>
    /// A body without a tokens field leaves this empty pair, so AccessToken reads "" rather than
    /// throwing on a null reference.
    /// </summary>
    public TokenPair Tokens { get; set; } = new();
    public string? Email { get; set; }
    public string? UserId { get; set; }
    public bool IsVerified { get; set; }

    public sealed class TokenPair
    {
        public string AccessToken { get; set; } = "";
        public string? ExpiresAt { get; set; }
    }
}

public sealed class MeResponse
{
    public bool IsVerified { get; set; }
}

public sealed class SsoTokenResponse
{
    public string? SsoToken { get; set; }
}

public sealed class NotificationPreferences
{
    public bool ConnectionNotifications { get; set; }
}

public sealed class VpnConfig
{
    public string Id { get; set; } = "";
    public string NodeId { get; set; } = "";
    public bool IsActive { get; set; }
}

public sealed class VpnNode
{
    public string Id { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public string? City { get; set; }
    public string? DisplayName { get; set; }
    public bool IsOnline { get; set; }
    /// <summary>
    /// Nullable so an unreported load stays null instead of reading as an idle node with load 0.
    /// </summary>
    public int? Load { get; set; }
    /// <summary>Fixed-path latency score; lower is better.</summary>
    public double? AutoScore { get; set; }
}

public sealed class SubscriptionStatus
{
    public string Id { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsExpired { get; set; }
    public string? PlanId { get; set; }
    public string? PlanName { get; set; }
    /// <summary>
    /// Null when the server omits it, unlike ConfigRoutesResponse.PremiumTransport, which reads
    /// false in that case.
    /// </summary>
    public bool? PremiumTransport { get; set; }
    /// <summary>ISO 8601 text; read through Iso8601.Parse.</summary>
    public string? ExpiresAt { get; set; }
}

public sealed class ConfigUriResponse
{
    public string? Label { get; set; }
    public string Protocol { get; set; } = "";
    public string Uri { get; set; } = "";
}

public sealed class ConfigRoutesResponse
{
    public string? Label { get; set; }
    public string Protocol { get; set; } = "";
    public List<ConfigRoute> Routes { get; set; } = new();
    public string? SpeedTestHost { get; set; }
    public bool PremiumTransport { get; set; }
}

public sealed class ConfigRoute
{
    public string Transport { get; set; } = "";
    public string Uri { get; set; } = "";
    /// <summary>
    /// A route sent without an order gets 0, the same as a route explicitly sent as first.
    /// </summary>
    public int Order { get; set; }
}

public sealed class ConnectionProbe
{
    public string Url { get; set; } = "";
    public string Kind { get; set; } = "";
    public int SortOrder { get; set; }
    public int TimeoutMs { get; set; }
    public long? MinBytes { get; set; }
}

public sealed class NotificationsResponse
{
    public List<NotificationItem> Items { get; set; } = new();
    public int UnreadCount { get; set; }

    public sealed class NotificationItem
    {
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
    }
}

public sealed class DiagnosticsReceipt
{
    public string Reference { get; set; } = "";
}

public sealed class ApiPlan
{
    public string Id { get; set; } = "";
    public bool IsTrial { get; set; }
    public int? DisconnectIntervalMinutes { get; set; }
}

public sealed class PlanExtra
{
    public string? PlanId { get; set; }
    /// <summary>Null means no price.</summary>
    public int? PriceExtraDeviceCents { get; set; }
}

/// <summary>
/// With no members, reading this accepts any object body and keeps none of its fields.
/// </summary>
public sealed class PaymentHistoryDetailedResponse { }

public sealed class DeviceCapacityResponse { }

public sealed class RegisterDeviceResponse
{
    public DeviceDto Device { get; set; } = new();
}

public sealed class DevicesListResponse
{
    public List<DeviceDto> Devices { get; set; } = new();
    public int MaxDevices { get; set; }
    public List<SlotDto> ExtraSlots { get; set; } = new();
    public int RemainingCapacity { get; set; }
}

public sealed class DeviceDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Status { get; set; }
    public bool? IsCurrent { get; set; }
    public string? Platform { get; set; }
    public string? ViaSlotCode { get; set; }
    /// <summary>
    /// Unlike the ExpiresAt texts, the serializer parses this itself, so a date it cannot read
    /// fails the whole response rather than giving null.
    /// </summary>
    public DateTimeOffset? LastSeenDate { get; set; }
}

public sealed class SlotDto
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    /// <summary>"bound", "unbound" or "disabled".</summary>
    public string? CodeStatus { get; set; }
    public string? DeviceName { get; set; }
    public string? DeviceId { get; set; }
}

public sealed class GenerateSlotResponse
{
    public SlotDto Slot { get; set; } = new();
}

/// <summary>
/// Disconnected is value 0, so an unset status reads as disconnected. TrayIcon shows
/// MethodUnavailable as "Method Not Working".
/// </summary>
public enum VpnStatus { Disconnected, Connecting, Connected, Disconnecting, MethodUnavailable }
