namespace Gardalia.Exceptions
{
    public class MapNotFoundException : GardaliaException
    {
        private string _path;
        /// <summary>
        /// The path is kept only in MapPath. Message stays the default text.
        /// </summary>
        public MapNotFoundException(string path) : base() {
            _path = path;
        }

        /// <summary>
        /// Path of the map file that couldn't be found / opened
        /// </summary>
        public string MapPath
        {
            get
            {
                return _path;
            }
        }

    }
}//END NS
