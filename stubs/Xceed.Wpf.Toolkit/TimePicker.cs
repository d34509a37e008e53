/*
 * Stand-in for the Extended WPF Toolkit (not served by NuGet): only the TimePicker the windows
 * use. It is a text box that shows its Value as HH:mm and reads a typed H:mm back into Value
 * (keeping Value's date), or null when the text is no time.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class TimePicker : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(DateTime?), typeof(TimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((TimePicker)d).ShowValue()));

        public DateTime? Value
        {
            get => (DateTime?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        private bool Showing, Reading;

        private void ShowValue()
        {
            if (Reading)
            {
                return;
            }
            Showing = true;
            Text = Value?.ToString("HH:mm") ?? "";
            Showing = false;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (Showing)
            {
                return;
            }
            var date = (Value ?? DateTime.Today).Date;
            Reading = true;
            Value = DateTime.TryParseExact(Text, new[] { "H:mm", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
                ? date + time.TimeOfDay
                : (DateTime?)null;
            Reading = false;
        }
    }
}
