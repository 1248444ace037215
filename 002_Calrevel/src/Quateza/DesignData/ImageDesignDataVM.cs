/*
 * Fixed sample data for a design-time image view. It holds twenty copies of one packaged image and
 * a page list numbered 1 to 5, with page 1 selected. The collections notify when items are added,
 * but reassigning a property raises no change notification.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

namespace Calrevel.Quateza.DesignData
{
    public class ImageDesignDataVM
    {
        public ObservableCollection<BitmapImage> Images { get; set; }
        public ObservableCollection<int> Pages { get; set; }
        public int SelectedPage { get; set; }

        public ImageDesignDataVM()
        {
            Images = new ObservableCollection<BitmapImage>();
            // Each pass builds its own BitmapImage from the same pack URI, so the list holds
            // twenty separate objects showing one picture.
            for (int i = 0; i < 20; ++i)
            {
                // TestImage.jpg must be built as a Resource in the QuatezaTouchControls assembly,
                // or the pack URI fails.
                BitmapImage bmp = new BitmapImage(new Uri("pack://application:,,,/QuatezaTouchControls;component/DesignData/TestImage.jpg", UriKind.Absolute));
                Images.Add(bmp);
            }

            Pages = new ObservableCollection<int>();
            // The loop runs i from 0 to 4, so each entry is i+1 and Pages holds 1 through 5.
            for (int i = 0; i < 5; ++i)
                Pages.Add(i+1);

            // Matches the first entry in Pages.
            SelectedPage = 1;
        }
    }
}
