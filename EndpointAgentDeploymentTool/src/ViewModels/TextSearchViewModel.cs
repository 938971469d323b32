/*
 * Supplies a case-insensitive text filter for a list of endpoint machine view models, matching the
 * typed text against each machine's host name or IP address. Views bind FilterText and IsSelected,
 * which raise change notifications only when the value really changes, and read Filter to get a
 * predicate for the collection. FilterProperties names the two properties that predicate inspects.
 */
using DrameRex.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class TextSearchViewModel : NotifyPropertyChangedBase, IPredicateFilter
    {
        private string filterText;
        private bool isSelected;

        public string HintText
        {
            get
            {
                return "Search";
            }
        }

        public string FilterText
        {
            get { return filterText; }
            set
            {
                if (filterText != value)
                {
                    filterText = value;
                    FirePropertyChanged(nameof(FilterText));
                }
            }
        }

        /// <summary>
        /// A new predicate is built on each read. The text-matching lambda reads FilterText each
        /// time it runs, but the always-true lambda never looks at it, so Filter must be read again
        /// once the text goes from blank to set.
        /// </summary>
        public Predicate<object> Filter
        {
            get
            {
                // If the filter text is not set we always return true, i.e. do
                // not filter the collection.
                if (string.IsNullOrWhiteSpace(FilterText))
                {
                    return (o) => { return true; };
                }
                return (o) =>
                {
                    // Items that are not EndpointMachineViewModel keep match false, so they are
                    // hidden whenever filter text is set.
                    var svm = o as EndpointMachineViewModel;

                    bool match = false;

                    if (svm != null)
                    {
                        if (!string.IsNullOrWhiteSpace(svm.Machine.HostName))
                        {
                            // Both sides are lowercased, so the text "Web" matches the host
                            // "prod-web-01".
                            if (svm.Machine.HostName.ToLower().Contains(FilterText.ToLower()))
                            {
                                match = true;
                            }
                        }
                        // The IP address is checked only when the host name did not match, and
                        // blank fields are skipped.
                        if (!match && !string.IsNullOrWhiteSpace(svm.Machine.IPAddress))
                        {
                            if (svm.Machine.IPAddress.ToLower().Contains(FilterText.ToLower()))
                            {
                                match = true;
                            }
                        }
                    }
                    return (match);
                };
            }
        }

        public IEnumerable<string> FilterProperties
        {
            get
            {
                // These paths are relative to EndpointMachineViewModel and must stay in step with
                // the fields the Filter predicate compares.
                return (new string[] { "Machine.HostName", "Machine.IPAddress" });
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value) { isSelected = value; FirePropertyChanged(nameof(IsSelected)); }
            }
        }
    }
}
