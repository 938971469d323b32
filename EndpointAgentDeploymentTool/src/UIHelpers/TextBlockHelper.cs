/*
 * Exposes a read-only attached property, IsTextTrimmed, that tells whether a TextBlock's text is
 * wider than the space it is given. The flag is not kept current continuously. A class handler
 * recomputes it each time the mouse enters any TextBlock, so the value reflects the most recent
 * hover.
 */
using System;

namespace EndpointAgentDeploymentTool.UIHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public class TextBlockHelper
    {
        /// <summary>
        /// Only holders of the key can set the value, which keeps IsTextTrimmed read-only to
        /// bindings and XAML.
        /// </summary>
        public static readonly DependencyPropertyKey IsTextTrimmedKey;
        public static readonly DependencyProperty IsTextTrimmedProperty;

        static TextBlockHelper()
        {
            IsTextTrimmedKey = DependencyProperty.RegisterAttachedReadOnly(
                "IsTextTrimmed",
                typeof(bool),
                typeof(TextBlockHelper),
                new PropertyMetadata(false));

            IsTextTrimmedProperty = IsTextTrimmedKey.DependencyProperty;

            // Passing true for handledEventsToo makes the handler run even when another handler
            // has already marked MouseEnter as handled.
            EventManager.RegisterClassHandler(
                typeof(TextBlock),
                TextBlock.MouseEnterEvent,
                new RoutedEventHandler(TextBlockHelper.OnTextBlockMouseEnter),
                true);
        }

        [AttachedPropertyBrowsableForType(typeof(TextBlock))]
        public static bool GetIsTextTrimmed(TextBlock target)
        {
            return (bool)target.GetValue(IsTextTrimmedProperty);
        }

        public static void OnTextBlockMouseEnter(object sender, EventArgs e)
        {
            var textBlock = sender as TextBlock;

            if (textBlock != null)
            {
                // Without trimming the flag is set false without measuring the text.
                SetIsTextTrimmed(
                    textBlock,
                    (textBlock.TextTrimming != TextTrimming.None) ?
                    CalculateIsTextTrimmed(textBlock) :
                    false);
            }
        }

        private static void SetIsTextTrimmed(
            DependencyObject target,
            bool value)
        {
            target.SetValue(IsTextTrimmedKey, value);
        }

        private static bool CalculateIsTextTrimmed(TextBlock textBlock)
        {
            Typeface typeface = new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);
            FormattedText formattedText = new FormattedText(textBlock.Text,
                System.Threading.Thread.CurrentThread.CurrentCulture,
                textBlock.FlowDirection, typeface, textBlock.FontSize, textBlock.Foreground);

            // The text is measured as one unwrapped line; for example, a width of 180 against an
            // ActualWidth of 150 gives true.
            return formattedText.Width > textBlock.ActualWidth;
        }
    }
}
