using System;
using System.IO;

namespace UOClone.UOData
{
    /// <summary>
    /// Pixels of one pose: <c>Width * Height</c> 16-bit colours, 0 where nothing is drawn,
    /// plus the anchor that places the image under the body's feet.
    /// </summary>
    public sealed class AnimFrame
    {
        public int CenterX;
        public int CenterY;

        public int      Width;
        public int      Height;
        public ushort[] Pixels = Array.Empty<ushort>();
    }

    /// <summary>
    /// anim.idx / anim.mul: one index entry per body, action and direction, at
    /// <c>body * 110 + action * 5 + direction</c> for the first range of bodies. Each entry
    /// holds a 256-colour palette, a frame table and the frames' run-length rows.
    /// </summary>
    public sealed class AnimFile : IDisposable
    {
        /// <summary>
        /// Abstract actions; GroupFor maps each one to a body-type-specific group number.
        /// </summary>
        public enum AnimAction
        {
            Stand,
            Walk,
            Run,
            Attack,
            WarStand,
            WarStandTwoHanded,
            WarWalk,
            ArmedWalk,
            ArmedRun,
            RideWalk,
            RideRun,
            RideStand,
            RideAttack,
        }

        /// <summary>
        /// Raw group numbers on the people's layout, the same as AnimationGroups.WalkUnarmed,
        /// RunUnarmed and Stand.
        /// </summary>
        public const int ActionWalk  = AnimationGroups.WalkUnarmed;
        public const int ActionRun   = AnimationGroups.RunUnarmed;
        public const int ActionStand = AnimationGroups.Stand;

        /// <summary>
        /// The swing a mounted body plays, given the group it would have used on foot.
        ///
        /// Bow and crossbow keep their own group on horseback (27 and 28); every other
        /// weapon shares 26.
        /// </summary>
        public static int MountedSwing(int onFootGroup) => onFootGroup switch
        {
            AnimationGroups.AttackBow      => AnimationGroups.OnMountAttackBow,
            AnimationGroups.AttackCrossbow => AnimationGroups.OnMountAttackCrossbow,
            _                              => AnimationGroups.OnMountAttack,
        };

        // ---- body class ---------------------------------------------------------
        // What decides which column of the group table applies is not the animation,
        // it is what the body is.

        /// <summary>
        /// The body types, loaded once. A body that is in them is asked about directly
        /// instead of being guessed from its range.
        ///
        /// Left unset, everything falls back to the ranges.
        /// </summary>
        public static MobTypes? Types { get; set; }

        /// <summary>
        /// The class is chosen first, because the same action maps to different group numbers per
        /// class.
        /// </summary>
        public static int GroupFor(int body, AnimAction action) => GroupFor(ClassOf(body), action);

        /// <summary>
        /// From <see cref="Types"/> where the body is in it; bodies that are not fall back
        /// to the ranges: below 200 monsters, below 400 animals, the rest people.
        /// </summary>
        public static AnimBodyType ClassOf(int body)
        {
            // A listed body wins over the ranges, so a body at 250 that is listed as Human is read
            // as Human.
            if (Types != null && Types.TryGet(body, out var t)) return t;

            // 200 and 400 are the same limits IndexOf uses for its three index layouts.
            if (body >= 200)
                return body < 400 ? AnimBodyType.Animal : AnimBodyType.Human;

            return AnimBodyType.Monster;
        }

        /// <summary>
        /// Whether a body is on the human layout.
        /// </summary>
        public static bool IsHumanBody(int body) => ClassOf(body) == AnimBodyType.Human;

