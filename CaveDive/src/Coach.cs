/*
 * Walks a player through four timed lessons: the caller feeds elapsed seconds and input flags into
 * Update, which advances Step only through Go, the one place that resets the step timer and raises
 * Changed.
 */
using System;

namespace CaveDive;

/// <summary>
/// Four coach steps, in order. The first two close once the player has done the thing
/// they name for long enough, or after a while regardless; the last two close after a set time.
/// Nothing here refuses an input; all of that lives with who reads it.
/// </summary>
internal sealed class Coach
{
    public enum Steps { Swim, Faster, Air, Goal, Done }

    public Steps Step { get; private set; } = Steps.Swim;
    public bool IsDone { get { return Step == Steps.Done; } }

    public event Action? Changed;

    public void Update(double dt, bool swimming, bool faster)
    {
        if (IsDone) return;
        // inStep counts all time in the current step, swimming or not, so the give-up limits still
        // close a step for an idle player.
        inStep += dt;

        switch (Step)
        {
            case Steps.Swim:
                if (swimming) swam += dt;
                // For example, swimming every frame ends this step after 1.5 s, while never
                // swimming ends it at 25 s.
                if (swam >= SwimFor || inStep >= SwimGivesUp) Go(Steps.Faster);
                break;

            case Steps.Faster:
                // Fast time only counts while both flags are set.
                if (faster && swimming) fast += dt;
                if (fast >= FastFor || inStep >= FasterGivesUp) Go(Steps.Air);
                break;

            case Steps.Air:
                if (inStep >= AirFor) Go(Steps.Goal);
                break;

            case Steps.Goal:
                if (inStep >= GoalFor) Go(Steps.Done);
                break;
        }
    }

    public void Skip() { Go(Steps.Done); }

    private void Go(Steps next)
    {
        // Makes Skip after Done a no-op, so Changed is not raised twice.
        if (Step == next) return;
        Step = next;
        inStep = 0;
        // Step is set before Changed fires, so listeners read the new step.
        Changed?.Invoke();
    }

    public const double SwimFor = 1.5;
    public const double FastFor = 0.4;
    public const double FasterGivesUp = 6.0;
    public const double AirFor = 4.0;
    public const double GoalFor = 4.0;
    public const double SwimGivesUp = 25.0;

    /// <summary>
    /// swam and fast are never reset, and each is read only in its own step.
    /// </summary>
    private double inStep, swam, fast;
}
