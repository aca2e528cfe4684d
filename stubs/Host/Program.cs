// Stand-in for the loader and the game, and the project's start: plays the scenario read from
// standard input (see README.md).
Host.Scenario.Run(System.Console.In);
