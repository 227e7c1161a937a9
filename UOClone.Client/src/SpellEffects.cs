namespace UOClone.Client
{
    using System.Collections.Generic;
    using Mirror;
    using UnityEngine;
    using UOClone.Server;

    /// <summary>
    /// Bolts and casting auras as sprite runs: consecutive art ids played one frame every
    /// FrameSeconds without blocking the frame. A bolt flies from caster to target, turned to
    /// face its flight and looping its frames until it arrives; other effects play their run
    /// once at the target. Each frame is re-centred on its own bounds (gump effects are
    /// anchored at their bottom instead), so frames of different sizes stay on the spot.
    /// Effect sounds and world sounds are played with distance falloff.
    /// </summary>
    public sealed class SpellEffects : MonoBehaviour
    {
        private const float FrameSeconds = 0.09f;
        private const float BoltTilesPerSecond = 14f;
        private const int MaxFrames = 16;
        private const int BoltKind = 1;
        private const int GumpKind = 3;
        private const int EffectLayer = 3;

        private readonly List<Live> _live = new();
        private bool _bound;
        private const float BodyOffset = 30f;
        private static readonly Dictionary<int, Sprite[]> Runs = new();
        private static readonly Dictionary<int, Sprite[]> GumpRuns = new();

        private void Update()
        {
            // Handlers are bound again after every reconnect. _bound is cleared whenever the
            // client goes inactive, and ReplaceHandler stops duplicate handlers from stacking.
            if (!_bound && NetworkClient.active)
            {
                NetworkClient.ReplaceHandler<SpellEffectMsg>(OnEffect, true);
                NetworkClient.ReplaceHandler<UOClone.Server.WorldSoundMsg>(
                    msg => SoundPlayer.Instance.PlayAt(
                        msg.sound, msg.x, msg.y, UISettings.CreatureVolume.Value),
                    true);
                _bound = true;
            }
            if (!NetworkClient.active) _bound = false;

            // Iterates in reverse so that RemoveAt does not skip the next entry.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                if (!Step(_live[i]))
                {
                    // The renderer may already have been destroyed elsewhere. Its object is
                    // destroyed only if it still exists.
                    if (_live[i].Renderer != null) Destroy(_live[i].Renderer.gameObject);
                    _live.RemoveAt(i);
                }
            }
        }

        private sealed class Live
        {
            public SpriteRenderer Renderer;
            public Sprite[] Frames;
            public float Started;
            public bool Moving;
            public bool Bottom;
            public Vector2 From, To;
            public float Travel;
        }

        private bool Step(Live fx)
        {
            if (fx.Renderer == null || fx.Frames == null || fx.Frames.Length == 0) return false;
            float age = Time.time - fx.Started;
            if (fx.Moving)
            {
                // A zero or negative travel time means arriving at once. Each bolt frame is cycled
                // by age, so the animation loops until progress reaches 1.
                float progress = fx.Travel <= 0f ? 1f : Mathf.Clamp01(age / fx.Travel);
                var pos = Vector2.Lerp(fx.From, fx.To, progress);
                fx.Renderer.transform.position = new Vector3(pos.x, pos.y, fx.Renderer.transform.position.z);
                fx.Renderer.sprite = fx.Frames[(int)(age / FrameSeconds) % fx.Frames.Length];
                Centre(fx.Renderer, pos);
                return progress < 1f;
            }
            int frame = (int)(age / FrameSeconds);
            // Non-moving effects play their frames once, then end.
            if (frame >= fx.Frames.Length) return false;
            fx.Renderer.sprite = fx.Frames[frame];
            if (fx.Bottom) AnchorBottom(fx.Renderer, fx.To);
            else Centre(fx.Renderer, fx.To);
            return true;
        }

        /// <summary>
        /// Centre the renderer's bounds on a world position by offsetting its transform, keeping
        /// the transform's depth.
        /// </summary>
        private static void Centre(SpriteRenderer sr, Vector2 at)
        {
            var t = sr.transform.position;
            var bounds = sr.bounds;
            // Offsets the transform by the gap between the bounds centre and the pivot, so sprites
            // with different pivots or sizes all land on the same spot.
            var correction = bounds.center - t;
            sr.transform.position = new Vector3(at.x - correction.x, at.y - correction.y, t.z);
        }

        /// <summary>
        /// Anchor the sprite's own standing point (bottom-centre of its bounds) on a world
        /// position, so flames and plumes rise from the target instead of hovering over its middle.
        /// </summary>
        private static void AnchorBottom(SpriteRenderer sr, Vector2 at)
        {
            var t = sr.transform.position;
            var bounds = sr.bounds;
            var correction = new Vector3(bounds.center.x - t.x, bounds.min.y - t.y, 0f);
            sr.transform.position = new Vector3(at.x - correction.x, at.y - correction.y, t.z);
        }

        private void OnEffect(SpellEffectMsg msg)
        {
            if (msg.sound != 0)
                SoundPlayer.Instance.PlayAt(msg.sound, msg.toX, msg.toY, UISettings.EffectVolume.Value);
            if (msg.graphic == 0) return;
            var map = MapRenderer.Instance;
            // Effects are dropped while the map is not built, but their sound still plays.
            if (map == null || !map.Built) return;

            bool gump = msg.kind == GumpKind;
            Sprite[] frames = gump ? GumpRun(map, msg.graphic) : Run(map, msg.graphic);
            if (frames == null || frames.Length == 0) return;

            Vector2 fromIso = MapRenderer.StandingIso(msg.fromX, msg.fromY, msg.fromZ);
            Vector2 toIso = MapRenderer.StandingIso(msg.toX, msg.toY, msg.toZ);
            fromIso.y += BodyOffset;
            toIso.y += BodyOffset;

            var go = new GameObject($"fx_{msg.graphic:X4}");
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = frames[0];
            bool moving = msg.kind == BoltKind;
            var at = moving ? fromIso : toIso;
            // The depth comes from the target tile at z+2 on the effect layer, nudged 0.002
            // nearer, so the effect draws over what is on that tile.
            go.transform.position = new Vector3(at.x, at.y,
                map.ZDepthF(MapRenderer.OrderKey(msg.toX, msg.toY, msg.toZ + 2, EffectLayer)) - 0.002f);
            // Bolts with no real distance keep their default rotation, because Atan2 of a
            // near-zero vector gives no useful direction.
            if (moving && (toIso - fromIso).sqrMagnitude > 0.0001f)
            {
                // Turn the bolt's art to face along its flight.
                var dir = toIso - fromIso;
                // The extra 180° assumes the bolt art points toward −x.
                float degrees = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + 180f;
                go.transform.rotation = Quaternion.Euler(0f, 0f, degrees);
            }

            float traveled = Vector2.Distance(fromIso, toIso);
            // Converts iso distance to tiles at 44 units per tile, at 14 tiles per second. For
            // example, 440 units is 10 tiles, about 0.71 s. The minimum is 0.05 s.
            float travel = Mathf.Max(0.05f, (traveled / 44f) / BoltTilesPerSecond);
            _live.Add(new Live
            {
                Renderer = sr, Frames = frames, Started = Time.time,
                Moving = moving, Bottom = gump,
                From = fromIso, To = toIso, Travel = travel,
            });
        }

        /// <summary>A gump run: ids graphic, graphic+1, … up to ten frames, ended at the
        /// first missing one. Cached per graphic.</summary>
        private static Sprite[] GumpRun(MapRenderer map, int graphic)
        {
            if (GumpRuns.TryGetValue(graphic, out var cached)) return cached;
            var list = new System.Collections.Generic.List<Sprite>();
            for (int i = 0; i < 10; i++)
            {
                var sprite = map.GetGumpSprite(graphic + i);
                if (sprite == null) break;
                list.Add(sprite);
            }
            var run = list.Count > 0 ? list.ToArray() : null;
            // A null run is cached too, so a graphic with no frames is looked up only once.
            GumpRuns[graphic] = run;
            return run;
        }

        private static Sprite[] Run(MapRenderer map, int graphic)
        {
            if (Runs.TryGetValue(graphic, out var cached)) return cached;
            // When animation data exists for the graphic, its listed frames are used as they are.
            // Missing sprites are skipped rather than ending the run.
            if (map.AnimData != null && map.AnimData.TryGet(graphic, out var framesData, out _))
            {
                var list = new System.Collections.Generic.List<Sprite>(framesData.Length);
                foreach (int frame in framesData)
                {
                    var sprite = map.GetStaticSprite(frame);
                    if (sprite != null) list.Add(sprite);
                }
                var exact = list.Count > 0 ? list.ToArray() : null;
                Runs[graphic] = exact;
                return exact;
            }
            var frames = new System.Collections.Generic.List<Sprite>();
            float height = 0f;
            bool resized = false; // once a frame's height differs from the first, the run ends
                                  // at the next frame back at the first height
            // Walk consecutive static ids until one is missing or MaxFrames is reached.
            for (int i = 0; i < MaxFrames; i++)
            {
                var sprite = map.GetStaticSprite(graphic + i);
                if (sprite == null) break;
                if (i == 0) height = sprite.rect.height;
                else if (!Mathf.Approximately(sprite.rect.height, height)) resized = true;
                else if (resized) break;
                frames.Add(sprite);
            }
            var run = frames.Count > 0 ? frames.ToArray() : null;
            Runs[graphic] = run;
            return run;
        }
    }
}
