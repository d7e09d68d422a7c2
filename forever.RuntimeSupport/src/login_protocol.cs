/*
 * Declares the JSON shapes exchanged during login, with lowercase property names set by
 * attributes. LoginRequest carries the name, client version, password and a remember flag.
 * LoginResult carries success, a reason code, the resulting name and whether the account was
 * registered or remembered. The string constants are the reason codes, which
 * PasswordHasher.ValidatePassword also returns.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace forever.RuntimeSupport;

public sealed class LoginRequest
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("client")] public string ClientVersion { get; set; } = "";
    [JsonProperty("password")] public string Password { get; set; } = "";
    [JsonProperty("remember")] public bool Remember { get; set; }
}

public sealed class LoginResult
{
    public const string InvalidName = "invalid_name";
    public const string PasswordRequired = "password_required";
    public const string WrongPassword = "wrong_password";
    public const string Blocked = "blocked";
    public const string RegistrationClosed = "registration_closed";
    public const string AlreadyOnline = "already_online";
    public const string TooManyAttempts = "too_many_attempts";
    public const string Unavailable = "unavailable";
    public const string PasswordTooShort = "password_too_short";
    public const string PasswordTooLong = "password_too_long";
    public const string Malformed = "malformed";

    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("reason")] public string Reason { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("registered")] public bool Registered { get; set; }
    [JsonProperty("remembered")] public bool Remembered { get; set; }
}
