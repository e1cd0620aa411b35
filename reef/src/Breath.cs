/*
 * One breathing pattern: seconds breathing in, holding, breathing out and resting. A plain
 * readonly struct, as Unity compiles the scripts as C# 9; like any struct it compares by value.
 */
public readonly struct Breath
{
    public float In { get; }
    public float Hold { get; }
    public float Out { get; }
    public float Rest { get; }

    public Breath(float In, float Hold, float Out, float Rest)
    {
        this.In = In;
        this.Hold = Hold;
        this.Out = Out;
        this.Rest = Rest;
    }
}
