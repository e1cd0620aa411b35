/*
 * Holds a position, a size and a kind string.
 */
using UnityEngine;

public sealed class Sight
{
    public Vector3 At;
    public float Size;
    public string Kind;
}
