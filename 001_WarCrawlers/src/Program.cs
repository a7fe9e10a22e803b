/*
 * Runs the game, in test mode when the first argument is exactly "Test".
 */
namespace WarCrawlers
{
	static class Program
	{
		static void Main(string[] args)
		{
			using (MainGame game = new MainGame())
			{
				if (args.Length > 0 && args[0] == "Test")
				{
					game.IsTest = true;
				}
				
				game.Run();
			}
		}
	}
}
