// Plain stand-in of Valheim's own classes: what GameHost needs from the character/item/UI side.
using System.Collections.Generic;

public static partial class GameHost
{
    /// <summary>Clears the registries and flags of characters, items, pieces and the UI (for GameHost.Reset).</summary>
    public static void ResetCharacters()
    {
        Character.s_characters.Clear();
        Player.s_players.Clear();
        Player.m_localPlayer = null;
        BaseAI.m_instances.Clear();
        ItemDrop.s_instances.Clear();
        Piece.s_allPieces.Clear();
        WearNTear.s_allInstances.Clear();
        PrivateArea.m_allAreas.Clear();
        CraftingStation.m_allStations.Clear();
        StationExtension.m_allExtensions.Clear();
        Fire.s_fires.Clear();
        Fireplace.s_fireplaces.Clear();
        UITooltip.m_current = null;
        UITooltip.m_tooltip = null;
        Console.s_visible = false;
        Terminal.m_cheat = false;
    }
}
