using EltaRen.Core;
using Rage;
using System;

namespace EltaRen.Integration
{
    /// <summary>
    /// Spawns the vanilla <c>prop_notepad_01</c> model in the player's right hand while a
    /// citation is "in hand" (issued but not yet physically handed over), then plays a
    /// "give" animation toward the subject on <see cref="TryHandOver"/> and despawns.
    ///
    /// <para>
    /// Lifecycle:
    /// <list type="bullet">
    ///   <item>Spawn — attaches the notepad to the right-hand bone with a fixed offset and
    ///         rotation, remembering who the document was printed for.</item>
    ///   <item>Despawn — if a citation is generated while one's already in hand, the old
    ///         one despawns first.</item>
    ///   <item>TryHandOver — finds the recorded subject (or else the nearest ped) within 3m
    ///         of the player, plays the give animation and deletes the prop. If no ped is
    ///         nearby the prop stays in hand.</item>
    /// </list>
    /// </para>
    ///
    /// <para>
    /// Threading: prop creation + bone attach run on a GameFiber because object creation
    /// and <c>AttachTo</c> both have to run on the game thread. Wrapping every entry point
    /// in a fiber keeps this safe regardless of which thread the caller is on.
    /// </para>
    /// </summary>
    internal static class CitationProp
    {
        private const string PropModel = "prop_notepad_01";

        // Tuned by eyeball. Right-hand offset positions the notepad just past the fingers;
        // the rotation tips the notepad so the blank face points up-ish at the camera.
        private static readonly Vector3 AttachOffset = new Vector3(0.12f, 0.022f, 0.05f);
        private static readonly Rotator AttachRotation = new Rotator(-90f, 0f, 0f);

        private const float HandOffRadius = 3f;

        private static Rage.Object _prop;

        // Identity key of the subject the document was printed FOR. Set by Spawn() and
        // consumed by TryHandOver() to pick the right person to hand it to. Cleared on
        // every Despawn so a stale key from a previous print can't redirect a future
        // hand-over to the wrong NPC.
        private static string _targetIdentityKey;

        // The document type being printed — "Citation", "Warrant", etc. The hand-over
        // routine reads this to pick the activity-log wording.
        private static string _documentKind = "Citation";

        // Guards the prop, target key and document kind against concurrent fibers.
        private static readonly object _lock = new object();

        /// <summary>True while a citation prop is currently in the player's hand.</summary>
        public static bool HasActiveProp
        {
            get
            {
                lock (_lock)
                {
                    return _prop != null && _prop.Exists();
                }
            }
        }

        /// <summary>
        /// Spawn the prop in the player's right hand. Caller can pass the suspect's
        /// identity key so TryHandOver knows which NPC to hand it to. Despawns
        /// any prop already in hand first so back-to-back prints don't stack notepads.
        /// Wraps a GameFiber so the native calls are guaranteed to run on the game
        /// thread even when the caller is a background thread.
        /// </summary>
        public static void Spawn(string targetIdentityKey, string documentKind = "Citation")
        {
            GameFiber.StartNew(() =>
            {
                try
                {
                    SpawnOnGameFiber(targetIdentityKey, documentKind);
                }
                catch (Exception ex)
                {
                    Log.Error("CitationProp.Spawn (fiber) failed.", ex);
                }
            }, "EltaRen Spawn Citation Prop");
        }

        private static void SpawnOnGameFiber(string targetIdentityKey, string documentKind)
        {
            // Runs before the player check so a failed spawn still leaves no old notepad in hand
            // and no stale target key.
            DespawnInternal();

            Ped player = Game.LocalPlayer?.Character;
            if (player == null || !player.Exists())
            {
                Log.Warn("CitationProp.Spawn: player ped invalid.");
                return;
            }

            Model m = new Model(PropModel);
            if (!m.IsValid)
            {
                Log.Warn("CitationProp.Spawn: model '" + PropModel + "' is invalid.");
                return;
            }
            // Blocks this fiber until the model streams in; that is why Spawn never calls this
            // directly from the caller's thread.
            m.LoadAndWait();

            // Created at the player's position only as a starting point; the attach below moves it
            // onto the hand bone.
            Rage.Object obj = new Rage.Object(m, player.Position);
            if (!obj.Exists())
            {
                Log.Warn("CitationProp.Spawn: failed to create object.");
                return;
            }

            int boneIndex = player.GetBoneIndex(PedBoneId.RightHand);
            obj.AttachTo(player, boneIndex, AttachOffset, AttachRotation);

            lock (_lock)
            {
                // State is published only after the attach succeeded, so HasActiveProp never
                // reports a prop that failed to attach.
                _prop = obj;
                _targetIdentityKey = targetIdentityKey;
                // Null or whitespace kind falls back to "Citation", so the hand-over always has a
                // kind to test against "Warrant".
                _documentKind = string.IsNullOrWhiteSpace(documentKind) ? "Citation" : documentKind;
            }

            Log.Info("CitationProp: spawned + attached to right hand, kind='" + documentKind + "', target='" + targetIdentityKey + "'.");
        }

