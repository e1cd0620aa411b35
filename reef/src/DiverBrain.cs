/*
 * Drives one computer-run diver as a timed state machine: Step runs every frame, advances the
 * current activity (swim to a target, watch a sight, hover, greet, follow the turtle or shadow a
 * buddy), and hands over to Next once the countdown in until runs out. GoTo and PhotoTurtle let
 * outside code break in with a pointed swim or a turtle chase, and Snapped reports each wanted
 * photo taken. Each frame the wanted velocity is eased into vel, the position is clamped to the
 * reef, and yaw, pitch, hand sign, head turn and bubbles are smoothed before being passed to Body
 * as a pose. A greeting can chain into a set follow-up activity through afterGreet.
 */
using System;
using System.Linq;
using UnityEngine;

// A person in the reef: same diver as the practice dive, slightly smaller so the
// two never re-enact the real lesson. Drifts, schools around the reef's highlights
// (turtle included): greeting strangers, playing buddy, and looking things over
// on request: a sight near a chosen point, or the turtle itself.
public sealed class DiverBrain
{
  public readonly Diver3D Body;
  readonly ReefWorld reef;
  readonly Bubbles bubbles;
  readonly System.Random rng;
  readonly bool camera;
  readonly bool greetOften;
  public DiverBrain Buddy;
  /// <summary>
  /// at is the current position, target the swim goal, and vel the smoothed velocity actually
  /// applied each frame.
  /// </summary>
  Vector3 at, target, vel;
  /// <summary>
  /// until counts down the seconds left in the current activity, while nextGreet and nextFlash are
  /// absolute times compared against Step's t.
  /// </summary>
  float until, yaw, pitch, nextGreet, nextFlash;
  float signUp;
  float nextBreath, headTurn, faceYaw;
  Sight watching;
  bool pointed;
  Doing doing = Doing.Hover;
  /// <summary>
  /// flashAt starts well in the past so no flash shows at start; lastOut holds the last exhale
  /// value so one breath cloud is released per change; pointX is the side, +1 or -1, the look sign
  /// points to.
  /// </summary>
  float flashAt = -10f, lastOut = -1f, pointX = 1f;
  public Action<Sight> Snapped;       // this diver got the picture they were after

  public DiverBrain(ReefWorld reef, Bubbles bubbles, DiverLook look, System.Random rng, Vector3 start)
  {
    this.reef = reef; this.bubbles = bubbles; this.rng = rng;
    camera = look.Camera;
    Body = new Diver3D(look, reef.Root, 1.15f);  // slightly smaller than the reviewer's avatar
    at = target = start;
    // Starts at 0 or 180 degrees at random, one of the two side-on views.
    yaw = faceYaw = rng.Next(2) == 0 ? 0 : 180;
    until = 1f + R(0, 2);
    greetOften = App.Args.Contains("--greet");
    // With --greet the first greeting comes after 2 seconds instead of 40 to 90.
    nextGreet = greetOften ? 2f : R(40, 90);
  }

