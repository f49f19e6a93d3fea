/*
 * WPF binding converters: bool to Visibility, bool and enum equality checks for radio-style
 * selection, available width to a column count, and bits per second to a speed label. The equality
 * converters read the expected value from the string ConverterParameter. Their ConvertBack returns
 * Binding.DoNothing unless the control is checked, so unchecking an option never writes a value
 * back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GarleDex.App.Converters
{
    /// <summary>
    /// 反转或直接将 bool 值映射为 WPF 的 <see cref="Visibility"/>。
    /// </summary>
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// 在保持正常绑定的同时，可将该转换器改成反义转换器。
        /// </summary>
        public bool Invert { get; set; }

        /// <summary>
        /// XOR with Invert: true gives Visible when Invert is false and Collapsed when it is true;
        /// null or a non-bool counts as false.
        /// </summary>
        public object Convert(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        ) => (value is true) ^ Invert ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Equality binds tighter than XOR, so this reads as (visibility == Visible) ^ Invert, and
        /// a value that is not a Visibility returns false even when Invert is set.
        /// </summary>
        public object ConvertBack(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        ) => value is Visibility visibility && visibility == Visibility.Visible ^ Invert;
    }

    /// <summary>
    /// 将一个 bool 属性与任何选择控件绑定在一起，并指示它应当代表哪一个 bool 状态。
    /// </summary>
    public sealed class BoolEqualsConverter : IValueConverter
    {
        /// <summary>
        /// The parameter must parse with bool.TryParse, which ignores case; a missing or
        /// unparseable parameter yields false.
        /// </summary>
        public object Convert(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        ) => value is bool boolValue && parameter is string text && bool.TryParse(text, out bool expected)
                ? boolValue == expected
                : false;

        /// <summary>
        /// Only a checked control writes back, and it writes the parameter's value, so a checked
        /// option with parameter "False" sets the source to false.
        /// </summary>
        public object? ConvertBack(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        ) => value is true && parameter is string text && bool.TryParse(text, out bool expected)
                ? expected
                : Binding.DoNothing;
    }

    /// <summary>
    /// 使常规 <see cref="Enum"/> 值与当前绑定值进行匹配。
    /// </summary>
    public sealed class EnumEqualsConverter : IValueConverter
    {
        /// <summary>
        /// Compares the value's ToString with the parameter exactly, so the parameter must match
        /// the member name including case.
        /// </summary>
        public object Convert(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        ) => value is not null && parameter is string text
                ? string.Equals(value.ToString(), text, StringComparison.Ordinal)
                : false;

        /// <summary>
        /// targetType is the source property's type; a parameter that is not a member name of it
        /// makes Enum.Parse throw.
        /// </summary>
        public object? ConvertBack(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        ) => value is true && parameter is string text ? Enum.Parse(targetType, text) : Binding.DoNothing;
    }

    /// <summary>
    /// 按当前阈值将内容区的可用宽度映射为卡片的实际列数。
    /// </summary>
    public sealed class WidthToColumnsConverter : IValueConverter
    {
        /// <summary>
        /// 达到该宽度开始使用两列布局；默认为 <c>420</c>。
        /// </summary>
        public double TwoColumnMin { get; set; } = 420d;

        /// <summary>
        /// 达到该宽度开始使用三列布局；默认为 <c>640</c>。
        /// </summary>
        public double ThreeColumnMin { get; set; } = 640d;

        /// <summary>
        /// 达到该宽度开始使用四列或更多列布局；默认为 <c>760</c>。
        /// </summary>
        public double FourColumnMin { get; set; } = 760d;

        /// <summary>
        /// 返回宽度转换器可提供的最大列数；默认为 <c>4</c>。
        /// </summary>
        public int MaxColumns { get; set; } = 4;

        public object Convert(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        )
        {
            // A non-double input, such as null, counts as width 0 and gives one column.
            double width = value is double measuredWidth ? measuredWidth : 0d;

            // With MaxColumns 5 or more, the widest band jumps straight to MaxColumns; for
            // example, MaxColumns 6 gives 6 at width 800 and 3 at width 700.
            if (MaxColumns >= 5)
            {
                return width >= FourColumnMin
                    ? MaxColumns
                    : width >= ThreeColumnMin
                        ? 3
                        : width >= TwoColumnMin
                            ? 2
                            : 1;
            }

            // Below MaxColumns 5 the result is 1 to 4, capped at MaxColumns. With the defaults,
            // width 700 gives 3 and width 760 gives 4.
            return Math.Max(1, Math.Min(MaxColumns, width >= FourColumnMin
                ? 4
                : width >= ThreeColumnMin
                    ? 3
                    : width >= TwoColumnMin
                        ? 2
                        : 1));
        }

        public object ConvertBack(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        ) => throw new NotSupportedException();
    }

    /// <summary>
    /// 把以 <c>bps</c> 表示的链接速度转换为 <c>Mbps</c> 或 <c>Gbps</c> 文案。
    /// </summary>
    public sealed class LinkSpeedConverter : IValueConverter
    {
        public object Convert(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        )
        {
            // Zero, negatives and values that are not a boxed long, including a boxed int, show a
            // dash.
            if (value is not long bitsPerSecond || bitsPerSecond <= 0)
                return "—";

            // Values under 1 Gbps use Mbps with at most one decimal in the binding culture:
            // 100_000_000 gives "100 Mbps", and 999_999_999 rounds to "1000 Mbps".
            if (bitsPerSecond < 1_000_000_000L)
                return $"{(bitsPerSecond / 1_000_000d).ToString("0.#", culture)} Mbps";

            // For example, 2_500_000_000 gives "2.5 Gbps".
            return $"{(bitsPerSecond / 1_000_000_000d).ToString("0.#", culture)} Gbps";
        }

        public object ConvertBack(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        ) => throw new NotSupportedException();
    }
}
