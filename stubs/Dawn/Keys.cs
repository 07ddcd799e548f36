// Stand-in for Dawn's key and tag catalogues (Tags, MoonKeys, DungeonKeys; Dawn modding library replacement).
namespace Dawn
{
    public static class Tags
    {
        public const string Namespace = "dawn_lib";

        private static NamespacedKey Tag(string key) => NamespacedKey.From(Namespace, key);

        // Creatures
        public static readonly NamespacedKey Hostile = Tag("hostile");
        public static readonly NamespacedKey Neutral = Tag("neutral");
        public static readonly NamespacedKey Biped = Tag("biped");
        public static readonly NamespacedKey Small = Tag("small");
        public static readonly NamespacedKey Medium = Tag("medium");
        public static readonly NamespacedKey Large = Tag("large");

        // Moons
        public static readonly NamespacedKey Company = Tag("company");
        public static readonly NamespacedKey Unimplemented = Tag("unimplemented");
        public static readonly NamespacedKey Free = Tag("free");
        public static readonly NamespacedKey Paid = Tag("paid");

        // Interiors
        public static readonly NamespacedKey Industrial = Tag("industrial");
        public static readonly NamespacedKey Mechanical = Tag("mechanical");
        public static readonly NamespacedKey Factory = Tag("factory");
        public static readonly NamespacedKey Bunker = Tag("bunker");
        public static readonly NamespacedKey Gothic = Tag("gothic");
        public static readonly NamespacedKey Grand = Tag("grand");
        public static readonly NamespacedKey Ornate = Tag("ornate");
        public static readonly NamespacedKey Lavish = Tag("lavish");
        public static readonly NamespacedKey Eerie = Tag("eerie");
        public static readonly NamespacedKey Cavern = Tag("cavern");
        public static readonly NamespacedKey Quarry = Tag("quarry");
        public static readonly NamespacedKey Flooded = Tag("flooded");
    }

    public static class MoonKeys
    {
        public const string Namespace = "lethal_company";

        private static NamespacedKey<DawnMoonInfo> Moon(string key) => NamespacedKey<DawnMoonInfo>.From(Namespace, key);

        public static readonly NamespacedKey<DawnMoonInfo> Gordion = Moon("gordion");
        public static readonly NamespacedKey<DawnMoonInfo> Test = Moon("test");
        public static readonly NamespacedKey<DawnMoonInfo> Experimentation = Moon("experimentation");
        public static readonly NamespacedKey<DawnMoonInfo> Assurance = Moon("assurance");
        public static readonly NamespacedKey<DawnMoonInfo> Vow = Moon("vow");
        public static readonly NamespacedKey<DawnMoonInfo> Offense = Moon("offense");
        public static readonly NamespacedKey<DawnMoonInfo> March = Moon("march");
        public static readonly NamespacedKey<DawnMoonInfo> Embrion = Moon("embrion");
        public static readonly NamespacedKey<DawnMoonInfo> Adamance = Moon("adamance");
        public static readonly NamespacedKey<DawnMoonInfo> Rend = Moon("rend");
        public static readonly NamespacedKey<DawnMoonInfo> Dine = Moon("dine");
        public static readonly NamespacedKey<DawnMoonInfo> Titan = Moon("titan");
        public static readonly NamespacedKey<DawnMoonInfo> Artifice = Moon("artifice");
        public static readonly NamespacedKey<DawnMoonInfo> Liquidation = Moon("liquidation");
    }

    public static class DungeonKeys
    {
        public const string Namespace = "lethal_company";

        private static NamespacedKey<DawnDungeonInfo> Dungeon(string key) => NamespacedKey<DawnDungeonInfo>.From(Namespace, key);

        public static readonly NamespacedKey<DawnDungeonInfo> FacilityFlow = Dungeon("facility_flow");
        public static readonly NamespacedKey<DawnDungeonInfo> FacilityFlowThreeExits = Dungeon("facility_flow_three_exits");
        public static readonly NamespacedKey<DawnDungeonInfo> FacilityFlowExtraLarge = Dungeon("facility_flow_extra_large");
        public static readonly NamespacedKey<DawnDungeonInfo> MansionFlow = Dungeon("mansion_flow");
        public static readonly NamespacedKey<DawnDungeonInfo> MineshaftFlow = Dungeon("mineshaft_flow");
    }
}
