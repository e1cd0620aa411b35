/*
 * One breathing pattern: seconds breathing in, holding, breathing out and resting.
 */
public readonly record struct Breath(float In, float Hold, float Out, float Rest);