        /// <summary>
        /// The group a body of the given type plays for an action. Monsters, and animals
        /// and sea monsters, have their own short tables; everything else uses the
        /// people's groups.
        /// </summary>
        public static int GroupFor(AnimBodyType type, AnimAction action) => type switch
        {
            AnimBodyType.Monster => action switch
            {
                AnimAction.Walk or AnimAction.Run or AnimAction.WarWalk or AnimAction.ArmedWalk
                    or AnimAction.ArmedRun or AnimAction.RideWalk or AnimAction.RideRun
                    => 0,
                AnimAction.Attack or AnimAction.RideAttack => 4,
                _ => 1,
            },

            // Animals and sea monsters share one layout.
            AnimBodyType.Animal or AnimBodyType.SeaMonster => action switch
            {
                AnimAction.Walk or AnimAction.WarWalk or AnimAction.ArmedWalk or AnimAction.RideWalk
                    => 0,
                AnimAction.Run or AnimAction.ArmedRun or AnimAction.RideRun
                    => 1,
                AnimAction.Attack or AnimAction.RideAttack => 5,
                _ => 2,
            },

            _ => action switch
            {
                AnimAction.Walk          => AnimationGroups.WalkUnarmed,
                AnimAction.Run           => AnimationGroups.RunUnarmed,
                AnimAction.ArmedWalk     => AnimationGroups.WalkArmed,
                AnimAction.ArmedRun      => AnimationGroups.RunArmed,
                AnimAction.Attack        => AnimationGroups.AttackOneHanded,
                AnimAction.WarStand      => AnimationGroups.StandOneHandedAttack,
                AnimAction.WarStandTwoHanded => AnimationGroups.StandTwoHandedAttack,
                AnimAction.WarWalk       => AnimationGroups.WalkWarMode,
                AnimAction.RideWalk      => AnimationGroups.OnMountRideSlow,
                AnimAction.RideRun       => AnimationGroups.OnMountRideFast,
                AnimAction.RideStand     => AnimationGroups.OnMountStand,
                AnimAction.RideAttack    => AnimationGroups.OnMountAttack,
                _                        => AnimationGroups.Stand,
            },
        };

        /// <summary>
        /// Bodies below 200 have 22 groups of 5 directions (110 entries), 200 to 399 have 13 (65),
        /// and 400 and up have 35 (175). For example, body 201, action 2, direction 3 gives 22000 +
        /// 65 + 10 + 3 = 22078. Directions must be 0 to 4, or the index runs into the next group.
        /// </summary>
        public static int IndexOf(int body, int action, int direction)
        {
            if (body < 200)
                return body * 110 + action * 5 + direction;
            if (body < 400)
                return 22000 + (body - 200) * 65 + action * 5 + direction;
            return 35000 + (body - 400) * 175 + action * 5 + direction;
        }

        /// <summary>
        /// The whole index is kept in memory; the data file is read on demand through one shared
        /// stream, so Read is not safe to call from two threads at once.
        /// </summary>
        private readonly byte[]     _index;
        private readonly FileStream _data;

