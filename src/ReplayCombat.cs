/*
 * Turns a buffer of length-prefixed packets into lists of projectile shots, damage hits and
 * spotting events plus coverage counters, all returned as nested string-keyed dictionaries. Decode
 * makes one pass over the packets, tracking vehicle positions and which shots are still in flight,
 * and collects raw shots, direct hits, health-change hits and per-shot results. After the pass it
 * builds indexes keyed by ids and a 15 ms frame number. Those indexes drive four later steps in
 * order: dropping duplicated explosion hits, adding health damage not already covered, linking
 * each hit to a single shot, and applying result flags to the shots of the own id. Breaching a cap
 * or a truncated stream raises ReplayTimelineException, while malformed combat packets are counted
 * and skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Builds the combat timeline from a stream of packets, each a 12-byte header (length, type, float
/// timestamp) and a payload. Shots are linked to hits by shooter and time frame, and also by gun
/// and end point where these are known.
/// </summary>
internal static class ReplayCombat {
    /// <summary>
    /// Caps checked while decoding. MaxShots also bounds every count prefix that Count accepts, so
    /// one list packet cannot claim more entries than the whole shot cap.
    /// </summary>
    private const int MaxShots = 20000;
    private const int MaxHits = 20000;
    private const int MaxSpots = 5000;
    /// <summary>
    /// Width in seconds of a matching frame; shots and hits pair only when their times differ by at
    /// most this much. For example t = 1.0 lies in frame floor(1.0 / 0.015) = 66, and frames 65 to
    /// 67 are searched.
    /// </summary>
    private const double SameFrame = 0.015;
    /// <summary>
    /// Id is the 1-based creation order as text. Terminal means EndTime and End are set. Target 0
    /// means no target yet, and uint.MaxValue marks conflicting targets, which the output omits.
    /// </summary>
    private sealed class Shot {
        internal string Id;
        internal uint Shooter;
        internal uint Target;
        internal int NativeId;
        internal int Gun;
        internal int Shell;
        internal double T;
        internal double EndTime;
        internal double MaxDistance;
        internal double Damage;
        internal double[] Start;
        internal double[] Direction;
        internal double[] End;
        internal bool Terminal;
        internal bool Ground;
        internal bool Ricochet;
        internal bool HasDamage;
        internal bool HasResult;
        internal string Outcome = "unknown";
    }
    /// <summary>
    /// Gun -1 means any gun matches and a null Anchor disables the distance check; ShotId is set
    /// once the hit is linked to exactly one shot.
    /// </summary>
    private sealed class Hit {
        internal uint Attacker;
        internal uint Target;
        internal double T;
        internal int Damage;
        internal string Outcome;
        internal string Source;
        internal string ShotId;
        internal double[] Anchor;
        internal int Gun = -1;
    }
    /// <summary>
    /// One record from a result list, applied only to shots fired by the own id.
    /// </summary>
    private sealed class Result {
        internal double T;
        internal uint Target;
        internal uint Flags;
        internal int Gun;
    }
    /// <summary>
    /// Last known 2D point of a vehicle and the relative time it was read.
    /// </summary>
    private sealed class Position {
        internal double T;
        internal double[] Point;
    }
    /// <summary>
    /// Keys sit at even positions and are cast to string, each followed by its value; a repeated
    /// key keeps the last value.
    /// </summary>
    private static Dictionary<string, object> M(params object[] pairs) {
        Dictionary<string, object> d = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
        return d;
    }
    private static string Id(uint value) { return value.ToString(CultureInfo.InvariantCulture); }
    private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    /// <summary>
    /// F widens a single-precision float to double, so times and coordinates carry float precision.
    /// </summary>
    private static uint U(byte[] body, int p) { return BitConverter.ToUInt32(body, p); }
    private static int I(byte[] body, int p) { return BitConverter.ToInt32(body, p); }
    private static double F(byte[] body, int p) { return BitConverter.ToSingle(body, p); }
    /// <summary>
    /// Reads three floats at p and fails on NaN, infinity or any magnitude above 100000. Only the
    /// first and third components are kept, so later distances are measured in that horizontal
    /// plane; value stays null on failure.
    /// </summary>
    private static bool Vector(byte[] body, int p, out double[] value) {
        double x = F(body, p), y = F(body, p + 4), z = F(body, p + 8);
        value = null;
        if (!Finite(x) || !Finite(y) || !Finite(z) || Math.Abs(x) > 100000 || Math.Abs(y) > 100000 || Math.Abs(z) > 100000) return false;
        value = new double[] { x, z };
        return true;
    }
    /// <summary>
    /// Reads a count prefix and moves p past it: one byte, or when that byte is 255 the next three
    /// bytes as a little-endian number, e.g. FF 10 27 00 gives 10000. Returns false if the prefix
    /// runs past end or exceeds maximum, and callers then reject the packet.
    /// </summary>
    private static bool Count(byte[] body, ref int p, int end, int maximum, out int count) {
        count = 0;
        if (p >= end) return false;
        count = body[p++];
        if (count == 255) {
            if (end - p < 3) return false;
            count = body[p] | (body[p + 1] << 8) | (body[p + 2] << 16);
            p += 3;
        }
        return count <= maximum;
    }
    /// <summary>
    /// Every append to the direct hit list goes through here, so decoded impacts and both kinds of
    /// fallback hit share the MaxHits cap; going over throws rather than truncating.
    /// </summary>
    private static void AddHit(List<Hit> hits, Hit hit) {
        if (hits.Count >= MaxHits) throw new ReplayTimelineException("timeline-limit", "This recording contains too many combat events to display safely.");
        hits.Add(hit);
    }
    /// <summary>
    /// Uses the target's point only if it was recorded at or before t and at most 1.5 s earlier;
    /// otherwise null, which turns off the 35-unit filter in Candidates.
    /// </summary>
    private static double[] Anchor(Dictionary<uint, Position> positions, uint target, double t) {
        Position posdata;
        return positions.TryGetValue(target, out posdata) && t >= posdata.T && t - posdata.T <= 1.5 ? posdata.Point : null;
    }
    private static double Distance(double[] a, double[] b) {
        double x = a[0] - b[0], z = a[1] - b[1];
        return Math.Sqrt(x * x + z * z);
    }
    private static long Frame(double t) { return (long)Math.Floor(t / SameFrame); }
    /// <summary>
    /// Shots are stored with 0 as the second id, so shot keys hold only the shooter and frame.
    /// </summary>
    private static string FrameKey(uint first, uint second, long frame) {
        return Id(first) + ":" + Id(second) + ":" + frame.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Only terminal shots are indexed, and by the frame of EndTime rather than firing time, since
    /// hits are compared with the moment the projectile ended.
    /// </summary>
    private static void IndexShot(Dictionary<string, List<Shot>> index, Shot shot) {
        if (!shot.Terminal) return;
        string key = FrameKey(shot.Shooter, 0, Frame(shot.EndTime));
        List<Shot> bucket;
        if (!index.TryGetValue(key, out bucket)) index[key] = bucket = new List<Shot>();
        bucket.Add(shot);
    }
    private static void IndexHit(Dictionary<string, List<Hit>> index, Hit hit) {
        string key = FrameKey(hit.Attacker, hit.Target, Frame(hit.T));
        List<Hit> bucket;
        if (!index.TryGetValue(key, out bucket)) index[key] = bucket = new List<Hit>();
        bucket.Add(hit);
    }
    /// <summary>
    /// Neighbouring frames are searched because two times 0.015 s apart can straddle a boundary,
    /// e.g. 0.014 is frame 0 and 0.016 is frame 1. The exact time test then drops anything outside
    /// the window.
    /// </summary>
    private static List<Hit> MatchingHits(Dictionary<string, List<Hit>> index, uint attacker, uint target, double t) {
        List<Hit> matches = new List<Hit>();
        long frame = Frame(t);
        for (long candidate = frame - 1; candidate <= frame + 1; candidate++) {
            List<Hit> bucket;
            if (!index.TryGetValue(FrameKey(attacker, target, candidate), out bucket)) continue;
            // An oversized bucket aborts the whole decode rather than returning a partial match.
            if (bucket.Count > 64) throw new ReplayTimelineException("timeline-limit", "Too many simultaneous damage records could not be matched safely.");
            foreach (Hit hit in bucket) if (Math.Abs(hit.T - t) <= SameFrame) matches.Add(hit);
        }
        return matches;
    }
    /// <summary>
    /// Keeps terminal shots by this attacker whose end time is within SameFrame of t, whose gun
    /// equals gun unless gun is negative, and whose end lies within 35 units of anchor when one is
    /// given. Callers link only when exactly one remains.
    /// </summary>
    private static List<Shot> Candidates(Dictionary<string, List<Shot>> index, uint attacker, double t, int gun, double[] anchor) {
        List<Shot> matches = new List<Shot>();
        long frame = Frame(t);
        for (long candidate = frame - 1; candidate <= frame + 1; candidate++) {
            List<Shot> bucket;
            if (!index.TryGetValue(FrameKey(attacker, 0, candidate), out bucket)) continue;
            // An oversized bucket returns its first two shots unfiltered, so the caller sees two
            // candidates and counts the event as ambiguous instead of linking.
            if (bucket.Count > 64) return new List<Shot>(new Shot[] { bucket[0], bucket[1] });
            foreach (Shot shot in bucket)
                if (Math.Abs(shot.EndTime - t) <= SameFrame && (gun < 0 || shot.Gun == gun) && (anchor == null || Distance(shot.End, anchor) <= 35)) matches.Add(shot);
        }
        return matches;
    }
    /// <summary>
    /// Masks are tested in a fixed order: 0x0A yields "unknown" because bit 0x02 is tested first,
    /// and 0x28 yields "ricochet" because 0x08 is tested before the other masks.
    /// </summary>
    private static string ResultOutcome(uint flags) {
        if ((flags & 0x02) != 0) return "unknown";
        if ((flags & 0x08) != 0) return "ricochet";
        if ((flags & 0x02002010) != 0) return "damage";
        if ((flags & 0x0000DFE0) != 0) return "blocked";
        return "unknown";
    }

    /// <summary>
    /// start and endTime set the accepted time window; vehicles is the id set allowed as shooters,
    /// targets and hit witnesses; own names the shooter whose shots take result flags, and 0 skips
    /// that step.
    /// </summary>
    internal static Dictionary<string, object> Decode(byte[] body, double start, double endTime, HashSet<uint> vehicles, uint own) {
        double duration = endTime - start;
        // Ids announced by type-0 packets that are not vehicles. Type-8 packets from these ids
        // carry shots, results and spotting; from vehicle ids they carry hits on that vehicle;
        // from anything else they are ignored without a counter.
        HashSet<uint> witnesses = new HashSet<uint>();
        List<Shot> shots = new List<Shot>();
        // Maps the packet's native projectile id to its newest unfinished shot; a new shot with
        // the same native id replaces the entry.
        Dictionary<int, Shot> active = new Dictionary<int, Shot>();
        List<Hit> directHits = new List<Hit>(), healthHits = new List<Hit>();
        List<Result> results = new List<Result>();
        List<object> spots = new List<object>();
        Dictionary<uint, Position> positions = new Dictionary<uint, Position>();
        int tracerPackets = 0, terminalPackets = 0, impactPackets = 0, resultPackets = 0, spotPackets = 0;
        int rejectedCombat = 0, healthFallbacks = 0, duplicateImpacts = 0, ricochetClosures = 0, ambiguous = 0;
        int position = 0;
        while (position < body.Length) {
            // Truncation anywhere ends the decode, since no later packet boundary could be
            // trusted.
            if (body.Length - position < 12) throw new ReplayTimelineException("timeline-format", "The combat packet stream is incomplete.");
            uint n = U(body, position), packetType = U(body, position + 4);
            double relative = F(body, position + 8) - start;
            // Comparing as unsigned against the bytes left keeps next within the buffer and the
            // int cast in range.
            if (n > (uint)(body.Length - position - 12)) throw new ReplayTimelineException("timeline-format", "The combat packet stream is incomplete.");
            int packet = position + 12, next = packet + (int)n;
            // Packets with bad or out-of-window times are skipped whole, with 0.1 s of slack past
            // the end; the length is already checked, so the stream stays aligned.
            if (!Finite(relative) || relative < 0 || relative > duration + 0.1) { position = next; continue; }
            // Registration happens in stream order, so a type-8 packet that arrives before its
            // witness is announced is not decoded.
            if (packetType == 0 && n >= 6 && BitConverter.ToUInt16(body, packet + 4) == 2 && U(body, packet) != 0 && !vehicles.Contains(U(body, packet)))
                witnesses.Add(U(body, packet));
            // Type 10 and type 5 packets update the vehicle's point at their own offsets; a
            // four-byte type 4 packet forgets it so a stale point is not used as an anchor.
            if (n >= 4 && vehicles.Contains(U(body, packet))) {
                uint target = U(body, packet);
                if (packetType == 10 && n == 45 && U(body, packet + 4) == 0 && Vector(body, packet + 8, out double[] value))
                    positions[target] = new Position { T = relative, Point = value };
                else if (packetType == 5 && n >= 47 && U(body, packet + 6) == 0 && Vector(body, packet + 18, out value))
                    positions[target] = new Position { T = relative, Point = value };
                else if (packetType == 4 && n == 4) positions.Remove(target);
            }
            if (packetType == 8 && n >= 12) {
                uint witness = U(body, packet), subtype = U(body, packet + 4), bodyLen = U(body, packet + 8);
                int part = packet + 12, partLen = (int)n - 12;
                // A type-8 body must declare exactly the inner length that follows its 12-byte
                // prefix.
                if (bodyLen != (uint)partLen) {
                    rejectedCombat++;
                    position = next;
                    continue;
                }
                if (witnesses.Contains(witness)) {
                    if (subtype == 37 && partLen == 50) {
                        uint shooter = U(body, part);
                        double max = F(body, part + 44);
                        // Shooter at offset 0, native id at 4, continuation byte at 8 (0 or 1),
                        // origin at 16, direction at 28, range at 44; any failed check rejects the
                        // packet.
                        if (!vehicles.Contains(shooter) || body[part + 8] > 1 || !Vector(body, part + 16, out double[] origin) || !Vector(body, part + 28, out double[] direction) || !Finite(max) || max < 0 || max > 100000) rejectedCombat++;
                        else {
                            if (shots.Count >= MaxShots) throw new ReplayTimelineException("timeline-limit", "This recording contains too many projectiles to display safely.");
                            Shot shot = new Shot { Id = (shots.Count + 1).ToString(CultureInfo.InvariantCulture), Shooter = shooter, NativeId = I(body, part + 4), T = relative, Start = origin, Direction = direction, MaxDistance = max, Ricochet = body[part + 8] != 0, Shell = body[part + 11], Gun = body[part + 49] };
                            Shot replaced;
                            // A continuation with the same native id and shooter closes the
                            // earlier shot at the new origin as "ricochet", provided it is not
                            // earlier in time; the new shot then takes over the active slot.
                            if (shot.Ricochet && active.TryGetValue(shot.NativeId, out replaced) && replaced.Shooter == shooter && relative >= replaced.T) { replaced.Terminal = true; replaced.EndTime = relative; replaced.End = origin; replaced.Outcome = "ricochet"; ricochetClosures++; }
                            shots.Add(shot); active[shot.NativeId] = shot; tracerPackets++;
                        }
                    } else if (subtype == 28 && partLen == 16 || subtype == 67 && partLen >= 41) {
                        // Subtype 28 has its end point at offset 4. Subtype 67 has it at offset 12
                        // and a counted list of 4-byte entries from offset 40 that must end
                        // exactly at the packet end; it marks the shot Ground.
                        bool ok = true;
                        if (subtype == 67) {
                            int spotPart = part + 40, totalSpots;
                            ok = Count(body, ref spotPart, next, MaxShots, out totalSpots) && spotPart + totalSpots * 4L == next;
                        }
                        if (!Vector(body, part + (subtype == 28 ? 4 : 12), out double[] end) || !ok) ok = false;
                        Shot shot;
                        // A valid packet with no active shot, or one earlier than the firing, is
                        // dropped without any counter. Removing the shot from active stops a later
                        // terminal packet from moving its end.
                        if (ok && active.TryGetValue(I(body, part), out shot) && relative >= shot.T) { shot.Terminal = true; shot.EndTime = relative; shot.End = end; shot.Ground = subtype == 67; active.Remove(shot.NativeId); terminalPackets++; }
                        else if (!ok) rejectedCombat++;
                    } else if (subtype == 54) {
                        int fragment = part, total;
                        // Records are 9 bytes: target, flags, gun. The count must fill the packet
                        // exactly; non-vehicle targets are still stepped over but not kept.
                        if (!Count(body, ref fragment, next, MaxShots, out total) || fragment + total * 9L != next) rejectedCombat++;
                        else {
                            resultPackets++;
                            for (int i = 0; i < total; i++) {
                                if (vehicles.Contains(U(body, fragment))) results.Add(new Result { T = relative, Target = U(body, fragment), Flags = U(body, fragment + 4), Gun = body[fragment + 8] });
                                fragment += 9;
                            }
                            // Checked after the whole packet is added, so the total can pass
                            // MaxShots by up to one packet before this throws.
                            if (results.Count > MaxShots) throw new ReplayTimelineException("timeline-limit", "This recording contains too many shot results to display safely.");
                        }
                    } else if (subtype == 56) {
                        int fragment = part;
                        // Each entry starts with a tag byte: 0 is empty and 1 is followed by 15
                        // bytes. Any other tag, a short entry or leftover bytes rejects the
                        // packet, and none of its spots are kept.
                        bool ok = Count(body, ref fragment, next, MaxShots, out int count);
                        List<object> local = new List<object>();
                        for (int i = 0; ok && i < count; i++) {
                            if (fragment >= next) { ok = false; break; }
                            byte type = body[fragment++];
                            if (type == 0) continue;
                            if (type != 1 || next - fragment < 15) { ok = false; break; }
                            // A spot needs a zero first byte, a vehicle id at offset 1 and a
                            // nonzero 16-bit value at offset 13.
                            if (body[fragment] == 0 && vehicles.Contains(U(body, fragment + 1)) && BitConverter.ToUInt16(body, fragment + 13) > 0) local.Add(new Dictionary<string, object> { { "t", relative }, { "targetId", Id(U(body, fragment + 1)) } });
                            fragment += 15;
                        }
                        if (!ok || fragment != next) rejectedCombat++; else { spotPackets++; if (spots.Count + local.Count > MaxSpots) throw new ReplayTimelineException("timeline-limit", "This recording contains too many spotting events to display safely."); spots.AddRange(local); }
                    }
                } else if (vehicles.Contains(witness)) {
                    // Shooter at part, then a count at part+4 of 16-byte entries (at most 128),
                    // then a 13-byte tail. With 2 entries the tail starts at part+37 and the inner
                    // length must be 50.
                    if (subtype == 10 && partLen >= 18) {
                        int fragment = part + 4, total;
                        if (!Count(body, ref fragment, next, 128, out total) || fragment + total * 16L + 13L != next) rejectedCombat++;
                        else {
                            int tail = fragment + total * 16;
                            int damage = I(body, tail + 2);
                            uint shooter = U(body, part);
                            // A zero-damage impact is "blocked", while a zero-damage explosion
                            // below stays "unknown".
                            if (!vehicles.Contains(shooter) || damage < 0 || damage > 100000 || body[tail + 7] > 1) rejectedCombat++;
                            else { impactPackets++; AddHit(directHits, new Hit { T = relative, Target = witness, Attacker = shooter, Damage = damage, Outcome = damage > 0 ? "damage" : "blocked", Source = "impact", Gun = body[tail + 12], Anchor = Anchor(positions, witness, relative) }); }
                        }
                    } else if (subtype == 7 && partLen == 23) {
                        // Explosions carry their own point, used as anchor instead of a tracked
                        // position.
                        uint shooter = U(body, part);
                        int damage = I(body, part + 17);
                        if (!vehicles.Contains(shooter) || damage < 0 || damage > 100000 || !Vector(body, part + 4, out double[] anchor)) rejectedCombat++;
                        else { impactPackets++; AddHit(directHits, new Hit { T = relative, Target = witness, Attacker = shooter, Damage = damage, Outcome = damage > 0 ? "damage" : "unknown", Source = "explosion", Gun = body[part + 22], Anchor = anchor }); }
                    } else if (subtype == 4 && partLen == 10 && body[part + 8] == 0) {
                        // Only a drop from a positive initial value counts, with damage clamped at
                        // zero health: 500 falling to -20 gives 500, not 520. These hits keep Gun
                        // -1.
                        int current = BitConverter.ToInt16(body, part), initial = BitConverter.ToInt16(body, part + 2);
                        uint inflictor = U(body, part + 4);
                        if (initial > 0 && current < initial && vehicles.Contains(inflictor)) {
                            if (healthHits.Count >= MaxHits) throw new ReplayTimelineException("timeline-limit", "This recording contains too many damage events to display safely.");
                            healthHits.Add(new Hit { T = relative, Target = witness, Attacker = inflictor, Damage = initial - Math.Max(0, current), Outcome = "damage", Source = "health", Anchor = Anchor(positions, witness, relative) });
                        }
                    }
                }
            }
            position = next;
        }
        Dictionary<string, List<Shot>> shotIndex = new Dictionary<string, List<Shot>>();
        foreach (Shot shot in shots) IndexShot(shotIndex, shot);
        Dictionary<string, List<Hit>> healthIndex = new Dictionary<string, List<Hit>>();
        foreach (Hit hit in healthHits) IndexHit(healthIndex, hit);
        Dictionary<string, List<Hit>> damageIndex = new Dictionary<string, List<Hit>>();
        foreach (Hit hit in directHits) if (hit.Damage > 0) IndexHit(damageIndex, hit);
        // Damage counted twice is removed here. For each damaging impact that has exactly one
        // health record of equal damage in its window and exactly two damaging direct hits there,
        // the impact itself and one other, an explosion with the same damage is dropped. Example:
        // impact 120, explosion 120, health 120 leaves only the impact.
        HashSet<Hit> duplicate = new HashSet<Hit>();
        foreach (Hit h in directHits) if (h.Source == "impact" && h.Damage > 0) {
            List<Hit> exact = MatchingHits(healthIndex, h.Attacker, h.Target, h.T);
            if (exact.Count == 1 && exact[0].Damage == h.Damage) {
                List<Hit> explosions = MatchingHits(damageIndex, h.Attacker, h.Target, h.T);
                if (explosions.Count == 2) foreach (Hit explosion in explosions)
                    if (explosion.Source == "explosion" && explosion.Damage == h.Damage && duplicate.Add(explosion)) duplicateImpacts++;
            }
        }
        // Duplicates go before the coverage index is built so they cannot absorb health damage.
        if (duplicate.Count > 0) directHits.RemoveAll(delegate (Hit hit) { return duplicate.Contains(hit); });
        Dictionary<string, List<Hit>> allIndex = new Dictionary<string, List<Hit>>();
        Dictionary<Hit, int> remaining = new Dictionary<Hit, int>();
        // remaining holds each direct hit's damage not yet claimed by a health record.
        foreach (Hit h in directHits) if (h.Damage > 0) { IndexHit(allIndex, h); remaining[h] = h.Damage; }
        // A health record first uses up matching direct hits in list order and keeps only what is
        // left. Impact 200 then health 300 keeps a health hit of 100; a second health 50 in that
        // window finds the impact spent and keeps all 50. Added health hits are not indexed here,
        // so they never cover later ones.
        foreach (Hit h in healthHits) {
            int uncovered = h.Damage;
            foreach (Hit existing in MatchingHits(allIndex, h.Attacker, h.Target, h.T)) {
                int reduction = Math.Min(uncovered, remaining[existing]);
                remaining[existing] -= reduction; uncovered -= reduction; if (uncovered == 0) break;
            }
            if (uncovered > 0) { h.Damage = uncovered; AddHit(directHits, h); healthFallbacks++; }
        }
        // Sorted by time, then damage; hits appended by the result step below come after these.
        directHits.Sort(delegate (Hit a, Hit b) { int c = a.T.CompareTo(b.T); return c == 0 ? a.Damage.CompareTo(b.Damage) : c; });
        foreach (Hit h in directHits) {
            // Health hits fit any gun, and hits without an anchor skip the distance check; zero or
            // several candidates leave the hit unlinked.
            List<Shot> matches = Candidates(shotIndex, h.Attacker, h.T, h.Gun, h.Anchor);
            if (matches.Count != 1) { if (matches.Count > 1) ambiguous++; continue; }
            Shot shot = matches[0];
            h.ShotId = shot.Id;
            // Damage from several hits adds up on one shot; a blocked hit marks the shot only
            // while no damage is linked.
            if (h.Damage > 0) { shot.Outcome = "damage"; shot.Damage += h.Damage; shot.HasDamage = true; }
            else if (!shot.HasDamage && h.Outcome == "blocked") shot.Outcome = "blocked";
            // The first target sticks; a different one later sets uint.MaxValue for good.
            if (shot.Target == 0) shot.Target = h.Target; else if (shot.Target != h.Target) shot.Target = uint.MaxValue;
        }
        Dictionary<string, List<Hit>> finalHitIndex = new Dictionary<string, List<Hit>>();
        foreach (Hit hit in directHits) IndexHit(finalHitIndex, hit);
        foreach (Result r in results) {
            // With own at 0 the loop ends at once and no result is applied.
            if (own == 0) break;
            // Results match own shots by end time and gun only, without an anchor.
            List<Shot> matches = Candidates(shotIndex, own, r.T, r.Gun, null);
            if (matches.Count != 1) { if (matches.Count > 1) ambiguous++; continue; }
            Shot shot = matches[0];
            shot.HasResult = true;
            string kind = ResultOutcome(r.Flags);
            if (kind != "unknown") {
                // A result replaces "unknown" or "ricochet" but never an outcome of damage or
                // blocked already set by hits.
                if (!shot.HasDamage && shot.Outcome != "blocked") shot.Outcome = kind;
                if (shot.Target == 0) shot.Target = r.Target; else if (shot.Target != r.Target) shot.Target = uint.MaxValue;
                bool impactMatched = false;
                // If own already has hits on this target in the window, no new hit is made; a
                // ricochet result relabels the zero-damage ones.
                foreach (Hit impact in MatchingHits(finalHitIndex, own, r.Target, r.T)) { impactMatched = true; if (kind == "ricochet" && impact.Damage == 0) impact.Outcome = "ricochet"; }
                // Otherwise a ricochet or blocked result adds a zero-damage hit already linked to
                // the shot and indexes it, so a later result in the same window finds it; a damage
                // result adds nothing.
                if (!impactMatched && (kind == "ricochet" || kind == "blocked")) {
                    Hit fallback = new Hit { T = r.T, Target = r.Target, Attacker = own, Damage = 0, Outcome = kind, Source = "shot-result", Gun = r.Gun, ShotId = shot.Id };
                    AddHit(directHits, fallback);
                    IndexHit(finalHitIndex, fallback);
                }
                // Ricochet also overrides blocked here while no damage is linked.
                if (kind == "ricochet" && !shot.HasDamage) shot.Outcome = "ricochet";
            }
        }
        List<object> shotOut = new List<object>(), hitOut = new List<object>();
        int incomplete = 0, unknownOutcomes = 0, unlinked = 0;
        foreach (Shot shot in shots) {
            // Final defaults: an unresolved continuation becomes "ricochet", and an unresolved
            // shot that ended with subtype 67 and shell 0, 2 or 4 becomes "miss".
            if (shot.Outcome == "unknown" && shot.Ricochet) shot.Outcome = "ricochet";
            if (shot.Outcome == "unknown" && shot.Ground && (shot.Shell == 0 || shot.Shell == 2 || shot.Shell == 4)) shot.Outcome = "miss";
            if (!shot.Terminal) incomplete++; if (shot.Outcome == "unknown") unknownOutcomes++;
            // Unterminated shots output a null end and no impactTime.
            Dictionary<string, object> output = M("id", shot.Id, "shooterId", Id(shot.Shooter), "t", shot.T, "start", shot.Start, "end", shot.End, "direction", shot.Direction, "maxDistance", shot.MaxDistance, "outcome", shot.Outcome);
            if (shot.Terminal) output["impactTime"] = shot.EndTime;
            if (shot.Target != 0 && shot.Target != uint.MaxValue) output["targetId"] = Id(shot.Target);
            if (shot.HasDamage) output["damage"] = shot.Damage;
            shotOut.Add(output);
        }
        foreach (Hit h in directHits) {
            Dictionary<string, object> output = M("t", h.T, "attackerId", Id(h.Attacker), "targetId", Id(h.Target), "damage", h.Damage, "outcome", h.Outcome, "reason", 0, "source", h.Source);
            // reason is always 0; hits without a shot count as unmatched.
            if (h.ShotId != null) output["shotId"] = h.ShotId; else unlinked++;
            hitOut.Add(output);
        }
        // Coverage gathers every counter from the decode and linking steps with a fixed
        // explanatory label.
        return M("shots", shotOut, "hits", hitOut, "spots", spots, "coverage", M("tracerPackets", tracerPackets, "terminalPackets", terminalPackets, "impactPackets", impactPackets, "shotResultPackets", resultPackets, "spotFeedbackPackets", spotPackets, "spottingAvailable", spotPackets > 0, "unterminatedShots", incomplete, "unknownOutcomes", unknownOutcomes, "unmatchedHits", unlinked, "ambiguousMatches", ambiguous, "healthFallbacks", healthFallbacks, "duplicateCosmeticImpacts", duplicateImpacts, "ricochetContinuationClosures", ricochetClosures, "rejectedCombatPackets", rejectedCombat, "label", "Only recorded projectile, impact and confirmed personal spotting evidence is shown. Unknown outcomes stay neutral; distant or ambiguous events may have no line."));
    }
}

/// <summary>
/// Code holds "timeline-format" for truncated streams or "timeline-limit" for exceeded caps; the
/// message is user-facing text.
/// </summary>
internal sealed class ReplayTimelineException : Exception {
    internal readonly string Code;
    internal ReplayTimelineException(string code, string message) : base(message) { Code = code; }
}
