using System;
using System.Collections.Generic;

using UnityEngine;

namespace ExpressTrainToHell;

internal static class Track
{
    internal static (Vector3 origin, Vector3 target)? Choose(bool found)
    {
        var points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null || points.Count < 2) return null;
        var rooms = new List<Vector3>();
        foreach (var p in points)
            if (p && (!Usable(p) || p.inStartRoom)) rooms.Add(p.transform.position);
        foreach (var e in UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            if (e) rooms.Add(e.transform.position);

        var runs = new List<(Vector3 origin, Vector3 target, float len, int rooms)>();
        // Sampling is bounded both in attempts and in candidates, even when most tries fail.
        for (int i = 0; i < 800 && runs.Count < 60; i++)
        {
            var start = points[UnityEngine.Random.Range(0, points.Count)];
            if (!Usable(start) || start.ConnectedPoints == null || start.ConnectedPoints.Count == 0) continue;
            var next = start.ConnectedPoints[UnityEngine.Random.Range(0, start.ConnectedPoints.Count)];
            if (!Usable(next)) continue;
            var run = Straight(start, next);
            if (!run.HasValue || run.Value.len < 10f) continue;
            bool occupied = false;
            foreach (var r in rooms)
                if (Gap(r, run.Value.origin, run.Value.target) < 6f) { occupied = true; break; }
            if (!occupied) runs.Add(run.Value);
        }

        var keep = Keep();
        var clean = runs.FindAll(r => !Across(keep, r.origin, r.target - r.origin, 0f, r.len, out _, out _));
        // Runs crossing kept areas are only a fallback, used when every run crosses one.
        if (clean.Count > 0) runs = clean;

        // Runs through two or more rooms are taken whenever there are any.
        var longRuns = runs.FindAll(r => r.rooms >= 2);
        if (longRuns.Count > 0) runs = longRuns;

        // Runs along the same stretch count once, as the longest of them.
        var unique = new List<(Vector3 origin, Vector3 target, float len, int rooms)>();
        foreach (var r in runs)
        {
            var i = unique.FindIndex(o => Same(o, r));
            if (i < 0) unique.Add(r);
            else if (r.len > unique[i].len) unique[i] = r;
        }
        runs = unique;

        if (runs.Count == 0) return null;

        if (!found)
        {
            // The first run no player is within 14 m of wins; failing that,
            // the run farthest from every player.
            var pick = runs[0];
            var bestGap = -1f;
            foreach (var c in runs)
            {
                // With no active players this stays at MaxValue, so the first run is returned.
                var closest = float.MaxValue;
                if (GameDirector.instance)
                    foreach (var p in GameDirector.instance.PlayerList)
                        if (p && !p.isDisabled)
                            closest = Mathf.Min(closest, Gap(p.transform.position, c.origin, c.target));
                if (closest > 14f) return (c.origin, c.target);
                if (closest > bestGap)
                {
                    bestGap = closest;
                    pick = c;
                }
            }
            return (pick.origin, pick.target);
        }

        var near = new float[runs.Count];
        float weightSum = 0f;
        for (int i = 0; i < runs.Count; i++)
        {
            float d = float.MaxValue;
            if (GameDirector.instance)
                foreach (var p in GameDirector.instance.PlayerList)
                    if (p && !p.isDisabled)
                        d = Mathf.Min(d, Gap(p.transform.position, runs[i].origin, runs[i].target));

            // Every run weighs at least 1; a player within 25 m adds up to the
            // configured bias on top.
            near[i] = 1f + Mathf.Max(0f, Plugin.NearPlayerBias.Value)
                * Mathf.Clamp01(1f - d / 25f);
            weightSum += near[i];
        }

        float roll = UnityEngine.Random.value * weightSum;
        for (int i = 0; i < runs.Count; i++)
        {
            roll -= near[i];
            if (roll <= 0f) return (runs[i].origin, runs[i].target);
        }
        // Reached only if rounding leaves the roll just above zero.
        return (runs[runs.Count - 1].origin, runs[runs.Count - 1].target);
    }

