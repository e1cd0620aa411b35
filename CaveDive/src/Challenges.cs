/*
 * Plain named values for challenge types, pad buttons, treasures and wreck finds.
 */
namespace CaveDive;

internal enum Challenge { Treasure, Rescue, Survey, Shipwreck }

internal enum Pad { Up, Down, Left, Right, A, B, Start }

internal enum Treasure { Chest, Lamp, Gems, CavePearls, SharkTooth, ClayJar, GoldCoins, Ammonite }

internal enum WreckFind { Bell, Compass, Spyglass }
