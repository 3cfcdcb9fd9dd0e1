/*
 * Shows a Lottie animation as a toggle. IsChecked is bindable and two-way by default. Setting it
 * to true plays the animation through, and setting it to false returns the animation to its
 * opening frames.
 */
using Lottie.Forms;
using Xamarin.Forms;

namespace RensaDex
{
    public class FancyBox : AnimationView
    {
        public static readonly BindableProperty IsCheckedProperty =
                BindableProperty.Create(
                    propertyName: "IsChecked",
                    returnType: typeof(bool),
                    declaringType: typeof(FancyBox),
                    defaultValue: null,
                    defaultBindingMode: BindingMode.TwoWay,
                    validateValue: null,
                    propertyChanged: IsCheckedChanged
                    );

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        private static void IsCheckedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            FancyBox AnimatedBox = bindable as FancyBox;

            if (AnimatedBox == null) return;

            // True plays frames 0 to 60. False plays only frames 0 to 1, which leaves the view at
            // its start.
            if ((bool)newValue)
                AnimatedBox.PlayMinAndMaxFrame(0, 60);
            else
                AnimatedBox.PlayMinAndMaxFrame(0, 1);
        }

        public FancyBox()
        {
            Animation = "preferite.json";
        }
    }
}
