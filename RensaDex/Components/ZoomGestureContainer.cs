/*
 * Attaches a single pinch recognizer whose updates drive the content's Scale. StartScale carries
 * the scale from one Running update to the next, and each update's factor is multiplied in.
 */
using System;
using Xamarin.Forms;

namespace RensaDex.Components
{
    /// <summary>
    /// Scales its content with a pinch, from 1 to 4 times, around the pinch origin; raises
    /// PinchStarted and PinchEnded so pages can stop swiping while a pinch runs.
    /// </summary>
    public class ZoomGestureContainer : ContentView
    {
        public event EventHandler PinchStarted;
        public event EventHandler PinchEnded;

        private double StartScale = 1;

        public ZoomGestureContainer()
        {
            PinchGestureRecognizer pinch = new PinchGestureRecognizer();
            pinch.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinch);
        }

        private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            // With no content there is nothing to scale, so neither event is raised.
            if (Content == null) return;

            switch (e.Status)
            {
                case GestureStatus.Started:
                    // Resumes from the content's current scale, so a second pinch continues where
                    // the first stopped rather than from 1.
                    StartScale = Content.Scale;
                    Content.AnchorX = e.ScaleOrigin.X;
                    Content.AnchorY = e.ScaleOrigin.Y;
                    PinchStarted?.Invoke(this, EventArgs.Empty);
                    break;
                case GestureStatus.Running:
                    // From a scale of 2, a factor of 3 gives 6, clamped to 4; a factor of 0.4
                    // gives 0.8, clamped to 1.
                    StartScale = Math.Max(1, Math.Min(4, StartScale * e.Scale));
                    Content.Scale = StartScale;
                    break;
                case GestureStatus.Completed:
                case GestureStatus.Canceled:
                    PinchEnded?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }
    }
}
