/*
 * CheckBox whose click order can be inverted. With InvertCheckStateOrder set, a click turns
 * checked into unchecked and turns both unchecked and indeterminate into checked, so clicks never
 * reach the indeterminate state.
 */
using System.Windows;
using System.Windows.Controls;

namespace GCHawkFirmwareUpgrader.UserControls
{
    public class CustomCheckBox : CheckBox
    {
        public static readonly DependencyProperty InvertCheckStateOrderProperty =
               DependencyProperty.Register(nameof(InvertCheckStateOrder), typeof(bool), typeof(CustomCheckBox), new UIPropertyMetadata(false));

        public bool InvertCheckStateOrder
        {
            get { return (bool)GetValue(InvertCheckStateOrderProperty); }
            set { SetValue(InvertCheckStateOrderProperty, value); }
        }

        protected override void OnToggle()
        {
            // When the flag is off, the base ToggleButton order applies, including the
            // indeterminate step when IsThreeState is set.
            if (InvertCheckStateOrder)
            {
                // inverted logic for clicking
                if (IsChecked == true)
                { IsChecked = false; }
                else if (IsChecked == false)
                { IsChecked = true; }
                else
                { IsChecked = true; }
            }
            else
            { base.OnToggle(); }
        }
    }
}
