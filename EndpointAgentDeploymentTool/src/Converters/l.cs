/*
 * Markup extension that binds a target property one-way to the Translator.Instance indexer, using
 * Text as the key.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace EndpointAgentDeploymentTool.Converters
{
    public class l : MarkupExtension
    {
        /// <summary>
        /// Lets XAML set Text through the constructor argument.
        /// </summary>
        [ConstructorArgument("Text")]
        public string Text { get; }

        public l(string text)
        {
            this.Text = text;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            Binding binding = new Binding
            {
                Mode = System.Windows.Data.BindingMode.OneWay,
                Path = new System.Windows.PropertyPath("[" + Text + "]"),
                Source = Translator.Instance
            };
            // Returns the binding's own ProvideValue result, so the target gets a binding, not a
            // fixed string.
            return binding.ProvideValue(serviceProvider);
        }
    }
}
