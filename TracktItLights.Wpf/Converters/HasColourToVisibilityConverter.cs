/*
 * Declares an internal class whose only member is an empty constructor.
 */
namespace TracktItLights.Wpf.Converters
{
    internal class HasColourToVisibilityConverter
    {
        public HasColourToVisibilityConverter()
        {
        }
    }
}
