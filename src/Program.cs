/*
 * Entry point that builds the game, runs its loop until exit, then disposes it through the using
 * block.
 */
#region Using Statements
#endregion

namespace PigsCantFly
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (Game1 game = new Game1())
            {
                game.Run();
            }
        }
    }
}
