/*
 * The reef's start: the MonoBehaviour that Unity creates. Args is the command line the reef was
 * started with; Ceiling is the highest a swimmer's centre may go at a place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class App : MonoBehaviour
{
    /// The command line, without the program's own path.
    public static IEnumerable<string> Args { get; set; } = Environment.GetCommandLineArgs().Skip(1);

    /// <summary>
    /// The highest centre height at (x, z) for a body reaching reach above its centre: nothing in
    /// the reef hangs over open water (walls and crowns stand on the floor, which FloorAt gives),
    /// so the limit is top, kept no lower than floor.
    /// </summary>
    public static float Ceiling(float x, float z, float floor, float top, float reach) => Mathf.Max(floor, top);
}
