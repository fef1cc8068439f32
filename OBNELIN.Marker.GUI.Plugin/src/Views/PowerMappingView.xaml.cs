/*
 * Lets the user edit power-mapping points on a chart with the mouse. A double-click on a point's
 * ellipse removes that point through the view model, and a single press starts dragging it. While
 * dragging, mouse moves turn the cursor position into chart data values and move the point;
 * releasing the button or leaving the chart ends the drag. The _draggedItem field carries the drag
 * state between these handlers.
 */
using OBNELIN.Shared.GUI;
using System.Windows.Input;

namespace OBNELIN.Marker.GUI.Plugin.Views;

public partial class PowerMappingView : BaseBindableView
{
    /// <summary>
    /// Null means no drag is active, so mouse moves change nothing.
    /// </summary>
    private PowerMappingPoint _draggedItem;

    public PowerMappingView()
    {
        InitializeComponent();
    }

    private void Ellipse_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var touchedPoint = (sender as System.Windows.Shapes.Ellipse)?.DataContext.To<Telerik.Charting.DataPoint>().DataItem as PowerMappingPoint;
        if (e.ClickCount == 2 && this.DataContext is PowerMappingViewModel viewModel)
        {
            viewModel.RemoveDataPointCommand.Execute(touchedPoint);
            e.Handled =  true;
        }
        else
        {
            _draggedItem = touchedPoint;
            // Marking the press handled stops later bubbling handlers from processing it.
            e.Handled = true;
        } 
    }

    private void RadCartesianChart_MouseMove(object sender, MouseEventArgs e)
    {
        if (_draggedItem != null)
        {
            UpdateTextBlock();
            var lc = (Telerik.Windows.Controls.RadCartesianChart)sender;
            // The vertical value is divided by 100, so an axis reading of 50 becomes a power of
            // 0.5, which the P0 format shows as 50 %.
            var point = lc.ConvertPointToData(e.GetPosition(lc));

            // Move the dragged point
            _draggedItem.TryMoveTo((int)(double)point.FirstValue, (double)point.SecondValue / 100);
        }
    }

    private void UpdateTextBlock()
    {
        // The label is cleared whenever no point is being dragged.
        TextBlockClickedEllipse.Text = _draggedItem == null
            ? ""
            : $"{_draggedItem.PixelValue} : {_draggedItem.Power:P0}";
    }

    private void RadCartesianChart_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _draggedItem = null;
        UpdateTextBlock();
    }

    private void RadCartesianChart_MouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving the chart also ends the drag, so a release outside it cannot leave a point
        // following the cursor.
        _draggedItem = null;
        UpdateTextBlock();
    }

    private void RadCartesianChart_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        var lc = (Telerik.Windows.Controls.RadCartesianChart)sender;
        var point = lc.ConvertPointToData(e.GetPosition(lc));

        if (this.DataContext is PowerMappingViewModel viewModel)
            viewModel.AddDataPointCommand.Execute(((int)(double)point.FirstValue, (double)point.SecondValue));
    }
}
