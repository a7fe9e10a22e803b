/*
 * Walks a node tree depth-first from the given node and assigns the game to every node that
 * implements IGameReference, including the starting node. Children are visited whether or not
 * their parent implements the interface.
 */
namespace WarCrawlers
{
    #region Using Directives

    using Bismuth.Framework.Composite;

    #endregion

    public static class GameReferenceTree
    {
        #region Public Static Methods

        public static void SetGame(INode node, MainGame game)
        {
            IGameReference gameReference = node as IGameReference;
            if (gameReference != null)
            {
                gameReference.Game = game;
            }

            for (int i = 0; i < node.Children.Count; i++)
            {
                SetGame(node.Children[i], game);
            }
        }

        #endregion
    }
}
