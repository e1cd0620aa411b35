/*
 * Builds a seeded underwater cave over the visible screen areas and answers how far any point is
 * from the rock. Generate drops jittered grid nodes, grows a non-crossing tree of corridors from
 * the entry, adds a few loops, runs a shortest-path pass from the entry node and uses those
 * distances to place the lamp, bell, tank and cylinders before widening their rooms. With the
 * wreck option it then tries to fit a wreck through PlaceWreck and Reachable, which probe Inside.
 * PlaceDetails runs last, because its wall tests call Inside and that counts the wreck's walls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CaveDive;

/// <summary>
/// The cave under the monitor bank: a cloud of grid nodes across the visible
/// screen areas, joined into a tree of corridors grown out from the entry,
/// plus a few extra joins so it is not a pure tree. The lamp sits at the
/// deepest dead end, the bell at a node away from it, the tank about half
/// way along the route to the lamp, and up to three spare cylinders in the
/// remaining dead ends.
///
/// Everything is derived from the seed, so the same rig finds the same cave.
/// The panel's rectangle, slightly inflated, is kept clear of corridors.
/// </summary>
sealed class DiveCave
{
	public required IReadOnlyList<Rect> Areas { get; init; }
	public required Rect Panel { get; init; }
	public required IReadOnlyList<Tunnel> Tunnels { get; init; }

	/// <summary>
	/// A capsule chain: the swimmable water is every point within Width/2 of the polyline through
	/// Points, and a single point gives a disc.
	/// </summary>
	public sealed record Tunnel(double Width, params Point[] Points);

	public required Point Entry { get; init; }
	public required Point Bell { get; init; }
	public required Point LostDiver { get; init; }
	public required Point Tank { get; init; }
	public required Point Lamp { get; init; }
	/// <summary>
	/// Always exactly three points, padded with the lamp node if too few nodes were free.
	/// </summary>
	public required Point[] Unmapped { get; init; }

	/// <summary>
	/// Both are shortest corridor distances from node 0 plus 160, the amount node 0 sits below the
	/// entry.
	/// </summary>
	public required double LampPath { get; init; }
	public required double BellPath { get; init; }

	/// <summary>
	/// Distance from a point to the nearest wall: positive in open water,
	/// negative inside rock.
	/// </summary>
	public double Inside(Point p)
	{
		// Starting at negative infinity means a cave with no tunnels reports every point as rock.
		double d = double.NegativeInfinity;
		foreach (var t in Tunnels)
		{
			// Tunnels overlap, so the best tunnel wins: a point 30px from the centreline of a
			// 100px tunnel scores 50 - 30 = 20.
			if (t.Points.Length == 1)
				d = Math.Max(d, t.Width / 2 - (p - t.Points[0]).Length);
			else
				for (int i = 0; i + 1 < t.Points.Length; i++)
					d = Math.Max(d, t.Width / 2 - DistanceToSegment(p, t.Points[i], t.Points[i + 1]));
		}
		// the wreck's walls count as walls too
		if (Wreck != null && d > 0)
			foreach (var w in Wreck.Walls)
				d = Math.Min(d, DistanceToSegment(p, w.A, w.B) - 3);
		// The wreck only ever lowers a positive value, so rock far from the wreck keeps its tunnel
		// distance.
		return d;
	}

	static bool SegmentsCross(Point a, Point b, Point c, Point d)
	{
		static double Side(Point p, Point q, Point r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
		// Only a proper crossing counts; segments that merely touch or lie collinear give a zero
		// product and pass.
		return Side(a, b, c) * Side(a, b, d) < 0 && Side(c, d, a) * Side(c, d, b) < 0;
	}

	static double DistanceToSegment(Point p, Point a, Point b)
	{
		double dx = b.X - a.X, dy = b.Y - a.Y, l = dx * dx + dy * dy;
		// Projects p onto the line and clamps to the segment's ends; a zero-length segment is
		// treated as the point a.
		double t = l == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l, 0, 1);
		double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
		return Math.Sqrt(ex * ex + ey * ey);
	}

	public static DiveCave Generate(IReadOnlyList<Rect> areas, Rect panel, Point entry, int seed, bool wreck = false)
	{
		var rng = new Random(seed);
		// Corridor and node tests reject anything within 50px sideways or 30px vertically of the
		// panel.
		var keepOut = panel; keepOut.Inflate(50, 30);

		bool InAnyArea(Point p) => areas.Any(a => a.Contains(p));
		// a point is open if a small disc around it is wholly visible
		bool Open(Point p, double r)
		{
			if (!InAnyArea(p)) return false;
			// Tests the centre plus eight points every 45 degrees on the circle of radius r, so a
			// disc is only partly checked.
			for (int i = 0; i < 8; i++)
			{
				var q = p + new Vector(Math.Cos(i * Math.PI / 4), Math.Sin(i * Math.PI / 4)) * r;
				if (!InAnyArea(q) || keepOut.Contains(q)) return false;
			}
			return !keepOut.Contains(p);
		}
		// every sampled point along a corridor of this radius is open
		bool Corridor(Point a, Point b, double r)
		{
			// At least one step, so both endpoints are always tested: a 100px corridor gives n = 6
			// and seven samples.
			int n = Math.Max(1, (int)((b - a).Length / 15));
			for (int i = 0; i <= n; i++)
				if (!Open(a + (b - a) * ((double)i / n), r)) return false;
			return true;
		}
		// nodes sit on a grid that stops 70px short of every screen edge
		var nodes = new List<Point> { new(entry.X, entry.Y + 160) };
		foreach (var a in areas)
			for (double y = a.Top + 70; y <= a.Bottom - 70; y += 230)
				for (double x = a.Left + 70; x <= a.Right - 70; x += 230)
				{
					// jitter the grid so the cave is not mapped out paper-straight
					var p = new Point(x + (rng.NextDouble() - 0.5) * 230 * 0.6, y + (rng.NextDouble() - 0.5) * 230 * 0.6);
					if (Open(p, 56) && !nodes.Any(n => (n - p).Length < 230 * 0.55))
						nodes.Add(p);
				}

		// candidate joins: close, and with an open corridor between them
		var near = new List<int>[nodes.Count];
		for (int i = 0; i < nodes.Count; i++) near[i] = [];
		for (int i = 0; i < nodes.Count; i++)
			for (int j = i + 1; j < nodes.Count; j++)
			{
				var d = nodes[i] - nodes[j];
				// Only nodes within 368px may join, and the corridor between them must clear a
				// 50px radius all the way.
				if (d.Length > 368) continue;
				if (Corridor(nodes[i], nodes[j], 50)) { near[i].Add(j); near[j].Add(i); }
			}

		// grow a tree of corridors outward from the entry, preferring to extend
		// the newest frontier so the cave has runs and branches, not a star.
		// corridors never cross one another
		var links = new List<(int a, int b)>();
		// Links sharing an endpoint are skipped, since they always meet at that node.
		bool Crosses(int a, int b) => links.Any(l =>
			l.a != a && l.a != b && l.b != a && l.b != b &&
			SegmentsCross(nodes[a], nodes[b], nodes[l.a], nodes[l.b]));

		var inTree = new bool[nodes.Count]; inTree[0] = true;
		var frontier = new List<int> { 0 };
		// Growth stops at 70 percent of the nodes, but never aims for fewer than 8; a frontier
		// node with nothing left to join is retired.
		int wanted = Math.Max(8, (int)(nodes.Count * 0.7));
		int taken = 1;
		while (frontier.Count > 0 && taken < wanted)
		{
			// Three times in four the newest node extends, which gives long runs; otherwise a
			// random frontier node branches.
			int at = rng.NextDouble() < 0.75 ? frontier[^1] : frontier[rng.Next(frontier.Count)];
			var options = near[at].Where(j => !inTree[j]).ToList();
			if (options.Count == 0) { frontier.Remove(at); continue; }
			// drop joins that would cross an existing corridor
			options.RemoveAll(j => Crosses(at, j));
			if (options.Count == 0) { frontier.Remove(at); continue; }
			int to = options[rng.Next(options.Count)];
			inTree[to] = true;
			links.Add((at, to));
			frontier.Add(to);
			taken++;
		}

		// occasional second connection so it is not a pure tree (more loopiness)
		var degree = new int[nodes.Count];
		foreach (var (i, j) in links) { degree[i]++; degree[j]++; }
		// One extra join per twelve tree nodes, at least one, within 200 random tries. Node 0 is
		// excluded at both ends, and both orientations are checked so no pair is linked twice.
		int extra = Math.Max(1, taken / 12);
		for (int tries = 0; tries < 200 && extra > 0; tries++)
		{
			int a = rng.Next(nodes.Count);
			if (!inTree[a] || a == 0) continue;
			var options = near[a].Where(b => inTree[b] && b != 0
				&& !links.Contains((a, b)) && !links.Contains((b, a)) && !Crosses(a, b)).ToList();
			if (options.Count == 0) continue;
			int b = options[rng.Next(options.Count)];
			links.Add((a, b));
			degree[a]++; degree[b]++;
			extra--;
		}

		// lamp: far away along the tree from the entry; bell: somewhere else
		var dist = Enumerable.Repeat(double.PositiveInfinity, nodes.Count).ToArray();
		var prev = Enumerable.Repeat(-1, nodes.Count).ToArray();
		dist[0] = 0;
		var queue = new PriorityQueue<int, double>();
		queue.Enqueue(0, 0);
		// Dijkstra over the links from node 0; a queue entry older than the node's best distance
		// is skipped, and prev records the path back.
		while (queue.TryDequeue(out var n, out var d))
		{
			if (d > dist[n]) continue;
			foreach (var (a, b) in links)
			{
				int other = a == n ? b : b == n ? a : -1;
				if (other < 0) continue;
				var nd = d + (nodes[n] - nodes[other]).Length;
				if (nd < dist[other]) { dist[other] = nd; prev[other] = n; queue.Enqueue(other, nd); }
			}
		}
		// every node the tree reached, and among them the dead ends (degree 1)
		var ends = Enumerable.Range(0, nodes.Count).Where(i => inTree[i]).ToList();
		var deadEnds = ends.Where(i => i != 0 && degree[i] == 1).ToList();
		// Falls back to any non-entry node, then to the entry itself, so deadEnds is never empty.
		if (deadEnds.Count == 0)
			deadEnds = ends.Where(i => i != 0).ToList();
		if (deadEnds.Count == 0) deadEnds = ends;
		int lamp = deadEnds.MaxBy(i => dist[i]);
		// Clamped to 1 so the fractions below stay meaningful even when the lamp is the entry.
		double far = Math.Max(1, dist[lamp]);
		// bell: a dead end a mid-to-long run out from the entry, as far from
		// the lamp as possible
		var candidates = deadEnds.Where(i => i != lamp && dist[i] > far * 0.3 && dist[i] < far * 0.85).ToList();
		if (candidates.Count == 0)
			candidates = ends.Where(i => i != lamp && i != 0).ToList();
		if (candidates.Count == 0)
			candidates = ends;
		int bell = candidates.MaxBy(i => (nodes[i] - nodes[lamp]).Length);

		// tank: the node on the route from the entry to the lamp that lies
		// closest to half way
		var route = new List<int>();
		// Follows prev from the lamp until node 0, whose prev is -1.
		for (int node = lamp; node >= 0; node = prev[node])
			route.Add(node);
		// Route distances 0, 240, 520, 800 and 1000 with far = 1000 put the tank at 520, the
		// closest to 500.
		int tank = route.MinBy(i => Math.Abs(dist[i] - far * 0.5));
		var takenNodes = new List<Point> { nodes[0], nodes[lamp], nodes[bell] };

		// up to three spare cylinders in dead ends other than the lamp's and
		// the bell's, each as far as possible from everything placed so far
		var cylinders = new List<Point>();
		var cylinderNodes = deadEnds.Where(i => i != lamp && i != bell).ToList();
		if (cylinderNodes.Count < 3)
			cylinderNodes = ends.Where(i => i != lamp && i != bell && i != 0).ToList();

		for (int n = 0; n < 3; n++)
		{
			if (cylinderNodes.Count == 0) break;
			// Greedy farthest-point choice: each pick maximises its distance to the nearest of the
			// entry, lamp, bell and earlier picks.
			int pick = cylinderNodes.MaxBy(i => takenNodes.Min(p => (nodes[i] - p).Length));
			cylinderNodes.Remove(pick);
			cylinders.Add(nodes[pick]);
			takenNodes.Add(nodes[pick]);
		}
		while (cylinders.Count < 3) cylinders.Add(nodes[lamp]);

		// widen the rooms at the ends of each corridor so they read as chambers
		var tunnels = new List<Tunnel> { new(96, new Point(entry.X, panel.Bottom - 50 - 50), nodes[0]) };
		foreach (var (a, b) in links)
		{
			// the last crawl to a lamp at a dead end is narrow
			double w = (a == lamp || b == lamp) && degree[lamp] == 1 ? 48 : 70 + rng.NextDouble() * 45;
			var A = nodes[a]; var B = nodes[b];
			// bend the corridor through a middle waypoint off to one side,
			// unless the bend would leave open water
			var dir = B - A; var perp = new Vector(-dir.Y, dir.X); perp.Normalize();
			// The waypoint shifts up to 35px either side of the midpoint; if a disc 8px wider than
			// the corridor's half-width is not open there, the straight midpoint is used.
			var mid = A + dir / 2 + perp * (rng.NextDouble() - 0.5) * 70;
			if (!Open(mid, w / 2 + 8)) mid = A + dir / 2;
			tunnels.Add(new Tunnel(w, A, mid, B));
		}
		void RoundOff(int n, double width)
		{
			// shrink the chamber until it sits clear of the glass
			while (width > 90 && !Open(nodes[n], width / 2 + 6)) width -= 10;
			// The chamber is a short horizontal capsule whose length is 30 percent of its width.
			tunnels.Add(new Tunnel(width, nodes[n] + new Vector(-width * 0.15, 0), nodes[n] + new Vector(width * 0.15, 0)));
		}
		RoundOff(lamp, 150);
		RoundOff(bell, 160);
		RoundOff(tank, 130);
		// Junctions of three or more corridors get a chamber half the time.
		foreach (var i in ends.Where(i => degree[i] >= 3 && rng.NextDouble() < 0.5))
			RoundOff(i, 120 + rng.NextDouble() * 50);

		var u = nodes[bell];
		var cave = new DiveCave
		{
			Areas = areas,
			Panel = panel,
			Tunnels = tunnels,
			Entry = entry,
			Bell = u + new Vector(0, -32),
			LostDiver = u + new Vector(-6, 18),
			Tank = nodes[tank] + new Vector(34, 8),
			Lamp = nodes[lamp] + new Vector(10, 22),
			Unmapped = cylinders.ToArray(),
			LampPath = far + 160,
			BellPath = (double.IsFinite(dist[bell]) ? dist[bell] : far) + 160,
		};
		// place the wreck now that the cave is known: dead ends first, then
		// the deepest rooms, skipping any room with a neighbour well below it
		if (wreck)
		{
			var neighbors = new List<int>[nodes.Count];
			for (int i = 0; i < nodes.Count; i++) neighbors[i] = [];
			foreach (var (a, b) in links) { neighbors[a].Add(b); neighbors[b].Add(a); }
			// Candidate rooms exclude the entry, the bell and unreachable nodes, and any room with
			// a linked neighbour more than 30px lower on screen.
			var rooms = ends.Where(i => i != 0 && i != bell && double.IsFinite(dist[i])
					&& neighbors[i].All(n => nodes[n].Y <= nodes[i].Y + 30))
				.OrderByDescending(i => degree[i] == 1 ? 1 : 0)
				.ThenByDescending(i => dist[i])
				.Select(i => (nodes[i], dist[i], neighbors[i].Select(n => nodes[n]).ToArray()));
			// The seed is XORed with a fixed constant, giving the wreck its own random stream so
			// the dressing and cave layout are unaffected.
			cave.PlaceWreck(rooms.ToList(), (p, r) => Open(p, r), tunnels, new Random(seed ^ 0x5817));
		}
		// Runs after the wreck is settled, since the wall tests inside it go through Inside.
		cave.Details = PlaceDetails(cave, new Random(seed ^ 0x5EED));
		return cave;
	}

	/// <summary>
	/// Try the candidate rooms at decreasing widths: open a chamber of that
	/// width where the room is clear, build the wreck in it at a few
	/// rotations and attempts, and keep the first one the swimmer can get
	/// around. If nothing fits, the chamber is closed again and there is no
	/// wreck
	/// </summary>
	void PlaceWreck(List<(Point at, double dist, Point[] ways)> candidates, Func<Point, double, bool> covered, List<Tunnel> tunnels, Random rng)
	{
		// Every candidate is tried at the widest size before any candidate is tried narrower, so a
		// large wreck beats a preferred room.
		foreach (double width in new[] { 250.0, 225, 200, 180 })
			foreach (var (at, d, ways) in candidates)
			{
				// the whole disc the hull could stand in has to be open water
				if (!covered(at, width * 0.65 + 6)) continue;
				var room = new Tunnel(width, at + new Vector(-width * 0.15, 0), at + new Vector(width * 0.15, 0));
				// The room must be in Tunnels before Build and Reachable, because Inside reads
				// Tunnels.
				tunnels.Add(room);
				foreach (double rot in new[] { 12.0, 24, 36 })
				{
					for (int attempt = 0; attempt < 3; attempt++)
					{
						Wreck = Wrecks.Build(at, width, rot, d + 160, rng);
						// Success returns with the room and Wreck left in place; each candidate
						// allows up to nine builds.
						if (Reachable(at, width, ways)) return;
					}
				}
				// Failure undoes both, so Tunnels never keeps a chamber without its wreck.
				Wreck = null;
				tunnels.Remove(room);
			}
	}

	/// <summary>
	/// Flood a 6px grid over the room from a point above its centre through
	/// cells with enough clearance, then require that every way into the
	/// room and every find in the wreck lies next to a reached cell
	/// </summary>
	bool Reachable(Point at, double width, Point[] ways)
	{
		// clearance a cell needs from both the hull and the rock around it
		const double Headroom = 13;
		const double Cell = 6;
		// For width 250: half is 202.5 and n is 68, so the grid reaches 40px past the covered
		// disc.
		double half = width * 0.65 + 40;
		int n = (int)(half * 2 / Cell) + 1;
		var seen = new bool[n, n];
		Point Spot(int i, int j) => new(at.X - half + i * Cell, at.Y - half + j * Cell);
		// The start cell sits 0.3 times the width above the room centre; for width 250 it is row
		// 21, about 76px up.
		int start = n / 2, top = (int)((half - width * 0.3) / Cell);
		// A start without 13px of clearance fails outright instead of flooding nothing.
		if (Inside(Spot(start, top)) < Headroom) return false;
		var queue = new Queue<(int, int)>();
		queue.Enqueue((start, top)); seen[start, top] = true;
		while (queue.Count > 0)
		{
			var (i, j) = queue.Dequeue();
			foreach (var (di, dj) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
			{
				int a = i + di, b = j + dj;
				if (a < 0 || b < 0 || a >= n || b >= n || seen[a, b]) continue;
				// Inside already subtracts 3px near wreck walls, so the flood keeps about 16px
				// from the hull and 13px from rock.
				if (Inside(Spot(a, b)) < Headroom) continue;
				seen[a, b] = true; queue.Enqueue((a, b));
			}
		}
		// every way in, and every find, must be near an explored cell
		bool Near(Point target, double within)
		{
			for (int a = 0; a < n; a++)
				for (int b = 0; b < n; b++)
					if (seen[a, b] && (Spot(a, b) - target).Length < within) return true;
			return false;
		}
		foreach (var back in ways)
		{
			var dir = back - at;
			// A neighbour at the room centre has no direction and is skipped.
			if (dir.Length < 1) continue;
			dir.Normalize();
			// Each way in is probed 25px beyond the covered disc and must be within 40px of a
			// flooded cell.
			if (!Near(at + dir * (width * 0.65 + 25), 40)) return false;
		}
		// Every find must lie within 24px of water the diver can reach.
		return Wreck!.Finds.All(f => Near(f, 24));
	}

	public enum DetailKind
	{
		Roots, Drapery, Boulder, Moss, Leaves, Branch, Mat,
		Bones, Crayfish, Crust, Turf, Fan, Feather,
	}

	public sealed record Detail(DetailKind Kind, Point At, double Angle, double Size, int Seed);

	/// <summary>
	/// The one wreck in the cave, if one was placed
	/// </summary>
	public WreckLayout? Wreck { get; private set; }

	/// <summary>
	/// The dressing scattered along the tunnel walls
	/// </summary>
	public IReadOnlyList<Detail> Details { get; private set; } = [];

	static Detail[] PlaceDetails(DiveCave cave, Random rng)
	{
		// Only points on some area, off the panel, and not in the panel-wide column close under it
		// get dressing.
		bool OnMonitors(Point p)
		{
			if (!cave.Areas.Any(a => a.Contains(p))) return false;
			if (cave.Panel.Contains(p)) return false;
			// nothing dresses the column straight below the panel
			return p.Y >= cave.Panel.Bottom + 30
				|| Math.Abs(p.X - cave.Entry.X) >= cave.Panel.Width;
		}

		var details = new List<Detail>();

		foreach (var t in cave.Tunnels)
		{
			// Single-point tunnels have no segment and get no dressing.
			for (int i = 0; i + 1 < t.Points.Length; i++)
			{
				var a = t.Points[i]; var d = t.Points[i + 1] - a;
				double len = d.Length; if (len < 1) continue;
				var step = d / len;
				// Positions start 0 to 12px in and advance 13 to 23px, on both walls.
				for (double s = rng.NextDouble() * 12; s < len; s += 13 + rng.NextDouble() * 10)
				{
					foreach (var side in new[] { -1.0, 1.0 })
					{
						var normal = new Vector(-step.Y, step.X) * side;
						// The candidate sits on the tunnel's edge, with normal pointing from the
						// centreline outward.
						var at = a + step * s + normal * (t.Width / 2);
						// Kept only if 5px inward is open water and 4px outward is rock, so edges
						// buried inside another tunnel are skipped.
						if (cave.Inside(at - normal * 5) < 2) continue;
						if (cave.Inside(at + normal * 4) > 0) continue;
						if (!OnMonitors(at)) continue;
						// floor is true when the outward normal points up the screen, ceiling when
						// it points down; steep side walls are neither.
						bool floor = normal.Y < -0.55;
						bool ceiling = normal.Y > 0.55;
						// walls within reach of the entry get their own mix
						bool nearEntry = (at - cave.Entry).Length < 7 * 80;
						// Zero when the normal points straight up the screen, 90 when it points
						// right.
						double angle = Math.Atan2(normal.X, -normal.Y) * 180 / Math.PI;
						// dressing: what sits along the walls
						if (rng.NextDouble() < (nearEntry ? 0.6 : 0.85))
							details.Add(new Detail(nearEntry ? DetailKind.Turf : DetailKind.Crust, at, angle, 0.8 + rng.NextDouble() * 0.5, rng.Next()));
						// After the base layer, 45 percent of spots get nothing more.
						if (rng.NextDouble() < 0.45) continue;
						// Thresholds are cumulative: on floor near the entry, Roots takes 40
						// percent, Drapery 8, Feather 5, and the rest gets nothing.
						DetailKind? kind = (floor, ceiling, nearEntry) switch
						{
							(true, _, true) => rng.NextDouble() switch
							{
								< 0.40 => DetailKind.Roots,
								< 0.48 => DetailKind.Drapery,
								< 0.53 => DetailKind.Feather,
								_ => null,
							},
							(true, _, false) => rng.NextDouble() switch
							{
								< 0.15 => DetailKind.Drapery,
								< 0.25 => DetailKind.Mat,
								< 0.37 => DetailKind.Feather,
								< 0.43 => DetailKind.Fan,
								_ => null,
							},
							(_, true, true) => rng.NextDouble() switch
							{
								< 0.30 => DetailKind.Leaves,
								< 0.38 => DetailKind.Branch,
								< 0.46 => DetailKind.Moss,
								< 0.52 => DetailKind.Boulder,
								_ => null,
							},
							(_, true, false) => rng.NextDouble() switch
							{
								< 0.12 => DetailKind.Boulder,
								< 0.22 => DetailKind.Mat,
								< 0.30 => DetailKind.Fan,
								< 0.33 => DetailKind.Crayfish,
								< 0.34 => DetailKind.Bones,
								_ => null,
							},
							(_, _, true) => rng.NextDouble() switch
							{
								< 0.35 => DetailKind.Moss,
								< 0.40 => DetailKind.Feather,
								_ => null,
							},
							(_, _, false) => rng.NextDouble() switch
							{
								< 0.14 => DetailKind.Fan,
								< 0.26 => DetailKind.Feather,
								< 0.34 => DetailKind.Mat,
								_ => null,
							},
						};
						if (kind is { } k)
							details.Add(new Detail(k, at, angle, 0.75 + rng.NextDouble() * 0.6, rng.Next()));
					}
				}
			}
		}

		// crust and turf first, everything else on top of them
		return details.OrderBy(d => d.Kind switch
		{
			DetailKind.Crust or DetailKind.Turf => 0,
			_ => 1,
		}).ToArray();
	}
}
