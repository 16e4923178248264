/*
 * Sizes a hero menu from the screen size: a ribbon of hero cells on one or two rows, a tab stack
 * whose height MenuHeight fits into the space the ribbon leaves, and a side panel.
 */
using System;

namespace QualityOfRoR2.Expansion {
    static class HeroMenuLayout {
        internal const float CellWidth = 80f, CellHeight = 70f, Gap = 6f, TabWidth = 46f, RailWidth = 70f, ContentInset = 12f, HeroWheelSensitivity = -42f;
        internal static int HeroRows(int count, float width) => Math.Max(0, count) > Columns(width) ? 2 : 1;
        /// <summary>
        /// Allows 28 of margin; width 500 gives floor((500 - 28 + 6) / 86) = 5 columns.
        /// </summary>
        internal static int Columns(float width) => Math.Max(1, (int)Math.Floor((Math.Max(1f, width) - 28 + Gap) / (CellWidth + Gap)));
        /// <summary>
        /// With 7 heroes at width 500 there are two rows of ceil(3.5) = 4 cells, so 12 + 320 + 18 =
        /// 350.
        /// </summary>
        internal static float HeroContentWidth(int count, float viewportWidth) { var rows = HeroRows(count, viewportWidth); var columns = Math.Max(1, (int)Math.Ceiling(Math.Max(0, count) / (double)rows)); return ContentInset + columns * CellWidth + (columns - 1) * Gap; }
        internal static float RibbonHeight(int count, float width) { var rows = HeroRows(count, width); return 36 + rows * CellHeight + (rows - 1) * Gap; }
        internal static float TabLength(int count, float height) => Math.Max(48f, Math.Min(132f, (Math.Max(64f, height) - 16 - (Math.Max(1, count) - 1) * 8) / Math.Max(1, count)));
        internal static float TabStackHeight(int count, float height) => Math.Max(1, count) * TabLength(count, height) + (Math.Max(1, count) - 1) * 8 + 16;
        internal static float MenuTop(float height) => height - Math.Min(104f, height * .10f);
        /// <summary>
        /// The stack equals available unless tabs hit a clamp: at the 132 cap it is shorter, and at
        /// the 48 floor it is taller and available wins.
        /// </summary>
        internal static float MenuHeight(int tabs, float height, float ribbon) { var available = Math.Max(64f, MenuTop(height) - ribbon - 108f); return Math.Min(available, TabStackHeight(tabs, available)); }
        internal static float PanelWidth(float width) => Math.Min(760f, Math.Max(420f, width * .42f));
    }
}
