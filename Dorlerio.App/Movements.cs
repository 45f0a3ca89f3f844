/*
 * Maps a one-based movement id to its display name, with a numbered label for ids outside the
 * table.
 */
namespace Dorlerio.App
{
    public static class Movements
    {
        public static readonly string[] Names = {
            "Two Hands", "R Hand", "L Hand", "Two Feet", "R Foot", "L Foot",
            "Two Heels", "R Heel", "L Heel", "R Hand + L Foot", "L Hand + R Foot",
            "Balance R Foot", "Balance L Foot", };
        /// <summary>
        /// Id 1 gives "Two Hands"; ids 0 or 14 fall outside the 13 names and give "Movement 0" or
        /// "Movement 14".
        /// </summary>
        public static string Name(int id) { return id < 1 || id > Names.Length ? "Movement " + id : Names[id - 1]; }
    }
}
