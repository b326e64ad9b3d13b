/*
 * Decides whether this process controls a player. It uses the network view's owner flag when that
 * view is valid, and otherwise compares against the local player. Null is never an owner.
 */
using UnityEngine;

namespace Brivovel.DualMastery.Core;

internal static class NetworkAuthority
{
    internal static bool IsOwner(Player player)
    {
        if (player == null)
        {
            return false;
        }

        var netView = player.m_nview;
        if (netView != null && netView.IsValid())
        {
            return netView.IsOwner();
        }

        return ReferenceEquals(player, Player.m_localPlayer);
    }
}
