/*
 * Walks a node tree depth-first, handling each node before its children, and calls Initialize or
 * StopCues on every node that is an Actor. Nodes of other types are skipped, but their children
 * are still visited, so actors nested under plain nodes are reached too.
 */
using Bismuth.Framework.Composite;
using Bismuth.Framework;

namespace WarCrawlers.Actors
{
	public static class ActorTree
	{
		public static void Initialize(INode node)
		{
			Actor actor = node as Actor;
			
			if (actor != null)
			{
				actor.Initialize();
			}
			
			for (int i = 0; i < node.Children.Count; i++)
			{
				ActorTree.Initialize(node.Children[i]);
			}
		}

        public static void StopCues(INode node)
        {
            Actor actor = node as Actor;

            if (actor != null)
            {
                actor.StopCues();
            }

            for (int i = 0; i < node.Children.Count; i++)
            {
                ActorTree.StopCues(node.Children[i]);
            }
        }
	}
}
