// Stand-in for the StyleMaskHelper mod's mask entities, which RefillCancelSpace finds by namespace in
// the tracker and reads through GetMaskSlices(). The map name "StyleMaskHelper/Mask" is made up for
// the stand-in. A mask covers its rectangle, given out in slices no bigger than the 320x180 screen.
using System;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.StyleMaskHelper.Entities
{
    [Tracked]
    [CustomEntity("StyleMaskHelper/Mask")]
    public class Mask : Entity
    {
        /// <summary>One piece of the mask: where it sits in the world and its area within the mask.</summary>
        public struct Slice
        {
            public Vector2 Position;
            public Rectangle Source;
        }

        private readonly int width, height;

        public Mask(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            width = data.Width;
            height = data.Height;
        }

        public IEnumerable<Slice> GetMaskSlices()
        {
            for (int y = 0; y < height; y += 180)
                for (int x = 0; x < width; x += 320)
                    yield return new Slice { Position = Position + new Vector2(x, y), Source = new Rectangle(x, y, Math.Min(320, width - x), Math.Min(180, height - y)) };
        }
    }
}