        /// <summary>
        /// Turn the player toward the subject, "give" them the notepad, and despawn the
        /// prop.
        /// <para>
        /// Flow: prefer the specific person the document was printed for, so the hand-over
        /// goes to the right subject instead of whichever NPC happens to be nearest. The
        /// player is rotated to face the target, a vanilla <c>mp_common</c> "give"
        /// animation plays, and the prop is deleted at the hand-extend frame. Without a
        /// ped in reach nothing happens and the prop stays in hand.
        /// </para>
        /// </summary>
        public static void TryHandOver()
        {
            // Cheap early exit on the caller's thread; the fiber re-checks under the lock because
            // the prop can vanish before it runs.
            if (!HasActiveProp) return;

            GameFiber.StartNew(() =>
            {
                try
                {
                    TryHandOverOnGameFiber();
                }
                catch (Exception ex)
                {
                    Log.Error("CitationProp.TryHandOver (fiber) failed.", ex);
                }
            }, "EltaRen Hand Over Citation");
        }

        private static void TryHandOverOnGameFiber()
        {
            string targetKey;
            string kind;
            lock (_lock)
            {
                // The key and kind are copied out under the lock so a concurrent Spawn or Despawn
                // cannot change them mid hand-over.
                if (_prop == null || !_prop.Exists()) return;
                targetKey = _targetIdentityKey;
                kind = _documentKind;
            }

            // Case-insensitive, so "warrant" and "WARRANT" both select the warrant wording in the
            // activity log.
            bool isWarrant = string.Equals(kind, "Warrant", StringComparison.OrdinalIgnoreCase);

            Ped player = Game.LocalPlayer?.Character;
            if (player == null || !player.Exists())
            {
                return;
            }

            // Null means neither the recorded subject nor any other ped is within HandOffRadius;
            // the prop stays in hand.
            Ped nearest = FindHandOverTarget(player, targetKey);
            if (nearest == null)
            {
                return;
            }

            // Captured before the animation so the logged distance is where the subject stood when
            // the hand-over began.
            float dist = player.DistanceTo(nearest.Position);
            Log.Info("CitationProp: handing over to ped @ " + dist.ToString("F1") + "m (target='" + (targetKey ?? "(fallback)") + "').");

            try
            {
                Vector3 delta = nearest.Position - player.Position;
                // Game heading is measured from +Y, so atan2(-x, y) is used; a target straight
                // east (x=1, y=0) gives -90, turned into 270 below.
                float heading = (float)(Math.Atan2(-delta.X, delta.Y) * 180.0 / Math.PI);
                // Atan2 gives -180..180 degrees; this maps it into 0..360.
                if (heading < 0f) heading += 360f;
                try { player.Heading = heading; } catch { /* best-effort */ }

                // mp_common ships a "give/take paper" pair — `givetake1_a` is the
                // player-side give animation. Flag 48 = 16 (upper body only) + 32
                // (secondary task).
                AnimationDictionary dict = new AnimationDictionary("mp_common");
                // Blocks until the animation dictionary is loaded; PlayAnimation before that would
                // have nothing to play.
                dict.LoadAndWait();
                player.Tasks.PlayAnimation(dict, "givetake1_a", 1.0f,
                    (AnimationFlags)(16 | 32));

                // 1100ms hits roughly the hand-extend frame on the player side.
                GameFiber.Sleep(1100);

                // Despawn at the moment of "give", then a short settle so the pose can
                // finish on the empty hand.
                DespawnInternal();
                // Keeps the fiber alive until the pose finishes before the tasks are cleared
                // below.
                GameFiber.Sleep(800);
            }
            catch (Exception ex)
            {
                // Any failure in turning or animating still removes the prop, so the notepad is
                // never left stuck after a failed give.
                Log.Warn("CitationProp: animation failed (" + ex.Message + ") — falling back to instant despawn.");
                // DespawnInternal also nulls the target key, which is why it was copied into
                // targetKey earlier.
                DespawnInternal();
            }

            // Tear down the player's tasks (the give animation we just played) so their
            // hand isn't stuck holding the empty give pose.
            try { player.Tasks.ClearSecondary(); } catch { /* best-effort */ }
            // Clears the primary task queue as well, not just the secondary slot the give
            // animation used.
            try { player.Tasks.Clear(); } catch { /* best-effort */ }
            Log.Info("CitationProp: hand-off complete.");

            // Log the hand-over so the MDT has a record that the citation / warrant
            // reached the subject. Falls back to a generic "to nearest subject" subtitle
            // when no target key was recorded.
            string verb = isWarrant ? "Warrant served" : "Citation handed over";
            // A null or empty key means the ped was picked by the nearest-ped fallback, so the
            // subtitle names no specific subject.
            string subtitle = !string.IsNullOrEmpty(targetKey)
                ? string.Format("To {0} subject ({1}m)", isWarrant ? "wanted" : "cited", Math.Round(dist, 1))
                : string.Format("To nearest subject ({0}m)", Math.Round(dist, 1));
            // Logged even on the animation-failure path, since the prop was still consumed.
            Activity.ActivityLog.Log(
                "citation_handoff",
                verb,
                subtitle,
                targetKey,
                null);
        }

