/*
 * Groups six ActionInput bindings for menu use: up, down, left, right, enter and back. It holds no
 * logic of its own.
 */
namespace WarCrawlers.Input
{
    public class MenuInput
    {
        #region Public Properties

        public ActionInput Up { get; set; }

        public ActionInput Down { get; set; }

        public ActionInput Left { get; set; }

        public ActionInput Right { get; set; }

        public ActionInput Enter { get; set; }

        public ActionInput Back { get; set; }

        #endregion
    }
}
