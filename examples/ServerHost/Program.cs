using UnityEngine;

// The scene's part: a GameObject holding the Server, then the engine stand-in's real-time loop.
// Run it where ServerConfig.xml is in the working directory.
GameObject serverObject = new GameObject();
Server server = serverObject.AddComponent<Server>();
server.HeathIncreaseSpeed = 1;
// Blocks for good: nothing placed after this line ever runs.
PlayerLoop.Run();
