using UnityEngine;

namespace UOClone.Client
{
    /// <summary>
    /// The name line shown for an item: its name (or the art's name, or a hex stub),
    /// the amount, and extra lines for exceptional, blessed, crafter and locked down.
    /// </summary>
    public static class ItemLabels
    {
        public static string Compose(string name, ushort graphic, int amount, bool exceptional,
            string crafter, bool lockedDown = false, bool blessed = false)
        {
            // Unnamed items wear their art's name, else the graphic in hex.
            var composed = !string.IsNullOrEmpty(name) ? name
                : MapRenderer.Instance != null ? MapRenderer.Instance.StaticName(graphic, amount) : "";
            // A stub with four hex digits, for example graphic 0xEED gives "item 0eed", means the
            // line is never empty.
            if (string.IsNullOrEmpty(composed)) composed = $"item {graphic:x4}";
            // The amount is shown only for stacks. Amount 0 or 1 gives no count, and 5 gives "Gold
            // (5)".
            if (amount > 1) composed = $"{composed} ({amount})";
            // Extra lines always come in this order: exceptional, blessed, crafter, then locked
            // down.
            if (exceptional) composed += "\nExceptional";
            if (blessed) composed += "\n(blessed)";
            // The crafter's name on its own line.
            if (!string.IsNullOrEmpty(crafter)) composed += "\nCrafted by " + crafter;
            if (lockedDown) composed += "\n(locked down)";
            return composed;
        }
    }
}
