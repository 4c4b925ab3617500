// Stand-in server for Omnia and Empath; see StandInServer.cs.
await StandInServer.StandInServer.Create(args).RunAsync();
