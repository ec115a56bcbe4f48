/*
 * Records describe a softphone user: SIP connection settings nest in a profile, which a
 * provisioning result pairs with a session token and device cookie. The runtime state may also
 * hold the profile, alongside registration and call details.
 */
namespace SelmeTor;

public sealed record NativeSipConfig(
    string WebSocketUrl,
    string Domain,
    string AuthUsername,
    string Identity,
    string PublicExtension,
    string Password);

public sealed record SoftphoneProfile(
    int Id,
    string FullName,
    string Username,
    string Extension,
    bool RecordCalls,
    NativeSipConfig NativeSip);

public sealed record ProvisioningResult(
    string SessionToken,
    string DeviceCookie,
    SoftphoneProfile Profile);

public sealed record ForwardingState(bool Enabled, string Target);

public sealed record DirectoryEntry(string FullName, string Username, string Extension);

/// <summary>
/// Every parameter has a default, so new PhoneRuntimeState() starts offline and idle, with no
/// profile, no error and both mutes off.
/// </summary>
public sealed record PhoneRuntimeState(
    RegistrationPhase Registration = RegistrationPhase.Offline,
    string RegistrationMessage = "آفلاین",
    SoftphoneProfile? Profile = null,
    NativeCallPhase CallPhase = NativeCallPhase.Idle,
    string RemoteNumber = "",
    string RemoteName = "",
    DateTimeOffset? ConnectedAt = null,
    bool MicrophoneMuted = false,
    bool OutputMuted = false,
    string? Error = null);

/// <summary>
/// Offline is the only member and PhoneRuntimeState's default.
/// </summary>
public enum RegistrationPhase
{
    Offline
}

/// <summary>
/// Idle is the only member and the default CallPhase.
/// </summary>
public enum NativeCallPhase
{
    Idle
}
