namespace PeakAtlas
{
    /// <summary>The biomes a route can use, in the all-biomes order. Routes are sent and saved by
    /// these numbers.</summary>
    public enum RouteBiome { Shore, Tropics, Roots, Alpine, Mesa, Caldera, Kiln, Gloom, Citadel, Peak }

    /// <summary>How the kiosk starts a run: the game's own run, the custom route, or every biome.</summary>
    public enum RouteMode { Vanilla, Custom, AllBiomes }

    /// <summary>One leg of a route: which biome, and (optionally) which level generation.</summary>
    public class StageSpec
    {
        /// <summary>
        /// Sentinel seed meaning "draw one when the route is resolved".
        /// </summary>
        public const int Random = -1;

        public RouteBiome Biome;

        /// <summary>
        /// Level-generation seed index shared by everyone, or <see cref="Random"/>.
        /// A seed is what makes two players walking the same route see the same terrain.
        /// </summary>
        public int Seed = Random;

        public StageSpec() { }
        /// <summary>
        /// Without a seed argument the stage gets a random draw.
        /// </summary>
        public StageSpec(RouteBiome biome, int seed = Random) { Biome = biome; Seed = seed; }
        /// <summary>
        /// Copies both fields, so edits to the clone leave this spec unchanged.
        /// </summary>
        public StageSpec Clone() => new StageSpec(Biome, Seed);
    }

    /// <summary>A stage after seeds have been drawn and biomes mapped onto real levels.</summary>
    public struct ResolvedStage
    {
        public RouteBiome Biome;
        public int Level;    // Level_N
        public int Segment;  // the biome's ascent segment on that level

        public override string ToString() => $"{RouteSpec.Display(Biome)} (seed {Level})";
    }
}