  public Vector3 At { get { return at; } }
  public float Heading { get { return vel.x; } }   // + = heading right, so a buddy can mirror it
  /// <summary>
  /// Uniform float from a up to b, drawn from the shared rng.
  /// </summary>
  float R(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

  // Swim straight to a point and look over the sight nearest it, if any, to photograph it.
  int greetings;
  public void GoTo(Vector3 p)
  {
    // A sight counts only within 0.6 of p on both x and y, the nearest in x winning; with none,
    // the diver swims to p itself with depth held between 0 and 1.
    watching = reef.Sights.Where(s => Mathf.Abs(s.At.x - p.x) < 0.6f && Mathf.Abs(s.At.y - p.y) < 0.6f)
      .OrderBy(s => Mathf.Abs(s.At.x - p.x)).FirstOrDefault();
    target = watching != null ? ApproachPoint(watching)
                              : Clamp(new Vector3(p.x, p.y, Mathf.Clamp(at.z, 0, 1)));
    pointed = true;
    photoWanted = watching != null; turtleWanted = false;
    // The 60 seconds only end the swim if the target is never reached; arrival normally switches
    // activity first.
    Set(Doing.Swim, 60);
  }
  bool photoWanted, turtleWanted;
  /// <summary>
  /// Returns false and changes nothing when there is no turtle; otherwise starts a 20-second
  /// follow, and Step takes the photo once within 0.35 of the spot behind the turtle.
  /// </summary>
  public bool PhotoTurtle()
  {
    if (!reef.Turtle.At.HasValue) return false;
    photoWanted = false; turtleWanted = true;
    pointed = true;
    Set(Doing.Follow, 20);
    return true;
  }

  // The signals a diver actually uses. Underwater, a thumbs up means "let's go UP",
  // so it would be plain wrong here; a shaka is this crowd's real go-to hello.
  Diver3D.Signal sign;
  Doing? afterGreet;
  float afterSeconds;
  float nextTurtleSign;
  const float Cruise = 0.2f;
  const float Brisk = 0.32f;
  const float Pointed = 0.55f;         // kicking to show the way
  const float SwimReach = 0.3f;
  const float SignReach = 0.66f;

  public void Greet(Diver3D.Signal? s = null)
  {
    // Clearing afterGreet makes a plain greeting fall back to Next's usual choice; Show sets it
    // again right after this call.
    sign = s ?? PickSign(); pointed = false; photoWanted = turtleWanted = false; afterGreet = null;
    // The look sign, with its point, is held a second longer.
    Set(Doing.Greet, sign == Diver3D.Signal.Look ? 6 : 5);
  }

  /// <summary>
  /// Plays a greeting with sign s and, when it ends, goes straight into activity then for the given
  /// seconds instead of a fresh pick.
  /// </summary>
  void Show(Diver3D.Signal s, Doing then, float seconds)
  {
    Greet(s);
    afterGreet = then;
    afterSeconds = seconds;
  }

  public void Step(float dt, float t, (float fin, float exhale)? breath)
  {
    until -= dt;
    Vector3 v = Vector3.zero;

    switch (doing)
    {
      case Doing.Swim:
        Vector3 d = target - at;
        if (d.magnitude < 0.06f)
        {
          // One stop in five at a sight starts with a "look" sign, so the
          // swimmers are not dead silent.
          if (watching != null && !pointed && !photoWanted && rng.NextDouble() < 0.2)
          {
            pointX = watching.At.x > at.x ? 1 : -1;
            Show(Diver3D.Signal.Look, Doing.Watch, R(5, 10));
          }
          else
          {
            if (watching != null) Set(Doing.Watch, pointed ? R(9f, 14f) : R(6, 13));
            else Set(Doing.Hover, pointed ? 5 : R(2, 5));
            // A requested photo is held back 1.2 seconds after arrival, so the flash comes once
            // the diver has settled into Watch.
            if (photoWanted) nextFlash = t + 1.2f;
            pointed = false;
          }
        }
        else
        {
          float speed = pointed ? Pointed : Cruise;
          // Speed tapers over the last 0.4: at cruise, 0.2 away gives 0.2 × 0.5 = 0.1, and below
          // 0.12 away the 0.3 floor holds it at 0.06.
          v = d.normalized * speed * Mathf.Clamp(d.magnitude / 0.4f, 0.3f, 1f);
          faceYaw = FaceToward(target.x);
          if (until <= 0) Next(t);
        }
        break;
      case Doing.Follow:
        if (reef.Turtle.At is Vector3 now && until > 0)
        {
          // Aims 0.9 behind the turtle along its direction, 0.25 lower and 0.5 nearer the front.
          Vector3 spot = new Vector3(now.x - reef.Turtle.Direction * 0.9f, now.y - 0.25f, now.z - 0.5f);
          Vector3 want = Clamp(spot) - at;
          // Photographing means getting there: kick harder.
          float cap = turtleWanted ? 0.77f : 0.48f;
          // Speed is 0.8 per unit of distance up to the cap, so the diver eases in, and it stops
          // inside 0.05.
          v = want.magnitude < 0.05f ? Vector3.zero : want.normalized * Mathf.Min(cap, want.magnitude * 0.8f);
          faceYaw = FaceToward(now.x + reef.Turtle.Direction * 2f);
          if (turtleWanted && camera && want.magnitude < 0.35f)
          {
            turtleWanted = false; pointed = false; flashAt = Time.time;
            // Builds a Sight on the spot for the turtle, so Snapped receives the same type as for
            // reef sights.
            Snapped?.Invoke(new Sight { At = now, Size = 0.9f, Kind = "turtle" });
          }
        }
        else Next(t);
        break;
      case Doing.Buddy:
        if (Buddy != null && until > 0)
        {
          // Mirror the other diver: same height, a little to one side, facing the way
          // they are going. When they stop, glancing at each other reads as a buddy check.
          float mine = Mathf.Abs(Buddy.Heading) > 0.02f ? Mathf.Sign(Buddy.Heading) : 0f;
          Vector3 spot = Buddy.At + new Vector3(-mine * 0.8f, 0.18f, 0.5f);
          Vector3 want = Clamp(spot) - at;
          v = want.magnitude < 0.08f ? Vector3.zero : want.normalized * Mathf.Min(Brisk * 1.4f, want.magnitude * 0.7f);
          faceYaw = mine != 0 ? FaceToward(Buddy.At.x + mine * 2f) : FaceToward(Buddy.At.x);
        }
        else Next(t);
        break;
      case Doing.Watch:
        if (watching != null)
          faceYaw = FaceToward(watching.At.x) + (watching.At.x > at.x ? -1 : 1) * Mathf.Clamp((watching.At.z - at.z) * 25, -30, 30);
        // Flashes keep coming every 2 to 5 seconds while watching with a camera, but Snapped fires
        // only on the first one after a photo was asked for.
        if (camera && t > nextFlash)
        {
          flashAt = Time.time;
          nextFlash = t + R(2, 5);
          if (photoWanted && watching != null) Snapped?.Invoke(watching);
          photoWanted = false;
        }
        if (until <= 0) Next(t);
        break;
      case Doing.Hover: if (until <= 0) Next(t); break;
      // Greeting turns the diver toward the viewer at yaw 90 and drifts toward the front plane at
      // z -0.5, closing 80% of the gap per second.
      case Doing.Greet: faceYaw = 90; v = (Clamp(new Vector3(at.x, at.y, -0.5f)) - at) * 0.8f; if (until <= 0) Next(t); break;
    }

    // Pointing is a short, deliberate kick; everywhere else it's a slow drift.
    vel += (v - vel) * Mathf.Min(1, dt * (pointed ? 1.4f : 0.8f));
    at += vel * dt;
    // Near the surface a free hand reaches up (pointing, a greeting); deeper on the
    // reef it stays level, so a wall or the crown cannot put the hand inside it.
    at = Clamp(at, loose: true);

    yaw = Mathf.MoveTowards(yaw, faceYaw, dt * (pointed ? 70 : 45));
    // Pitch eases in when moving and back to level when still.
    float wantPitch = doing == Doing.Greet ? 32 : Mathf.Clamp(Mathf.Atan2(vel.y, Mathf.Abs(vel.x) + 0.05f) * Mathf.Rad2Deg, -20, 20);
    pitch += (wantPitch - pitch) * Mathf.Min(1, dt * 1.5f);
    // Hand comes up only while greeting, and only once facing the camera.
    bool showing = doing == Doing.Greet && until > 0.9f && Mathf.Abs(yaw - 90) < 25;
    signUp = Mathf.MoveTowards(signUp, showing ? 1 : 0, dt * 2.2f);
    headTurn += ((doing == Doing.Watch && watching != null ? 12 : 0) - headTurn) * Mathf.Min(1, dt * 2f);
    float bob = 0;
    if (breath != null)
    {
      // With outside breath timing the body bobs with fin and bubbles follow each new exhale
      // value; without it the diver breathes on its own 4 to 5.5 second timer.
      bob = (breath.Value.fin - 0.5f) * 0.05f;
      if (breath.Value.exhale != lastOut) { lastOut = breath.Value.exhale; bubbles.Breath(Body.MouthAt); }
    }
    else if (t > nextBreath) { bubbles.Breath(Body.MouthAt); nextBreath = t + R(4, 5.5f); }
    // Chance dt × 0.6 per frame gives roughly 0.6 drifting bubbles per second near the diver.
    if (rng.NextDouble() < dt * 0.6) bubbles.Drift(at + new Vector3(R(-1.5f, 1.5f), R(-0.5f, 0.2f), R(-0.3f, 0.8f)));

    Body.Root.localPosition = at + new Vector3(0, bob + Mathf.Sin(t * 0.6f) * 0.015f, 0);
    Body.Root.localRotation = Quaternion.Euler(0, yaw, pitch);
    float s = vel.magnitude;
    Body.Apply(new Diver3D.Pose
    {
      Kick = Mathf.Clamp01(s / Cruise),
      KickSize = Mathf.Clamp01(s / Cruise * 0.8f + (doing == Doing.Greet ? 0.15f : 0)),
      HoldCamera = camera, Sign = sign, SignUp = signUp, PointX = pointX,
      HeadUp = doing == Doing.Greet ? 18 : 14, HeadTurn = headTurn, FlashAt = flashAt,
    }, dt);
  }

  float FaceToward(float x)
  {
    if (Mathf.Abs(x - at.x) < 0.05f) return faceYaw;
    // Heading right returns 0, or 360 when yaw is past 180, so MoveTowards takes the short way
    // round instead of unwinding through 180.
    if (x > at.x) return yaw > 180 ? 360 : 0;        // the nose leads the way
    if (Mathf.Abs(Mathf.Abs(faceYaw) - 180) < 1) return faceYaw;            // picked already: keep it
    // Backing up but noticeably turned one way or the other: carry on that way,
    // which reads as swimming past rather than doing a handstand.
    return yaw > 30 ? 180 : yaw < -30 ? -180 : rng.Next(2) == 0 ? 180 : -180;
  }

  void Set(Doing d, float seconds) { doing = d; until = seconds; }

  /// <summary>
  /// Order of preference: a due greeting, then a greeting's queued follow-up, then the turtle (60%
  /// when within 40% of the reef width), then the buddy (50%), then a roll of about 62% sight, 26%
  /// free swim and 12% hover.
  /// </summary>
  void Next(float t)
  {
    // Any pending photo request is dropped whenever a new activity is chosen.
    photoWanted = turtleWanted = false;
    if (t > nextGreet && doing != Doing.Greet) { nextGreet = t + (greetOften ? 4f : R(60, 130)); Greet(); return; }
    if (doing == Doing.Greet) { sign = Diver3D.Signal.None; if (afterGreet is Doing then) { afterGreet = null; Set(then, afterSeconds); return; } }
    if (reef.Turtle.At is Vector3 turtle)
    {
      if (doing != Doing.Follow && Mathf.Abs(turtle.x - at.x) < reef.Width * 0.4f && rng.NextDouble() < 0.6)
      {
        // The turtle sign is only shown now and then; otherwise the diver just follows.
        if (t > nextTurtleSign) { nextTurtleSign = t + (greetOften ? 10 : R(90, 180)); Show(Diver3D.Signal.Turtle, Doing.Follow, R(12, 20)); return; }
        Set(Doing.Follow, R(12, 20)); return;
      }
    }
    if (Buddy != null && doing != Doing.Buddy && rng.NextDouble() < 0.5) { Set(Doing.Buddy, R(12, 28)); return; }
    var roll = rng.NextDouble();
    if (roll < 0.62 && reef.Sights.Count > 0)
    {
      // Sights are ranked by x distance plus up to 4 of random noise and one of the closest four
      // is picked, never the one just watched.
      var pool = reef.Sights.Where(s => s != watching).OrderBy(s => Mathf.Abs(s.At.x - at.x) + R(0, 4)).Take(4).ToList();
      watching = pool[rng.Next(pool.Count)];
      target = ApproachPoint(watching);
      Set(Doing.Swim, 60);
    }
    else if (roll < 0.88)
    {
      watching = null;
      // Free swim goes 2 to 5 left or right; landing within 1 of a reef edge mirrors it to the
      // other side of the diver.
      float x = at.x + (rng.Next(2) * 2 - 1) * R(2, 5);
      if (x < reef.Left + 1f || x > reef.Right - 1f) x = at.x - (x - at.x);
      target = Clamp(new Vector3(x, R(reef.FloorAt(x, 0) + 0.45f, reef.Top), R(-0.2f, 1.1f))); Set(Doing.Swim, 60);
    }
    else { watching = null; Set(Doing.Hover, R(3, 7)); }
  }

  Vector3 ApproachPoint(Sight s)
  {
    // Come in at the side nearer to us, above and just off the plane, then look along.
    float side = at.x < s.At.x ? -1 : 1;
    // Stand-off grows with sight size: size 1 puts the diver 0.75 + 0.5 = 1.25 to the side, 0.1
    // above and 0.45 in front.
    return Clamp(new Vector3(s.At.x + side * (0.75f + s.Size * 0.5f), s.At.y + 0.1f, s.At.z - 0.45f));
  }

  // Keep everything that matches the scenery: in horizontal bounds and on or above the sand.
  Vector3 Clamp(Vector3 p, bool loose = false)
  {
    // The loose per-frame clamp lets the diver come within 0.3 of the edges, while targets
    // stay 1 inside them.
    float margin = loose ? 0.3f : 1f;
    float x = Mathf.Clamp(p.x, reef.Left + margin, reef.Right - margin);
    float z = Mathf.Clamp(p.z, -0.45f, 1.2f);
    float floor = reef.FloorAt(x, z) + 0.36f;
    // Loose clamping widens the ceiling allowance from 0.3 to 0.66 as signUp rises; targets use
    // 0.66 only during a greeting.
    float reach = loose ? Mathf.Lerp(SwimReach, SignReach, signUp) : doing == Doing.Greet ? SignReach : SwimReach;
    return new Vector3(x,
      Mathf.Clamp(p.y, floor, App.Ceiling(x, z, floor, reef.Top, reach)), z);
  }
  Diver3D.Signal PickSign()
  {
    // With --greet, greetings cycles through all five signs in order and the look sign points to a
    // random side.
    if (greetOften) { pointX = rng.Next(2) == 0 ? -1 : 1; return new[] { Diver3D.Signal.Ok, Diver3D.Signal.Shaka, Diver3D.Signal.Wave, Diver3D.Signal.Look, Diver3D.Signal.Turtle }[greetings++ % 5]; }
    int r = rng.Next(4);
    // Otherwise Ok comes on two of four rolls and Shaka and Wave on one each; Look and Turtle are
    // shown only through Show.
    return r <= 1 ? Diver3D.Signal.Ok : r == 2 ? Diver3D.Signal.Shaka : Diver3D.Signal.Wave;
  }
  public Diver3D.Signal Signing { get { return sign; } }
  public float SignShown { get { return signUp; } }

  // What each sign means, for the on-screen caption.
  public static (string name, string meaning) Meaning(Diver3D.Signal s)
  {
    switch (s)
    {
      case Diver3D.Signal.Ok: return ("OK", "All good. Divers don't use thumbs up for this: it means \"let's go up.\"");
      case Diver3D.Signal.Wave: return ("Wave", "Hello! Just being friendly.");
      case Diver3D.Signal.Shaka: return ("Shaka", "Hang loose: a friendly hello.");
      case Diver3D.Signal.Look: return ("Look", "Two fingers at the mask, then a point: \"Look over there!\"");
      case Diver3D.Signal.Turtle: return ("Turtle", "One hand on the other, thumbs paddling: \"A turtle!\"");
      // Any other sign, such as None, gets empty strings.
      default: return ("", "");
    }
  }
  enum Doing { Swim, Watch, Hover, Greet, Follow, Buddy }
}
