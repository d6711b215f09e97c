// STAND-IN: replaces the three controls of the Xceed WPF Toolkit (a NuGet package not served
// here) that the program's views use, under the toolkit's XAML namespace. Plain working controls:
// a text box with a watermark, a password box and an integer box.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
	/// <summary>Text box that shows a hint while it is empty</summary>
	public class WatermarkTextBox : TextBox
	{
		public static readonly DependencyProperty WatermarkProperty =
			DependencyProperty.Register(nameof(Watermark), typeof(object), typeof(WatermarkTextBox), new PropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).UpdateWatermark()));

		public object Watermark
		{
			get => GetValue(WatermarkProperty);
			set => SetValue(WatermarkProperty, value);
		}

		public WatermarkTextBox()
		{
			TextChanged += (s, e) => UpdateWatermark();
		}

		private void UpdateWatermark()
		{
			if (string.IsNullOrEmpty(Text) && Watermark != null)
				Background = new VisualBrush(new TextBlock { Text = Watermark.ToString(), Foreground = Brushes.Gray, Margin = new Thickness(2, 0, 0, 0) })
				{ AlignmentX = AlignmentX.Left, Stretch = Stretch.None };
			else
				ClearValue(BackgroundProperty);
		}
	}

	/// <summary>Password box</summary>
	public class WatermarkPasswordBox : ContentControl
	{
		private readonly PasswordBox _box = new PasswordBox();

		public WatermarkPasswordBox()
		{
			Content = _box;
		}

		public string Password
		{
			get => _box.Password;
			set => _box.Password = value;
		}
	}

	/// <summary>Box for a whole number not below Minimum</summary>
	public class IntegerUpDown : TextBox
	{
		public static readonly DependencyProperty ValueProperty =
			DependencyProperty.Register(nameof(Value), typeof(int?), typeof(IntegerUpDown),
				new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((IntegerUpDown)d).Text = e.NewValue?.ToString()));

		public int? Value
		{
			get => (int?)GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		public int Minimum { get; set; } = int.MinValue;

		public IntegerUpDown()
		{
			TextChanged += (s, e) =>
			{
				if (int.TryParse(Text, out int value))
					Value = value < Minimum ? Minimum : value;
				else if (string.IsNullOrEmpty(Text))
					Value = null;
			};
		}
	}
}
