/*
 * Gives Mac Catalyst MAUI controls macOS cursors: a pointing hand over enabled tappable controls,
 * and an open or closed hand over sliders and scroll indicators.
 * UseHandCursorOnInteractiveControls appends mapper actions that attach hover gesture recognizers
 * to each handler's native view, and the recognizer callbacks set the NSCursor through raw
 * objc_msgSend calls. A press can end the hover gesture, so the slider and scrollbar paths also
 * run a 20 ms timer that polls NSEvent's pressed mouse buttons to switch between open hand, closed
 * hand and arrow. The static GrabbingScrollbar flag is shared between the scrollbar timers and the
 * web view overlay's hit test. Each recognizer subclass acts as a marker, so repeated mapper runs
 * find it and do not attach a second one.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using CoreFoundation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using UIKit;
using WebKit;

namespace ObnoZa.Platforms.MacCatalyst
{
    internal static class PointerCursorExtensions
    {
        /// <summary>
        /// Key under which every appended mapping action below is registered in its handler's
        /// mapper.
        /// </summary>
        const string MapperKey = "ObnoZaHandCursor";

        // True while the user is dragging a scroll indicator. The overlay stays hit-testable during
        // that drag (see ScrollbarHoverOverlay.HitTest).
        static volatile bool GrabbingScrollbar;

        /// <summary>
        /// Binds objc_msgSend for messages with no arguments and a pointer-sized result; it is used
        /// both for class messages (pressedMouseButtons, the NSCursor factories) and for the
        /// instance message set.
        /// </summary>
        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        static extern IntPtr IntPtr_objc_msgSend(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// The appended actions run whenever a handler maps its view, which can happen more than
        /// once for the same native view, so every attach helper first checks for its own
        /// recognizer type.
        /// </summary>
        public static void UseHandCursorOnInteractiveControls()
        {
            // Buttons and the other controls up to RadioButton always get the recognizer; whether
            // the hand or the arrow shows is decided at hover time from UIControl.Enabled.
            Microsoft.Maui.Handlers.ButtonHandler.Mapper.AppendToMapping(MapperKey, (handler, _) => AddPointerInteraction(handler.PlatformView));
            Microsoft.Maui.Handlers.ImageButtonHandler.Mapper.AppendToMapping(MapperKey, (handler, _) => AddPointerInteraction(handler.PlatformView));
            Microsoft.Maui.Handlers.PickerHandler.Mapper.AppendToMapping(MapperKey, (handler, _) => AddPointerInteraction(handler.PlatformView));
            Microsoft.Maui.Handlers.CheckBoxHandler.Mapper.AppendToMapping(MapperKey, (handler, _) => AddPointerInteraction(handler.PlatformView));
            Microsoft.Maui.Handlers.SwitchHandler.Mapper.AppendToMapping(MapperKey, (handler, _) => AddPointerInteraction(handler.PlatformView));
            Microsoft.Maui.Handlers.RadioButtonHandler.Mapper.AppendToMapping(MapperKey, (handler, _) => AddPointerInteraction(handler.PlatformView));
            // Sliders get the open/closed grab cursor instead of the pointing hand.
            Microsoft.Maui.Handlers.SliderHandler.Mapper.AppendToMapping(MapperKey, (handler, _) => AddSliderGrabCursor(handler.PlatformView));
            // Labels, borders, images and layouts show the hand only if they have a tap gesture
            // recognizer at the moment the mapping runs.
            Microsoft.Maui.Handlers.LabelHandler.Mapper.AppendToMapping(MapperKey, (handler, view) => AddPointerIfTappable(handler.PlatformView, view));
            Microsoft.Maui.Handlers.BorderHandler.Mapper.AppendToMapping(MapperKey, (handler, view) => AddPointerIfTappable(handler.PlatformView, view));
            Microsoft.Maui.Handlers.ImageHandler.Mapper.AppendToMapping(MapperKey, (handler, view) => AddPointerIfTappable(handler.PlatformView, view));
            Microsoft.Maui.Handlers.LayoutHandler.Mapper.AppendToMapping(MapperKey, (handler, view) => AddPointerIfTappable(handler.PlatformView, view));
            Microsoft.Maui.Controls.Handlers.Items.CollectionViewHandler.Mapper.AppendToMapping(MapperKey, (handler, view) =>
            {
                // With SelectionMode.None items are not selectable, so only the scrollbar cursor
                // is added.
                if (view is not null && view.SelectionMode != Microsoft.Maui.Controls.SelectionMode.None)
                {
                    AddPointerInteraction(handler.PlatformView);
                }

                AddScrollbarCursorWhenReady(handler.PlatformView);
            });
            // For ScrollView the platform view is itself the UIScrollView, so no subtree search or
            // deferral is needed.
            Microsoft.Maui.Handlers.ScrollViewHandler.Mapper.AppendToMapping(MapperKey, (handler, _) => AddScrollbarCursor(handler.PlatformView));

            // WKWebView manages its own rendering, so the scroll indicators are tracked through an
            // overlay placed over its right edge.
            Microsoft.Maui.Handlers.WebViewHandler.Mapper.AppendToMapping(MapperKey, (handler, _) => AddWebViewScrollbarCursor(handler.PlatformView));
        }

        // A vertical strip over the right edge of a web view that shows the grab cursor over the
        // web view's scroll indicator. While the mouse is pressed outside a scrollbar drag the strip
        // is transparent to hit testing, so taps and drags still reach the web content.
        static void AddWebViewScrollbarCursor(WKWebView webView)
        {
            if (webView is null)
            {
                return;
            }

            // The mapper can run more than once for the same native view. Without this check each
            // run would stack another overlay on top of the previous ones.
            if (webView.Subviews.Any(v => v is ScrollbarHoverOverlay))
            {
                return;
            }

            var overlay = new ScrollbarHoverOverlay
            {
                BackgroundColor = UIColor.Clear,
                TranslatesAutoresizingMaskIntoConstraints = false
            };

            webView.AddSubview(overlay);

            // The strip is 15 points wide and pinned to the trailing, top and bottom edges, so it
            // follows the web view through resizes.
            NSLayoutConstraint.ActivateConstraints([
                overlay.TrailingAnchor.ConstraintEqualTo(webView.TrailingAnchor),
                overlay.TopAnchor.ConstraintEqualTo(webView.TopAnchor),
                overlay.BottomAnchor.ConstraintEqualTo(webView.BottomAnchor),
                overlay.WidthAnchor.ConstraintEqualTo(15)
            ]);

            // The recognizer goes on the overlay, but indicator lookup runs against the web view's
            // scroll view, with hover locations converted into that view's coordinates.
            AttachScrollbarCursor(overlay, webView.ScrollView);
        }

        // The overlay is invisible to hit testing while a mouse button is pressed, unless a scroll
        // indicator drag is in progress; then it stays hit-testable so the grab cursor is kept.
        internal sealed class ScrollbarHoverOverlay : UIView
        {
            /// <summary>
            /// With no button down the overlay returns itself and receives hover events; returning
            /// null when a press starts outside a grab lets UIKit deliver the press to the web
            /// content beneath it.
            /// </summary>
            public override UIView? HitTest(CGPoint point, UIEvent? uievent)
                => IsMousePressed() && !GrabbingScrollbar
                    ? null
                    : base.HitTest(point, uievent);
        }

        static void AddPointerIfTappable(UIView element, object view)
        {
            // Only a TapGestureRecognizer counts; views with only other gesture recognizers keep
            // the default cursor.
            if (view is Microsoft.Maui.Controls.View mauiView &&
                mauiView.GestureRecognizers.Any(g => g is Microsoft.Maui.Controls.TapGestureRecognizer))
            {
                AddPointerInteraction(element);
            }
        }

        static void AddPointerInteraction(UIView element)
        {
            // A marker recognizer already present means this view was handled on an earlier
            // mapping run.
            if (element == null || element.GestureRecognizers?.Any(g => g is HandCursorHoverRecognizer) == true)
            {
                return;
            }

            // The cursor is set by the hover recognizer; UIKit's own pointer effect on buttons is
            // turned off.
            if (element is UIButton button)
            {
                button.PointerInteractionEnabled = false;
            }
            
            var hover = new HandCursorHoverRecognizer(recognizer =>
            {
                // Read on every callback, so a control disabled after mapping shows the arrow
                // without remapping; views that are not UIControls count as enabled.
                var enabled = recognizer.View is not UIControl control || control.Enabled;

                switch (recognizer.State)
                {
                    case UIGestureRecognizerState.Began:
                    case UIGestureRecognizerState.Changed:
                        SetCursor(enabled ? "pointingHandCursor" : "arrowCursor");
                        break;
                    case UIGestureRecognizerState.Ended:
                    case UIGestureRecognizerState.Cancelled:
                    case UIGestureRecognizerState.Failed:
                        SetCursor("arrowCursor");
                        break;
                }
            });

            // Recognizing together with other recognizers keeps the hover from blocking taps or
            // other gestures on the same view.
            hover.ShouldRecognizeSimultaneously = (_, _) => true;
            element.AddGestureRecognizer(hover);
        }

        static void AddScrollbarCursorWhenReady(UIView? root)
        {
            if (root is null)
            {
                return;
            }

            // Collection view content can attach after mapper callbacks, so the scroll view is
            // looked up from the handler subtree on the main queue; attachment is idempotent.
            DispatchQueue.MainQueue.DispatchAsync(() => AddScrollbarCursor(FindScrollView(root)));
        }

        /// <summary>
        /// Depth-first search that returns the view itself if it is a UIScrollView, otherwise the
        /// first one found among its subviews in order, or null when the subtree has none.
        /// </summary>
        static UIScrollView? FindScrollView(UIView view)
        {
            if (view is UIScrollView scrollView)
            {
                return scrollView;
            }

            foreach (var sub in view.Subviews)
            {
                if (FindScrollView(sub) is { } found)
                {
                    return found;
                }
            }

            return null;
        }

        static void AddScrollbarCursor(UIScrollView? scrollView)
        {
            if (scrollView is null)
            {
                return;
            }

            // For a plain scroll view the recognizer and the indicators live on the same view.
            AttachScrollbarCursor(scrollView, scrollView);
        }

        // attachTo is the view that gets the hover recognizer; scrollView is where the indicator
        // subviews live. They differ for WKWebView, where an overlay gets the recognizer.
        static void AttachScrollbarCursor(UIView attachTo, UIScrollView scrollView)
        {
            // Deduplicates per attachTo view, so a web view overlay and its scroll view are
            // tracked independently.
            if (attachTo.GestureRecognizers?.Any(g => g is ScrollbarHoverRecognizer) == true)
            {
                return;
            }

            // Track hover and grab state and set the cursor directly.
            var hovering = false;
            // These locals are captured by the timer and recognizer closures, giving each attached
            // view its own hover, grab and timer state.
            var grabbing = false;
            NSTimer? pressTimer = null;

            void StopTimer()
            {
                pressTimer?.Invalidate();
                pressTimer = null;
            }

            void StartTimer()
            {
                // At most one timer runs per attached view; repeated Began/Changed callbacks reuse
                // it.
                if (pressTimer is not null)
                    return;

                // Polls every 0.02 s (50 times a second): while grabbing it holds the closed hand
                // until release, while hovering it watches for a press, and otherwise it stops
                // itself.
                pressTimer = NSTimer.CreateRepeatingTimer(0.02, _ =>
                {
                    if (grabbing)
                    {
                        if (IsMousePressed())
                        {
                            SetCursor("closedHandCursor");
                        }
                        else
                        {
                            // On release the cursor returns to the open hand if the pointer is
                            // still over the indicator, else to the arrow.
                            grabbing = false;
                            GrabbingScrollbar = false;
                            SetCursor(hovering ? "openHandCursor" : "arrowCursor");
                        }
                    }
                    else if (hovering)
                    {
                        if (IsMousePressed())
                        {
                            grabbing = true;
                            GrabbingScrollbar = true;
                            SetCursor("closedHandCursor");
                        }
                    }
                    else
                    {
                        // The timer stops only once the pointer is neither over the indicator nor
                        // dragging, so it keeps running for the whole hover.
                        StopTimer();
                    }
                });

                // Default run-loop mode pauses while AppKit tracks the click.
                NSRunLoop.Main.AddTimer(pressTimer, NSRunLoopMode.Common);
            }

            // Hover callbacks decide the cursor only when no drag is in progress; the timer
            // handles the transitions caused by pressing and releasing.
            var recognizer = new ScrollbarHoverRecognizer(r =>
            {
                // During a drag the timer owns the cursor; hover callbacks only update hovering so
                // a pointer leaving the indicator mid-drag does not reset it to the arrow.
                if (grabbing)
                {
                    hovering = (r.State == UIGestureRecognizerState.Began || r.State == UIGestureRecognizerState.Changed)
                        && IsOverScrollIndicator(scrollView, r.LocationInView(scrollView));
                    return;
                }

                switch (r.State)
                {
                    case UIGestureRecognizerState.Began:
                    case UIGestureRecognizerState.Changed:
                        // Location is taken in scroll view coordinates, the same space as the
                        // indicator frames tested in IsOverScrollIndicator.
                        var over = IsOverScrollIndicator(scrollView, r.LocationInView(scrollView));

                        if (over)
                        {
                            SetCursor("openHandCursor");
                            // The timer starts only over an indicator, so hovering elsewhere in
                            // the content never polls the mouse.
                            StartTimer();
                        }
                        else if (hovering)
                        {
                            // The arrow is set only on leaving an indicator, so moving around the
                            // content does not overwrite the cursor on every hover update.
                            SetCursor("arrowCursor");
                        }

                        hovering = over;
                        break;
                    case UIGestureRecognizerState.Ended:
                    case UIGestureRecognizerState.Cancelled:
                    case UIGestureRecognizerState.Failed:
                        // A press often ends the hover gesture. If the pointer was over the
                        // indicator at that moment, this is the start of a drag rather than an
                        // exit, so the state moves to grabbing and skips the arrow cursor below.
                        if (hovering && IsMousePressed())
                        {
                            grabbing = true;
                            GrabbingScrollbar = true;
                            // The hover has ended; a hover report during the drag sets it again.
                            hovering = false;
                            SetCursor("closedHandCursor");
                            StartTimer();
                            break;
                        }
                        else if (hovering)
                        {
                            // An exit with no press leaves the indicator's open hand behind, so it
                            // is reset to the arrow.
                            SetCursor("arrowCursor");
                        }

                        hovering = false;
                        break;
                }
            });

            recognizer.ShouldRecognizeSimultaneously = (_, _) => true;
            attachTo.AddGestureRecognizer(recognizer);
        }

        /// <summary>
        /// Same open/closed hand state machine as the scrollbar path, but the whole slider counts
        /// as the grab area and the shared GrabbingScrollbar flag is not touched.
        /// </summary>
        static void AddSliderGrabCursor(UISlider? slider)
        {
            if (slider is null ||
                slider.GestureRecognizers?.Any(g => g is SliderGrabHoverRecognizer) == true)
            {
                return;
            }

            var hovering = false;
            var grabbing = false;
            NSTimer? pressTimer = null;

            void StopTimer()
            {
                pressTimer?.Invalidate();
                pressTimer = null;
            }

            void StartTimer()
            {
                if (pressTimer is not null)
                    return;

                pressTimer = NSTimer.CreateRepeatingTimer(0.02, _ =>
                {
                    if (grabbing)
                    {
                        if (IsMousePressed())
                        {
                            SetCursor("closedHandCursor");
                        }
                        else
                        {
                            grabbing = false;
                            SetCursor(hovering ? "openHandCursor" : "arrowCursor");
                        }
                    }
                    else if (hovering)
                    {
                        if (IsMousePressed())
                        {
                            grabbing = true;
                            SetCursor("closedHandCursor");
                        }
                    }
                    else
                    {
                        StopTimer();
                    }
                });

                NSRunLoop.Main.AddTimer(pressTimer, NSRunLoopMode.Common);
            }

            var recognizer = new SliderGrabHoverRecognizer(r =>
            {
                if (grabbing)
                {
                    // No location test here: any active hover over the slider counts as hovering.
                    hovering = r.State == UIGestureRecognizerState.Began || r.State == UIGestureRecognizerState.Changed;
                    return;
                }

                var enabled = r.View is not UIControl control || control.Enabled;

                switch (r.State)
                {
                    case UIGestureRecognizerState.Began:
                    case UIGestureRecognizerState.Changed:
                        SetCursor(enabled ? "openHandCursor" : "arrowCursor");
                        // A disabled slider shows the arrow and never starts the timer, so
                        // pressing it cannot enter the grab state.
                        hovering = enabled;

                        if (enabled)
                        {
                            StartTimer();
                        }
                        break;
                    case UIGestureRecognizerState.Ended:
                    case UIGestureRecognizerState.Cancelled:
                    case UIGestureRecognizerState.Failed:
                        // As with scrollbars, a hover that ends while the button is down is
                        // treated as the start of a thumb drag.
                        if (hovering && IsMousePressed())
                        {
                            grabbing = true;
                            hovering = false;
                            SetCursor("closedHandCursor");
                            StartTimer();
                            break;
                        }
                        else if (hovering)
                        {
                            SetCursor("arrowCursor");
                        }

                        hovering = false;
                        break;
                }
            });

            recognizer.ShouldRecognizeSimultaneously = (_, _) => true;
            slider.AddGestureRecognizer(recognizer);
        }

        /// <summary>
        /// Returns whether bit 0 of NSEvent's pressedMouseButtons mask is set (the primary button);
        /// if the NSEvent class cannot be found the result is false, so no grab state is ever
        /// entered.
        /// </summary>
        static bool IsMousePressed()
        {
            var cls = Class.GetHandle("NSEvent");
            if (cls == IntPtr.Zero) return false;
            IntPtr sel = Selector.GetHandle("pressedMouseButtons");
            return (IntPtr_objc_msgSend(cls, sel) & 1) != 0;
        }

        /// <summary>
        /// Looks only at direct subviews whose runtime class name contains "Scroller" and that are
        /// visible; an indicator with alpha at or below 0.01 has faded out and is skipped.
        /// </summary>
        static bool IsOverScrollIndicator(UIScrollView scrollView, CGPoint point)
        {
            foreach (var subview in scrollView.Subviews)
            {
                var cls = subview.Class;
                if (subview.Hidden || subview.Alpha <= 0.01 || cls?.Name?.Contains("Scroller") != true)
                {
                    continue;
                }
                // Frame is in the scroll view's bounds coordinates, the same space the caller's
                // point is in, so content offset needs no adjustment.
                if (subview.Frame.Contains(point))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// cursorSelector names an NSCursor class method; the returned cursor is made current by
        /// sending it set, and a zero class or cursor leaves the cursor unchanged.
        /// </summary>
        static void SetCursor(string cursorSelector)
        {
            var cls = Class.GetHandle("NSCursor");
            if (cls == IntPtr.Zero) return;
            IntPtr cursor = IntPtr_objc_msgSend(cls, Selector.GetHandle(cursorSelector));
            if (cursor == IntPtr.Zero) return;
            IntPtr_objc_msgSend(cursor, Selector.GetHandle("set"));
        }

        /// <summary>
        /// Adds no behaviour; the distinct type marks a view as already given the pointing-hand
        /// recognizer.
        /// </summary>
        sealed class HandCursorHoverRecognizer : UIHoverGestureRecognizer
        {
            public HandCursorHoverRecognizer(Action<UIHoverGestureRecognizer> action)
                : base(action)
            {
            }
        }

        /// <summary>
        /// Marker type that identifies the scrollbar recognizer when checking for duplicates.
        /// </summary>
        sealed class ScrollbarHoverRecognizer : UIHoverGestureRecognizer
        {
            public ScrollbarHoverRecognizer(Action<UIHoverGestureRecognizer> action)
                : base(action)
            {
            }
        }

        /// <summary>
        /// Marker type that identifies the slider recognizer when checking for duplicates.
        /// </summary>
        sealed class SliderGrabHoverRecognizer : UIHoverGestureRecognizer
        {
            public SliderGrabHoverRecognizer(Action<UIHoverGestureRecognizer> action)
                : base(action)
            {
            }
        }
    }
}
