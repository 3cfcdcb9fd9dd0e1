// Stand-in for the Lottie.Forms package, which no registry serves here: only the members RensaDex calls.
// Nothing is drawn; PlayMinAndMaxFrame only records the frames it was asked to play.
using System;
using Xamarin.Forms;

namespace Lottie.Forms
{
    public class AnimationView : View
    {
        public static readonly BindableProperty AnimationProperty =
            BindableProperty.Create(nameof(Animation), typeof(string), typeof(AnimationView), null);

        public static readonly BindableProperty AutoPlayProperty =
            BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(AnimationView), false);

        public event EventHandler Clicked;

        public AnimationView()
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) => Clicked?.Invoke(this, EventArgs.Empty);
            GestureRecognizers.Add(tap);
        }

        public string Animation
        {
            get { return (string)GetValue(AnimationProperty); }
            set { SetValue(AnimationProperty, value); }
        }

        public bool AutoPlay
        {
            get { return (bool)GetValue(AutoPlayProperty); }
            set { SetValue(AutoPlayProperty, value); }
        }

        public int MinFrame { get; private set; }

        public int MaxFrame { get; private set; }

        public void PlayMinAndMaxFrame(int minFrame, int maxFrame)
        {
            MinFrame = minFrame;
            MaxFrame = maxFrame;
        }
    }
}
