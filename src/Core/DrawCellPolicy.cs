/*
 * Holds fixed limits and pure checks for decoration batching: grid cells, per-batch part and
 * vertex budgets, when building may run, distance visibility, a widened landscape grid, and
 * name-based classification of building pieces. None of it keeps state.
 */
using System;
using System.Collections.Generic;

namespace InstaPort.Core
{
    /// <summary>
    /// Receiver-local decoration limits and predicates.
    /// </summary>
    internal static class DrawCellPolicy
    {
        internal const int Side = 24;
        internal const int Parts = 24;
        internal const int MinParts = 4;
        internal const int Vertices = 16384;
        internal const int WorldVertices = 1100000;
        internal const int MaxBatches = 384;
        internal const int MaxPending = 1536;
        internal const int MaxBuckets = 320;
        internal const float DefaultDistance = 2000;

        /// <summary>
        /// Floor rather than truncation keeps negative coordinates in their own cells: 23.9 maps to
        /// 0, 24 to 1 and -0.5 to -1.
        /// </summary>
        internal static int Cell(float coordinate)
        {
            return (int)Math.Floor(coordinate / Side);
        }

        /// <summary>
        /// Accepts another part only while fewer than 24 exist and the added vertices keep the
        /// total at or below 16384; subtracting from Vertices instead of adding to verts avoids
        /// integer overflow.
        /// </summary>
        internal static bool Fits(int count, int verts, int addition)
        {
            return count < Parts && addition > 0 && addition <= Vertices &&
                verts >= 0 && verts <= Vertices - addition;
        }

        internal static bool SafeToBuild(bool playing, bool foreground, bool transit, float frameMs)
        {
            return playing && !foreground && !transit && frameMs > 0 && frameMs < 250;
        }

        internal static bool ShowDistance(float squared, float metres)
        {
            // Squared distance is compared with the squared limit, so no square root is taken; a
            // limit that is not positive or exceeds 4000 hides everything.
            return squared >= 0 && squared <= metres * metres && metres > 0 && metres <= 4000;
        }

        /// <summary>
        /// Widens a landscape grid so it spans twice reach plus move. Example: width 2000, step 8,
        /// 4 regions, move 100 and reach 1000 give 62 local pairs, spacing ceil(2200 / 248) = 9 and
        /// size 2232, so it succeeds. It fails when rounding gives fewer than 4 or more than 512
        /// pairs, when the width already covers the span, or when the spacing would not grow.
        /// </summary>
        internal static bool Landscape(float width, float step, int regions, float move,
            float reach, out int spacing, out float size)
        {
            spacing = 0;
            size = 0;
            if (!(width >= 128 && width <= 16000 && step >= 1 && step <= 128 && move >= 0 &&
                move <= 2048 && reach >= 256 && reach <= 4000 && regions >= 1 && regions <= 32))
                return false;

            var original = (int)Math.Round(step);
            var localPairs = (int)Math.Round(width / regions / original);
            if (localPairs < 4 || localPairs > 512 || width >= 2 * (reach + move))
                return false;

            spacing = (int)Math.Ceiling(2 * (reach + move) / (regions * localPairs));
            size = regions * localPairs * spacing;
            return spacing > original && spacing <= 128 && size > width;
        }

        private static readonly string[] structureWords = {
            "wall", "roof", "floor", "pillar", "beam", "stair", "truss",
            "arch", "foundation", "railing", "column", "ramp"
        };

        internal static bool StructuralName(string name)
        {
            // Door, trap and gate are rejected before the word search, so "wall_door" is not
            // structural while "stone_wall" is; matching is a case-insensitive substring test.
            if (string.IsNullOrEmpty(name) || name.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("trap", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("gate", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            foreach (var word in structureWords)
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        private static readonly HashSet<string> plain = new HashSet<string>(StringComparer.Ordinal) {
            "wood_wall", "wood_wall_half", "wood_wall_roof", "wood_wall_roof_45",
            "wood_wall_roof_top", "wood_wall_roof_top_45", "wood_floor", "wood_floor_1x1",
            "wood_stair", "wood_stepladder", "wood_pole", "wood_pole2", "wood_beam",
            "wood_beam_1", "wood_beam_26", "wood_beam_45", "wood_pole_log", "wood_pole_log_4",
            "wood_log_26", "wood_log_45", "wood_beam_log", "wood_beam_log_4", "wood_roof",
            "wood_roof_45", "wood_roof_top", "wood_roof_top_45", "wood_roof_ocorner",
            "wood_roof_ocorner_45", "wood_roof_icorner",
            "wood_roof_icorner_45", "woodwall", "stone_wall_1x1", "stone_wall_2x1", "stone_wall_4x2",
            "stone_floor", "stone_floor_2x2", "stone_stair", "stone_pillar", "stone_arch",
            "stone_wall_4x2", "blackmarble_1x1", "blackmarble_2x1x1", "blackmarble_2x2x2",
            "blackmarble_floor", "blackmarble_floor_triangle", "blackmarble_arch",
            "blackmarble_stair", "woodiron_beam", "woodiron_pole",
            "darkwood_beam", "darkwood_pole", "darkwood_beam4", "darkwood_pole4",
            "darkwood_roof", "darkwood_roof_45", "darkwood_roof_top", "darkwood_roof_top_45",
            "grausten_wall_1x2", "grausten_wall_2x2", "grausten_wall_4x2",
            "grausten_floor_2x2", "grausten_floor_4x4"
        };

        /// <summary>
        /// Unlike StructuralName, this needs an exact, case-sensitive match of the whole prefab
        /// name.
        /// </summary>
        internal static bool Plain(string exactPrefab) { return exactPrefab != null && plain.Contains(exactPrefab); }
    }
}
