using System.Windows;
using System.Windows.Controls;

namespace Calrevel.Quateza.Touch.Controls
{
    public partial class AnnotationMenu : UserControl
    {
        /// <summary>
        /// Defaults to false, matching the collapse begun in the constructor. The callback runs
        /// only when the value changes, so assigning false while it is already false starts no
        /// storyboard.
        /// </summary>
        public static readonly DependencyProperty ShowPaletteProperty =
             DependencyProperty.Register("ShowPalette", typeof(bool), typeof(AnnotationMenu), new PropertyMetadata(false, ShowPaletteChanged));

        public bool ShowPalette
        {
            get { return (bool)this.GetValue(ShowPaletteProperty); }
            set { this.SetValue(ShowPaletteProperty, value); }
        }

        public AnnotationMenu()
        {
            InitializeComponent();
            // this properly removes the palette initially
            // usually a new element would be visible by default
            // but this is okay because SetValue will change/trigger it
            // without it, if you use ShowPalette = true initially,
            // it will not show
            ((System.Windows.Media.Animation.Storyboard)Resources["CollapseStoryboard"]).Begin();
        }

        private static void ShowPaletteChanged (DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AnnotationMenu control = (AnnotationMenu) d;

            System.Windows.Media.Animation.Storyboard sb = null;
            if ((bool)e.NewValue == true)
            {
                sb = (System.Windows.Media.Animation.Storyboard)control.Resources["VisibleStoryboard"];
            }
            else
            {
                sb = (System.Windows.Media.Animation.Storyboard)control.Resources["CollapseStoryboard"];
            }
            // Each change begins the storyboard for the new value, and the collapse or reveal is
            // played as an animation.
            sb.Begin();
        }
    }
}
