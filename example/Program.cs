// A client application's side of the runtime: signs its user in through the installed runtime,
// asks for a licence and signs out, printing what each command answers.
// Usage: Example.exe SERVER_URL EMAIL PASSWORD
using NorneTia;
using NorneTia.Model.Command;

string serverUrl = args[0], email = args[1], password = args[2];
const string applicationId = "100", developerKey = "example-developer-key";

void Print(string command, CommandResponseBase response) => Console.WriteLine($"{command}: {response.Status} ({response.Message})");

var scan = CommandClient.ScanRuntime(Environment.UserName, null);
Print("ScanRuntime", scan);
Print("Ping", CommandClient.Ping(serverUrl));

var signIn = CommandClient.Authentication(email, password, serverUrl, scan.DeviceKey);
Print("Authentication", signIn);
var sessions = CommandClient.GetSessions();
Print("GetSessions", sessions);
foreach (var session in sessions.Sessions)
{
    Console.WriteLine($"  session {session.SessionId}: {session.User.Email} at {session.ServerUrl}");
}

if (signIn.Session != null)
{
    Print("Authorization", CommandClient.Authorization(signIn.Session.SessionId, applicationId, developerKey, "network", false, "Example", scan.DeviceKey, serverUrl));
}
Print("CheckAuth", CommandClient.CheckAuth(AuthType.AuthN.ToString(), scan.DeviceKey, serverUrl));
Print("Deauthentication", CommandClient.Deauthentication(serverUrl));