    // Two runs along the same line at the same height that overlap by more
    // than half of the shorter one.
    private static bool Same(
        (Vector3 origin, Vector3 target, float len, int rooms) x,
        (Vector3 origin, Vector3 target, float len, int rooms) y)
    {
        var dx = Flat(x.target - x.origin).normalized;
        var dy = Flat(y.target - y.origin).normalized;
        // Abs lets a run and its reverse count as the same line.
        if (Mathf.Abs(Vector3.Dot(dx, dy)) < 0.99f) return false;
        if (Mathf.Abs(x.origin.y - y.origin.y) > 1f) return false;

        var side = Flat(y.origin - x.origin);
        if ((side - dx * Vector3.Dot(side, dx)).magnitude > 1.5f) return false;

        float a = Vector3.Dot(side, dx), b = Vector3.Dot(Flat(y.target - x.origin), dx);
        // a and b are y's ends measured along x from x.origin; this is the overlap of [0, x.len]
        // with them. With x.len 20 and y from 12 to 30, the overlap is 8, not over half of 18, so
        // the runs differ.
        return Mathf.Min(x.len, Mathf.Max(a, b)) - Mathf.Max(0f, Mathf.Min(a, b)) > 0.5f * Mathf.Min(x.len, y.len);
    }

    // A path point that is neither in the truck nor in a truck room.
    private static bool Usable(LevelPoint p) =>
        p && !p.Truck && (!p.Room || !p.Room.Truck);

