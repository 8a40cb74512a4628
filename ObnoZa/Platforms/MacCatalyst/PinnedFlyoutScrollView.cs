using CoreGraphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;

namespace ObnoZa.Platforms.MacCatalyst
{
    public sealed class PinnedFlyoutScrollViewHandler : ScrollViewHandler
    {
        protected override MauiScrollView CreatePlatformView() => new PinnedFlyoutScrollView();
    }

    /// <summary>
    /// Scroll view that never moves upward after it has been laid out lower in its parent.
    /// </summary>
    public sealed class PinnedFlyoutScrollView : MauiScrollView
    {
        /// <summary>
        /// Only ever grows; stays zero until the frame has had a positive top.
        /// </summary>
        private nfloat _targetTop;

        public override void LayoutSubviews()
        {
            base.LayoutSubviews();

            // Remember the largest top offset seen so far and keep the view pinned there,
            // so later layout passes cannot move it back.
            var currentTop = Frame.Top;
            if (currentTop > _targetTop)
                _targetTop = currentTop;

            if (_targetTop <= 0)
                return;

            var expectedCenterY = _targetTop + Bounds.Height / 2;
            // The half-point tolerance skips resetting Center for sub-pixel differences, so layout
            // does not keep reassigning it.
            if (Math.Abs(Center.Y - expectedCenterY) > 0.5f)
                Center = new CGPoint(Center.X, expectedCenterY);
        }
    }
}
