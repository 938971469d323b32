/*
 * Holds the two search strings as WPF dependency properties, each filled by the constructor with a
 * fixed placeholder value.
 */
using System.Windows;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class ADSearchDesignTime : DependencyObject
    {
        public ADSearchDesignTime()
        {
            this.SearchOU = "0123456789ABCDEF";
            this.SearchIndexCounter = "9999/9999";
        }

        public string SearchOU
        {
            get { return (string)GetValue(SearchOUProperty); }
            set { SetValue(SearchOUProperty, value); }
        }

        public string SearchIndexCounter
        {
            get { return (string)GetValue(SearchIndexCounterProperty); }
            set { SetValue(SearchIndexCounterProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so the default is null and no change callback runs; the
        /// constructor's values replace that default.
        /// </summary>
        public static readonly DependencyProperty SearchOUProperty =
            DependencyProperty.Register(
            "SearchOU",
            typeof(string),
            typeof(ADSearchDesignTime));

        public static readonly DependencyProperty SearchIndexCounterProperty =
            DependencyProperty.Register(
            "SearchIndexCounter",
            typeof(string),
            typeof(ADSearchDesignTime));
    }
}
