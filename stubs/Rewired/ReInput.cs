// Stand-in for the Rewired input library: ReInput.players.GetPlayer(n) returns a Player whose
// buttons answer, by action id, from the game's InputManager button states.
namespace Rewired
{
    public class InputAction
    {
        public int id;
        public string name;
    }

    public static class ReInput
    {
        public static bool isReady { get { return true; } }
        public static readonly PlayerHelper players = new PlayerHelper();
    }

    public class PlayerHelper
    {
        readonly Player player = new Player();
        /// One local player; every index answers from the same buttons.
        public Player GetPlayer(int index) { return player; }
    }

    public class Player
    {
        static InputManager.ButtonInput Button(int actionId)
        {
            return actionId >= 0 && actionId < InputManager.Names.Length ? InputManager.GetButton(InputManager.Names[actionId]) : null;
        }

        public bool GetButton(int actionId) { InputManager.ButtonInput button = Button(actionId); return button != null && button.Pressed; }
        /// Button actions have no negative pole, so their negative side is never held.
        public bool GetNegativeButton(int actionId) { return false; }
    }
}
