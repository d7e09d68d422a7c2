/*
 * Holds a character's serializable appearance choices and the character summary that carries them.
 */
using System;

namespace forever.RuntimeSupport
{
    public sealed class CharacterAppearance
    {
        /// <summary>
        /// These defaults all fall within the peasant male body's option lists, so a new instance
        /// passes CharacterAppearanceCatalog.IsValid.
        /// </summary>
        public string Body { get; set; } = CharacterAppearanceParts.PolytopePeasantMale;
        public string Hair { get; set; } = "none";
        public string Beard { get; set; } = "none";
        public string SkinColor { get; set; } = "default";
        public string HairColor { get; set; } = "default";
        public string EyeColor { get; set; } = "default";
        public string Clothing { get; set; } = "peasant_01";
        public string Armor { get; set; } = "none";
    }

    public sealed class CharacterSummary
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public int AppearanceVersion { get; set; } = 1;
        public CharacterAppearance Appearance { get; set; } = new CharacterAppearance();
        public DateTime CreatedAt { get; set; }
        public bool LegacyDefault { get; set; }
    }
}
