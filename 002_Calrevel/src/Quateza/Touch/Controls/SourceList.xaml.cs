using System;
using System.Windows;
using System.Windows.Controls;
using Calrevel.Quateza.Touch.DataObjects;
using Calrevel.Quateza.Touch.ViewModels;

namespace Calrevel.Quateza.Touch.Controls
{
    public partial class SourceList : UserControl
    {
        public SourceList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Moves the row's source to the first layer: SourceReorderedCommand takes the layer to
        /// move and the position to move it to.
        /// </summary>
        private void MoveToFirstButton_Click(object sender, RoutedEventArgs e)
        {
            var source = (QuatezaInputInfoWrapper)((FrameworkElement)sender).DataContext;
            ((WhiteboardViewModel)DataContext).SourceReorderedCommand.Execute(new Tuple<int, int>(source.InputInfo.LayerIndex, 0));
        }
    }
}
