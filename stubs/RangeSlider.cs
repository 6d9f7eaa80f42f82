// Stand-in for UserControlFun.RangeSlider, an outside library that no registry serves: two
// sliders over one range, the lower never above the upper.
using System.Windows.Controls;

namespace UserControlFun
{
    public class RangeSlider : UserControl
    {
        public readonly Slider LowerSlider = new Slider();
        public readonly Slider UpperSlider = new Slider();

        public RangeSlider()
        {
            StackPanel sliders = new StackPanel();
            sliders.Children.Add(this.LowerSlider);
            sliders.Children.Add(this.UpperSlider);
            this.Content = sliders;
            // A thumb moved past the other takes the other along.
            this.LowerSlider.ValueChanged += delegate
            {
                if (this.LowerSlider.Value > this.UpperSlider.Value)
                    this.UpperSlider.Value = this.LowerSlider.Value;
            };
            this.UpperSlider.ValueChanged += delegate
            {
                if (this.UpperSlider.Value < this.LowerSlider.Value)
                    this.LowerSlider.Value = this.UpperSlider.Value;
            };
        }

        public double Minimum
        {
            get { return this.LowerSlider.Minimum; }
            set
            {
                this.LowerSlider.Minimum = value;
                this.UpperSlider.Minimum = value;
            }
        }

        public double Maximum
        {
            get { return this.LowerSlider.Maximum; }
            set
            {
                this.LowerSlider.Maximum = value;
                this.UpperSlider.Maximum = value;
            }
        }
    }
}
