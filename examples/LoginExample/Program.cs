// The login handshake as the game client and server run it, both sides in one process.
// Usage: dotnet run --project examples/LoginExample [name] [password]
using forever.RuntimeSupport;

var name = args.Length > 0 ? args[0] : "alice";
var password = args.Length > 1 ? args[1] : "correct horse";
const int netcode = 42;

// The server keeps an identity key and the Argon2id hash of the account's password.
var server = IdentityKey.Generate();
var client = IdentityKey.Generate();
var storedHash = PasswordHasher.Hash("correct horse");
Console.WriteLine($"server key {server.KeyId}, client key {client.KeyId}");

// The server greets; the client reads its key and challenge from the hello.
var challenge = LoginCrypto.NewChallenge();
var hello = LoginProtocol.FormatServerHello("udp://127.0.0.1:7777", server.PublicKey, challenge);
if (!LoginProtocol.TryParseServerHello(hello, out var session, out var serverKey, out var helloChallenge))
    return Fail("server hello not understood");
Console.WriteLine($"hello parsed: {session}");

// The client seals its request; the server opens it with the same challenge.
var sealedRequest = LoginProtocol.EncodeRequest(netcode, client, serverKey, helloChallenge,
    new LoginRequest { Name = name, Password = password, ClientVersion = "1.0" });
var request = LoginProtocol.DecodeRequest(server, challenge, sealedRequest, out var clientKey);
if (request == null) return Fail("request could not be opened");
Console.WriteLine($"request opened: netcode {LoginProtocol.PeekNetcode(sealedRequest)}, name {request.Name}");

// The server checks the name and the password and answers.
var result = !AccountNames.IsValid(request.Name) ? new LoginResult { Reason = LoginResult.InvalidName }
    : PasswordHasher.ValidatePassword(request.Password) is { } weak ? new LoginResult { Reason = weak }
    : !PasswordHasher.Verify(request.Password, storedHash) ? new LoginResult { Reason = LoginResult.WrongPassword }
    : new LoginResult { Ok = true, Name = AccountNames.Key(request.Name) };
var answer = LoginProtocol.DecodeResult(client, serverKey, helloChallenge, LoginProtocol.EncodeResult(server, clientKey, challenge, result));
if (answer == null) return Fail("result could not be opened");
if (!answer.Ok) return Fail("login refused: " + answer.Reason);
Console.WriteLine($"logged in as {answer.Name}");
return 0;

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 1;
}
