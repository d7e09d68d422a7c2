/*
 * Decides which tools allow harvesting on a vegetation layer, with species exceptions that need no
 * tool. AcceptedFor gives the accepted tools in order, empty when hands suffice or the layer is
 * unknown. UsableTool returns the first one the caller's predicates report as available.
 */
using System;
using System.Collections.Generic;

namespace forever.RuntimeSupport
{
    /// Pure proper-tool law.
    public static class HarvestTools
    {
        public const string Axe = "Axe", Pickaxe = "Pickaxe", PrimitiveStoneAxe = "PrimitiveStoneAxe";
        private static readonly string[] None = new string[0];
        private static readonly string[] TreeTools = { Axe, PrimitiveStoneAxe };
        private static readonly string[] RockTools = { Pickaxe };

        /// <summary>
        /// Species and the stone axe are ignored: "Rocks" yields Pickaxe even for species ByHand
        /// allows, and "Trees" yields only Axe.
        /// </summary>
        public static string RequiredFor(string vegetationLayer)
            => vegetationLayer == "Trees" ? Axe : vegetationLayer == "Rocks" ? Pickaxe : null;

        /// No-tool exceptions: all bushes, and plain or river stones.
        public static bool ByHand(string vegetationLayer, string species)
            => vegetationLayer == "Bushes" || (vegetationLayer == "Rocks" &&
                (string.Equals(species, "stone", StringComparison.Ordinal) ||
                 string.Equals(species, "river_stone", StringComparison.Ordinal)));

        /// A tool counts if it is equipped, or if it has no hand model and is
        /// in the backpack.
        public static string UsableTool(string vegetationLayer, string species,
            Func<string, bool> equipped, Func<string, bool> inBackpack, Func<string, bool> hasHandModel)
        {
            // Axe is tried before PrimitiveStoneAxe, so it wins when both are usable. Null means
            // either no usable tool or none needed, and ByHand tells the two apart.
            foreach (var required in AcceptedFor(vegetationLayer, species))
                if (equipped(required) || (!hasHandModel(required) && inBackpack(required))) return required;
            return null;
        }

        public static IReadOnlyList<string> AcceptedFor(string vegetationLayer, string species)
            => ByHand(vegetationLayer, species) ? None
               : vegetationLayer == "Trees" ? TreeTools
               : vegetationLayer == "Rocks" ? RockTools : None;
    }
}
