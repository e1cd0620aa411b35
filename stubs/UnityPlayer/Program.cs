// Stands in for Unity's player (see Player.cs): runs the reef with standard input as its input.
return UnityPlayer.Player.Run(args, Console.In, Console.Out);