        /// <summary>
        /// Resolves which ped to animate towards. Strategy:
        /// <list type="number">
        ///   <item>If we recorded a target identity key (from the print), try the live
        ///         LivePedTracker mapping first. If the recorded person still exists and
        ///         is within <see cref="HandOffRadius"/>, that's our target.</item>
        ///   <item>Otherwise fall back to the nearest existing ped found by
        ///         World.GetEntities within the same radius.</item>
        /// </list>
        /// </summary>
        private static Ped FindHandOverTarget(Ped player, string targetKey)
        {
            // 1) Targeted: the exact reported person, if they still exist and are in reach.
            if (!string.IsNullOrEmpty(targetKey))
            {
                // Distance is checked here as well, so a recorded subject who walked away falls
                // through to the nearest ped.
                Ped tracked = LivePedTracker.TryGet(targetKey);
                if (tracked != null && tracked.Exists() && player.DistanceTo(tracked.Position) <= HandOffRadius)
                {
                    return tracked;
                }
            }

            // 2) Fallback — nearest existing Ped within the hand-off radius.
            try
            {
                // World.GetEntities only gathers candidates within the radius; the loop below
                // picks the closest one that still exists.
                Entity[] all = World.GetEntities(player.Position, HandOffRadius, (GetEntitiesFlags)65792L);
                Ped nearest = null;
                float best = float.MaxValue;
                foreach (var e in all)
                {
                    Ped p = e as Ped;
                    // Entities can be non-peds or can disappear between the query and this check,
                    // so both are skipped.
                    if (p == null || !p.Exists()) continue;
                    float d = player.DistanceTo(p.Position);
                    if (d < best)
                    {
                        best = d;
                        nearest = p;
                    }
                }
                // Null when no ped is in range, which leaves the prop in hand.
                return nearest;
            }
            catch (Exception ex)
            {
                Log.Warn("CitationProp.FindHandOverTarget: World.GetEntities threw — " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Remove the prop without delivering it.
        /// </summary>
        public static void Despawn()
        {
            GameFiber.StartNew(() =>
            {
                try
                {
                    DespawnInternal();
                }
                catch (Exception ex)
                {
                    Log.Error("CitationProp.Despawn (fiber) failed.", ex);
                }
            }, "EltaRen Despawn Citation Prop");
        }

        /// <summary>
        /// Callable from any fiber; the prop is swapped out under the lock, then deleted outside it
        /// so native calls never hold the lock.
        /// </summary>
        private static void DespawnInternal()
        {
            Rage.Object obj;
            lock (_lock)
            {
                obj = _prop;
                _prop = null;
                // _documentKind is left as is; the next Spawn always overwrites it.
                _targetIdentityKey = null;
            }
            if (obj == null) return;
            try
            {
                // Deletion is best-effort; the handle is already detached from state either way,
                // so a second call is a no-op.
                if (obj.Exists()) obj.Delete();
            }
            catch { /* best-effort */ }
        }
    }
}
