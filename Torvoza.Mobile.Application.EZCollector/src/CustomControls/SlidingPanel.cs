using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    /// <summary>
    /// A panel sliding up from the bottom of the collect page over the map (feature list, current feature, nested feature).
    /// It stands at one of four heights: collapsed (only its header shows), two intermediate ones and expanded
    /// (the height of its parent less ExpandedHeightOffset).
    /// </summary>
    public class SlidingPanel : ContentView
    {
        private double m_CollapsedHeight;
        private double m_IntermediateHeight1;
        private double m_IntermediateHeight2;
        private double m_ExpandedHeightOffset;

        // a change of the height of the current state moves the panel at once
        public double CollapsedHeight { get => m_CollapsedHeight; set { m_CollapsedHeight = value; Resize(); } }
        public double IntermediateHeight1 { get => m_IntermediateHeight1; set { m_IntermediateHeight1 = value; Resize(); } }
        /// <summary>0 when the panel has no second intermediate height: Intermediate2 then stands at IntermediateHeight1.</summary>
        public double IntermediateHeight2 { get => m_IntermediateHeight2; set { m_IntermediateHeight2 = value; Resize(); } }
        public double ExpandedHeightOffset { get => m_ExpandedHeightOffset; set { m_ExpandedHeightOffset = value; Resize(); } }

        public SlidingPanelHeaderEnum HeaderType { get; set; } = SlidingPanelHeaderEnum.SlideIndicator;

        /// <summary>
        /// Only SetState changes the state; Resize keeps the state and only re-applies its height.
        /// </summary>
        public SlidingPanelStateEnum PanelState { get; private set; } = SlidingPanelStateEnum.Collapsed;

        public event EventHandler OnPanelStateChanged;

        public SlidingPanel()
        {
            // Anchored at the bottom of the parent, so a larger HeightRequest makes the panel grow
            // upward over the map.
            VerticalOptions = LayoutOptions.End;
        }

        /// <summary>Opens the panel up to the state given (nothing when it already stands higher).</summary>
        public Task Expand(SlidingPanelStateEnum state)
        {
            // Compares by the enum's declared order, so the states must be declared from lowest to
            // highest.
            if (state > PanelState)
                SetState(state);
            return Task.CompletedTask;
        }

        /// <summary>Closes the panel down to the state given (nothing when it already stands lower).</summary>
        public Task Collapse(SlidingPanelStateEnum state)
        {
            if (state < PanelState)
                SetState(state);
            return Task.CompletedTask;
        }

        /// <summary>Sets the height again for the current state (after a change of the heights or of the page size).</summary>
        public Task Resize()
        {
            // Raises no OnPanelStateChanged, because the state itself does not change.
            HeightRequest = GetHeightForState(PanelState);
            return Task.CompletedTask;
        }

        private void SetState(SlidingPanelStateEnum state)
        {
            PanelState = state;
            // The height is set before the event, so handlers already see the new HeightRequest.
            HeightRequest = GetHeightForState(state);
            OnPanelStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private double GetHeightForState(SlidingPanelStateEnum state)
        {
            switch (state)
            {
                case SlidingPanelStateEnum.Collapsed:
                    return CollapsedHeight;
                case SlidingPanelStateEnum.Intermediate1:
                    return IntermediateHeight1;
                case SlidingPanelStateEnum.Intermediate2:
                    // Any value of 0 or less falls back: IntermediateHeight2 = 0 and
                    // IntermediateHeight1 = 200 give 200.
                    return IntermediateHeight2 > 0 ? IntermediateHeight2 : IntermediateHeight1;
                default:
                    // expanded: all the parent's height but the offset (-1, the content's own height, before the first layout)
                    double parentHeight = (Parent as VisualElement)?.Height ?? -1;
                    // Example: parent 800 high and offset 60 give 740. A parent height of 0 or -1
                    // before layout gives -1.
                    return parentHeight > 0 ? parentHeight - ExpandedHeightOffset : -1;
            }
        }
    }
}
