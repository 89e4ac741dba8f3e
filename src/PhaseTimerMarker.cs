namespace MelteVan
{
    public static partial class PhaseTimer
    {
        /// <summary>
        /// Type of the marker systems that Install puts into the player loop, so they can be told
        /// apart from the engine's own phases.
        /// </summary>
        private struct MarkerTag { }
    }
}
