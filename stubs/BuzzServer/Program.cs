// Stand-in of the Buzz server (not the real server): serves the routes and hubs the app calls,
// with all state in memory. Listens on http://127.0.0.1:5180 unless --urls says otherwise.
Buzz.Server.BuzzServerHost.Build(args).Run();
