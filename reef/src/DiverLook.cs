/*
 * How one computer-run diver is dressed: the colours Diver3D builds the body from, and whether
 * the diver carries a camera.
 */
using UnityEngine;

public sealed class DiverLook
{
    public Color Suit, Panel, Tank, Skin, Mask, Hair, Fins;
    public bool Camera;
}