    // Truck and extraction rooms, extraction points and the truck healer:
    // the places a train must not cross.
    internal static List<Bounds> Keep()
    {
        var keep = new List<Bounds>();
        foreach (var r in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            if (r && (r.Truck || r.Extraction))
                foreach (var c in r.GetComponentsInChildren<Collider>(true))
                {
                    var b = c.bounds;
                    // Expand grows the size, so each side moves out 1.5 m horizontally and 1 m
                    // vertically.
                    b.Expand(new Vector3(3f, 2f, 3f));
                    keep.Add(b);
                }
        foreach (var e in UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            if (e) keep.Add(new Bounds(e.transform.position + Vector3.up * 1.5f, new Vector3(12f, 7f, 12f)));
        if (TruckHealer.instance) keep.Add(new Bounds(TruckHealer.instance.transform.position, new Vector3(16f, 10f, 16f)));
        return keep;
    }

    // Whether the stretch from 'from' to 'to' along dir from a crosses any of
    // the boxes, with the first and last distance where it does.
    internal static bool Across(List<Bounds> boxes, Vector3 a, Vector3 dir, float from, float to, out float first, out float last)
    {
        first = float.MaxValue;
        last = float.MinValue;
        // The stretch is measured horizontally, matching the flat run length passed as 'to'.
        dir.y = 0f;
        dir.Normalize();

        foreach (var box in boxes)
            foreach (float height in new[] { 0.3f, 1.4f, 2.6f })
            {
                var o = a + Vector3.up * height;
                if (box.IntersectRay(new Ray(o - dir * 5000f, dir), out var d1) &&
                    box.IntersectRay(new Ray(o + dir * 5000f, -dir), out var d2))
                {
                    // Each box is hit by one ray from 5000 m behind and one from 5000 m ahead, so
                    // neither starts inside a box and t1, t2 are its entry and exit along dir from
                    // a. For a box spanning 10 to 14 m, d1 is 5010 and d2 is 4986, giving t1 = 10
                    // and t2 = 14.
                    float t1 = d1 - 5000f, t2 = 5000f - d2;
                    // Only boxes wholly before 'from' or past 'to' are skipped. An overlapping box
                    // records its full extent, so first can fall below 'from' and last can exceed
                    // 'to'.
                    if (t2 < from || t1 > to) continue;
                    first = Mathf.Min(first, t1);
                    last = Mathf.Max(last, t2);
                }
            }

        return first < float.MaxValue;
    }

    private static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

    private static float Gap(Vector3 p, Vector3 a, Vector3 b)
    {
        var d = b - a;
        // The divisor floor keeps a zero-length segment from dividing by zero; t is clamped so the
        // gap is to the segment, not the infinite line.
        float t = Mathf.Clamp01(Vector3.Dot(p - a, d) / Mathf.Max(0.0001f, d.sqrMagnitude));
        return Vector3.Distance(p, a + d * t);
    }

    // A straight, level run from 'p' through 'q' and on along the path
    // points, or null for a turn or a rise.
    private static (Vector3 origin, Vector3 target, float len, int rooms)? Straight(LevelPoint p, LevelPoint q)
    {
        var d = Flat(q.transform.position - p.transform.position);
        if (d.magnitude < 0.5f || Mathf.Abs(q.transform.position.y - p.transform.position.y) > 0.5f) return null;
        d.Normalize();

        // Levels are grids: a run close to an axis is snapped onto it.
        var axis = Mathf.Abs(d.x) > Mathf.Abs(d.z) ? new Vector3(Mathf.Sign(d.x), 0, 0) : new Vector3(0, 0, Mathf.Sign(d.z));
        if (Vector3.Angle(d, axis) > 6f) return null;
        d = axis;

        var origin = p.transform.position;
        float Off(LevelPoint z)
        {
            var o = Flat(z.transform.position - origin);
            return (o - d * Vector3.Dot(o, d)).magnitude;
        }
        // Offsets are measured from the line through the origin, not from the last point, so small
        // sideways steps cannot add up.
        if (Off(q) > 0.6f) return null;

        var ln = new HashSet<LevelPoint> { p, q };
        var last = q;
        for (int i = 0; i < 40; i++)
        {
            LevelPoint step = null;
            float push = float.MaxValue;
            if (last.ConnectedPoints == null) break;
            foreach (var n in last.ConnectedPoints)
            {
                if (!Usable(n) || ln.Contains(n)) continue;
                var v = n.transform.position - last.transform.position;
                if (Mathf.Abs(v.y) > 0.5f) continue;
                float fwd = Vector3.Dot(Flat(v), d);
                if (fwd < 0.3f || Off(n) > 0.6f) continue;
                // Each step takes the nearest forward neighbour at least 0.3 m ahead; the set
                // stops the walk from revisiting a point.
                if (fwd < push) { push = fwd; step = n; }
            }
            if (step == null) break;
            ln.Add(step);
            last = step;
        }

        var from = origin;
        var to = last.transform.position;

        // The floor must lie within 1.4 m below the origin, or the run is dropped.
        if (!Physics.Raycast(from + Vector3.up * 0.6f, Vector3.down, out var ground, 2f, ~0, QueryTriggerInteraction.Ignore))
            return null;
        float floor = ground.point.y;
        from.y = floor;
        to.y = floor;

        float len = Vector3.Dot(Flat(to - from), d);
        if (len < 3f) return null;
        to = from + d * len;

        // Anything solid in the run, other than a booth, rules it out.
        var right = Vector3.Cross(Vector3.up, d);
        foreach (float side in new[] { -0.45f, 0f, 0.45f })
            foreach (float height in new[] { 0.5f, 1.4f })
                foreach (var hit in Physics.RaycastAll(from + right * side + Vector3.up * height, d, len, ~0, QueryTriggerInteraction.Ignore))
                    if (Booth.Solid(hit.collider) && !hit.collider.GetComponentInParent<Booth>())
                        return null;

        // Both ends are carried out past the corridor.
        var a = Out(from, -d);
        var b = Out(to, d);

        // The drive is capped at 70 metres.
        float drive = Vector3.Distance(a, b);
        if (drive > 70f)
        {
            // Only the far end is pulled in; the start stays put.
            b = a + d * 70f;
            drive = 70f;
        }

        // How many rooms, or their modules, the run's points lie in.
        var mods = new HashSet<UnityEngine.Object>();
        foreach (var n in ln)
            if (n && n.Room)
                mods.Add(n.Room.Module ? n.Room.Module : n.Room);

        return (a, b, drive, mods.Count);
    }

    // A point up to 25 metres past 'from' along dir, or short of the first
    // solid thing in the way.
    private static Vector3 Out(Vector3 from, Vector3 dir)
    {
        var o = from + Vector3.up * 1.2f;
        float reach = 25f;
        // Players and items are passed through: the wall behind them ends the run.
        foreach (var hit in Physics.RaycastAll(o, dir, reach, ~0, QueryTriggerInteraction.Ignore))
            if (Booth.Solid(hit.collider) && hit.distance < reach)
                reach = hit.distance;
        return from + dir * reach;
    }
}
