// WarCrawlers.Util is imported (HomeWrecker.cs) but holds nothing the game uses.
namespace WarCrawlers.Util { }
