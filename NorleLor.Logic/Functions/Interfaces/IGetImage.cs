/*
 * Declares loading a behaviour icon by image name as a WPF BitmapImage.
 */
using System.Windows.Media.Imaging;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IGetImage
    {
        BitmapImage GetBehaviourIcon(string imageName);
    }
}
