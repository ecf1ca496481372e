// Stand-in for the SelreLor mail server, for local runs and tests; not the real server.
// Start from the repo root: dotnet run --project stubs/SelreLorServer -- --urls <loopback URL with a port>
using SelreLorServer;

var app = StubServer.Create(args);
app.Run();
