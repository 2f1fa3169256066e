/*
 * Hands out names from a shuffled copy of CommunityMobRoster.General and reshuffles with
 * Fisher–Yates each time the deck runs out. One fixed name is reserved for a single skeleton at a
 * time until Release frees it.
 */
namespace MineKnuckle;

sealed class ViewerNameDeck
{
    readonly System.Random random;
    readonly string[] deck = (string[])CommunityMobRoster.General.Clone();
    int next;
    string last;
    bool skeletonInUse;

    internal ViewerNameDeck(System.Random random)
    {
        this.random = random ?? throw new System.ArgumentNullException("random");
        // Starting at the end makes the first Draw shuffle.
        next = deck.Length;
    }

    internal string Draw(bool skeleton)
    {
        // Only one skeleton at a time gets the fixed name; other skeletons draw from the deck.
        if (skeleton && !skeletonInUse) { skeletonInUse = true; return "Yukichi Fukuzawa"; }
        if (next == deck.Length)
        {
            for (int i = deck.Length - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                string t = deck[i]; deck[i] = deck[j]; deck[j] = t;
            }
            // If the reshuffle puts the last drawn name first, it is swapped with a random later
            // slot, so the same name never comes twice in a row.
            if (deck.Length > 1 && deck[0] == last)
            {
                int j = 1 + random.Next(deck.Length - 1);
                string t = deck[0]; deck[0] = deck[j]; deck[j] = t;
            }
            next = 0;
        }
        return last = deck[next++];
    }

    internal void Release(string name)
    {
        if (name == "Yukichi Fukuzawa") skeletonInUse = false;
    }
}
