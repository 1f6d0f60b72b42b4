/*
 * Holds WPF drawing data: a rectangle, a linear gradient brush, a width and a current flag. The
 * empty constructor leaves all of them at their defaults.
 */
using System.Windows;
using System.Windows.Media;

namespace Common.Models
{
    public class UIBurst
    {
        public Rect shape { get; set; }
        public LinearGradientBrush color { get; set; }
        public double width  { get; set; }
        public bool IsCurrent { get; set; }

        public UIBurst()
        {

        }
    }
}