        public AnimFile(string idxPath, string mulPath)
        {
            _index = File.ReadAllBytes(idxPath);
            _data  = new FileStream(mulPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public bool HasAnimation(int body, int action, int direction)
        {
            // An entry past the end of the index reports length -1, so it counts as absent.
            ReadEntry(IndexOf(body, action, direction), out _, out int length);
            return length > 0;
        }

        private void ReadEntry(int entry, out int offset, out int length)
        {
            offset = -1;
            length = -1;

            // Each index entry is 12 bytes: offset, length and a 4-byte field that is not read
            // here.
            int at = entry * 12;
            if (at < 0 || at + 12 > _index.Length) return;

            offset = BitConverter.ToInt32(_index, at);
            length = BitConverter.ToInt32(_index, at + 4);
        }

        /// <summary>
        /// Every pose in one group, in order; empty when the group is absent. A frame can
        /// be a placeholder (zero size) where nothing could be read for it.
        /// </summary>
        public AnimFrame[] Read(int body, int action, int direction)
        {
            ReadEntry(IndexOf(body, action, direction), out int offset, out int length);

            // Offset 0 is rejected as well as a negative one, so an entry that points at the start
            // of the file counts as absent.
            if (offset <= 0 || length <= 0)
                return Array.Empty<AnimFrame>();

            var buf = new byte[length];
            _data.Seek(offset, SeekOrigin.Begin);

            // Stream.Read may return fewer bytes than asked for, so reading loops; if the file
            // ends early, nothing is returned.
            int read = 0;
            while (read < length)
            {
                int n = _data.Read(buf, read, length - read);
                if (n <= 0) return Array.Empty<AnimFrame>();
                read += n;
            }

            // The palette takes the first 512 bytes, so a shorter buffer holds no frames.
            if (512 + 4 > buf.Length) return Array.Empty<AnimFrame>();

            // The entry's own palette: 256 colours ahead of the frame table. Each pose
            // has its own size and anchor.
            var palette = new ushort[256];
            for (int i = 0; i < 256; i++)
                palette[i] = BitConverter.ToUInt16(buf, i * 2);

            int count = BitConverter.ToInt32(buf, 512);
            // Tables with more than 256 frames, or that run past the buffer, are treated as
            // corrupt.
            if (count <= 0 || count > 256 || 512 + 4 + count * 4 > buf.Length)
                return Array.Empty<AnimFrame>();

            var frames = new AnimFrame[count];
            for (int i = 0; i < count; i++)
            {
                int lookup = BitConverter.ToInt32(buf, 512 + 4 + i * 4);
                // Frame offsets count from the end of the palette, not from the start of the
                // buffer.
                frames[i] = ReadFrame(buf, palette, 512 + lookup) ?? new AnimFrame();
            }

            return frames;
        }

        private static AnimFrame? ReadFrame(byte[] buf, ushort[] palette, int pos)
        {
            // An 8-byte header holds the anchor and the size, each as a 16-bit signed value.
            if (pos < 0 || pos + 8 > buf.Length) return null;

            var frame = new AnimFrame
            {
                CenterX = BitConverter.ToInt16(buf, pos),
                CenterY = BitConverter.ToInt16(buf, pos + 2),
                Width   = BitConverter.ToInt16(buf, pos + 4),
                Height  = BitConverter.ToInt16(buf, pos + 6),
            };
            pos += 8;

            // A zero or oversized frame is returned with no pixels, so its size is kept but
            // nothing is drawn.
            if (frame.Width <= 0 || frame.Height <= 0 || frame.Width > 1024 || frame.Height > 1024)
                return frame;

            // Transparent everywhere the rows do not touch.
            frame.Pixels = new ushort[frame.Width * frame.Height];

            while (pos + 4 <= buf.Length)
            {
                uint header = BitConverter.ToUInt32(buf, pos);
                pos += 4;

                if (header == 0x7FFF7FFF) break;   // end of the frame

                // Header layout: x in bits 22 to 31, y in bits 12 to 21, run length in bits 0 to
                // 11.
                int run = (int)(header & 0xFFF);
                int x   = unchecked((int)(header >> 22) & 0x3FF);
                int y   = unchecked((int)(header >> 12) & 0x3FF);

                // 10-bit two's complement against the frame's anchor. The frame is drawn
                // from the top down, so a negative y still lands inside it.
                if ((x & 0x200) != 0) x -= 0x400;
                // For example, 0x3FE has bit 0x200 set, so it becomes -2.
                if ((y & 0x200) != 0) y -= 0x400;
                x += frame.CenterX;
                // Row y is measured from the anchor, so CenterY + Height moves it into frame
                // coordinates.
                y += frame.CenterY + frame.Height;

                // The data position moves on even for pixels that are clipped, which keeps the
                // next header aligned.
                for (int i = 0; i < run && pos < buf.Length; i++, pos++)
                {
                    ushort colour = palette[buf[pos]];
                    int px = x + i;
                    // Palette colour 0 is skipped, so it leaves those pixels transparent.
                    if (colour != 0 && px >= 0 && px < frame.Width && y >= 0 && y < frame.Height)
                        frame.Pixels[y * frame.Width + px] = colour;
                }
            }

            return frame;
        }

        /// <summary>
        /// Only the stream holds an OS handle; the index is a plain array.
        /// </summary>
        public void Dispose() => _data.Dispose();
    }
}
