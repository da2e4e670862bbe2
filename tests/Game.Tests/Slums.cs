namespace DragonWars.Tests
{
    /// <summary>
    /// The start map (id 71) and the ways out of it, as Assets/Resources/DragonWars/maps.json and
    /// travel.json draw them, and the keys a user walks them with from the start (for Play.Walk:
    /// W forward, S back, A and D turn, Q and E sidestep). The one place to change when they change.
    /// </summary>
    static class Slums
    {
        /// <summary>A new game starts in a lane south of the slums, facing north, walls to the west and east.</summary>
        public const string Start = "Facing N   cell 13,17   steps 0";
        public const string TurnedWest = "Facing W   cell 13,17   steps 0";
        public const string OneStepNorth = "Facing N   cell 13,16   steps 1";
        public const string TwoStepsNorth = "Facing N   cell 13,15   steps 2";

        /// <summary>Up the lane, east and north, then west into the alley of the starving dogs (11,8).</summary>
        public const string ToTheDogs = "WWWEWWWWWWQQQ";
        public const string AtTheDogs = "Facing N   cell 11,8   steps 13";

        /// <summary>Up the lane, west along the street, north, then aside onto the rubbish heap (8,11).</summary>
        public const string ToTheRubbish = "WWWQQQQWWWQ";
        public const string AtTheRubbish = "Facing N   cell 8,11   steps 11";
        public const string Rubbish = "Rubbish lies heaped against a doorway, and something glints in it.";

        /// <summary>Up the lane, west to the end of the street and down to Marrow's room, beside him.</summary>
        public const string ToMarrow = "WWWQQQQQQQQQQQSSSSSSS";

        /// <summary>Up the lane, west, and north up the long street to the gap in the north wall (8,0).</summary>
        public const string ToTheNorthGate = "WWWQQQQWWWWWWWWWWWWWQW";
        public const string AtTheNorthGate = "Facing N   cell 8,0   steps 22";
        public const string NorthGate = "Leave Purgatory for the open road?";

        /// <summary>Where the north gate leads on the overworld (id 70); one step back is its gate into the slums.</summary>
        public const string OnTheRoad = "Facing N   cell 13,26   steps 0";
        public const string BeforeTheGate = "Facing N   cell 13,27   steps 1";
        public const string TheGate = "Enter the gate of Purgatory?";

        /// <summary>Where that gate lets a party facing north into the slums.</summary>
        public const string InByTheGate = "Facing N   cell 24,31   steps 0";
    }
}
