/*
 * Holds plain data for slider controls: a Slider paired with a label of any type, the range, tick
 * spacing, default value and label text used to set up a slider, and a generic pair of minimum and
 * maximum values.
 */
using System.Windows.Controls;

namespace EcuSimulator.Utilities
{
    internal class SliderLabelPairing<T>
    {
        public Slider slider;
        public T label;
        public SliderLabelPairing(Slider slider, T label)
        {
            this.slider = slider;
            this.label = label;
        }
    }

    public class SliderTextProperties
    {
        public double SliderMin { get; set; }
        public double SliderMax { get; set; }
        public double SliderTickFreq { get; set; }
        public double SliderDefaultValue { get; set; }
        public string LabelContent { get; set; }
    }

    public class MinMax<T>
    {
        public T Min { get; set; }
        public T Max { get; set; }

        public MinMax(T min, T max)
        {
            Min = min;
            Max = max;
        }
    }
}
