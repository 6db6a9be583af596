using System;
using System.IO;
using System.Windows.Media.Imaging;
using NorleLor.Logic.Functions.Interfaces;

namespace NorleLor.Logic.Functions
{
    /// <summary>
    /// Loads the behaviour icons from the folder the sync downloads them to
    /// </summary>
    public class ImageManager : IGetImage
    {
        private const string ICON_FOLDER = "icons";

        /// <summary>
        /// Gets the icon of a behaviour.
        /// </summary>
        /// <param name="imageName">The file name of the icon</param>
        /// <returns>The icon, or null when there is no such file</returns>
        public BitmapImage GetBehaviourIcon(string imageName)
        {
            // Icons sit under an "icons" folder in the user's Pictures folder. If imageName is a
            // rooted path, Path.Combine drops the earlier parts.
            var src = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), ICON_FOLDER, imageName);

            if (!File.Exists(src))
            {
                return null;
            }

            return new BitmapImage(new Uri(src));
        }
    }
}
