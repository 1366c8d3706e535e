/*
 * Holds the tile ids and per-cell flag bytes of one map layer in two dictionaries keyed by a long
 * cell key, with helpers to copy, reset and count them.
 */
using System.Collections.Generic;

namespace CsMapEditor
{
    /// <summary>
    /// 地图一类数据的图块与格子标志，不依赖任何界面控件。
    /// </summary>
    public class TypeState
    {
        public Dictionary<long, int> Tiles = new Dictionary<long, int>();

        /// <summary>
        /// 格子标志：bit0 为阻挡，bit1 为遮罩。
        /// </summary>
        public Dictionary<long, byte> Blocks = new Dictionary<long, byte>();

        /// <summary>
        /// Copies the entries into new dictionaries; keys and values are value types, so edits to
        /// the clone never reach the original.
        /// </summary>
        public TypeState Clone()
        {
            var t = new TypeState();
            foreach (var e in Tiles) t.Tiles[e.Key] = e.Value;
            foreach (var e in Blocks) t.Blocks[e.Key] = e.Value;
            return t;
        }

        public void Clear()
        {
            Tiles.Clear();
            Blocks.Clear();
        }

        public int TileCount => Tiles.Count;

        /// <summary>
        /// The count is recomputed by scanning Blocks on every read; a cell with value 3 counts in
        /// both BlockCount and MaskCount, and a stored 0 counts in neither.
        /// </summary>
        public int BlockCount
        {
            get
            {
                int n = 0;
                foreach (var e in Blocks) if ((e.Value & 1) != 0) n++;
                return n;
            }
        }

        public int MaskCount
        {
            get
            {
                int n = 0;
                foreach (var e in Blocks) if ((e.Value & 2) != 0) n++;
                return n;
            }
        }
    }

}
