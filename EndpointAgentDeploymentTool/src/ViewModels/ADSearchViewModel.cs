/*
 * Searches the unit tree of ActiveDirectoryViewModel for names that contain the typed text, then
 * steps through the matches. Typing two or more characters discards old results and runs a fresh
 * search. Next and Prev move a wrapping index, expand and highlight the current unit, and refresh
 * the buttons and the "n/total" counter. Each step runs on the thread pool under searchLock, and a
 * step whose captured results no longer match the current ones returns without effect. Initialize
 * resets everything to the empty state.
 */
using Common.Logging;
using DrameRex.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class ADSearchViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Shorter text clears the search: no results, both buttons off and an empty counter.
        /// </summary>
        private const int MinNumberCharsRequired = 2;
        private static ILog Logger = LogManager.GetLogger(nameof(ADSearchViewModel));
        private readonly IMessageBox messageBox;
        private ActiveDirectoryViewModel adViewModel;
        /// <summary>
        /// -1 means no current match; the first Next step increments it to 0.
        /// </summary>
        private int currentSearchResultsIndex = -1;
        /// <summary>
        /// Null both before any search and after a search with no matches; a non-empty list is the
        /// only state in which stepping moves.
        /// </summary>
        private List<OrganizationalUnit> searchResults = null;
        private bool isSearchOUFocused;
        private string searchOU = string.Empty;
        private bool searchPrevEnabled;
        private bool searchNextEnabled;
        private string searchIndexCounter;
        private int searchSelectionStart;
        private int searchSelectionLength;
        private OrganizationalUnit currentSearchItem;
        /// <summary>
        /// Guards the results, the index and the current item, which the UI thread resets while a
        /// search step runs on the thread pool.
        /// </summary>
        private readonly object searchLock = new object();

        public string SearchOU
        {
            get => this.searchOU;
            // Every change restarts the search through SearchTextEntry, so each keystroke throws
            // away the previous matches and position.
            set
            {
                if (this.searchOU != value)
                {
                    this.searchOU = value;
                    this.FirePropertyChanged(nameof(this.SearchOU));
                    this.SearchTextEntry();
                }
            }
        }

        public AsyncCommand SearchPrevCommand { get; private set; }

        public AsyncCommand SearchNextCommand { get; private set; }

        /// <summary>
        /// Set true by the Execute methods when there is nothing to step through; Initialize sets
        /// it back to false.
        /// </summary>
        public bool IsSearchOUFocused
        {
            get => this.isSearchOUFocused;

            set
            {
                if (this.isSearchOUFocused != value)
                {
                    this.isSearchOUFocused = value;
                    this.FirePropertyChanged(nameof(this.IsSearchOUFocused));
                }
            }
        }

        public bool SearchPrevEnabled
        {
            get => this.searchPrevEnabled;
            set
            {
                if (this.searchPrevEnabled != value)
                {
                    this.searchPrevEnabled = value;
                    this.FirePropertyChanged(nameof(this.SearchPrevEnabled));
                    // Keeps the command's own enabled state in step with the bound flag.
                    this.SearchPrevCommand.ExecutionEnabled = value;
                }
            }
        }

        public bool SearchNextEnabled
        {
            get => this.searchNextEnabled;
            set
            {
                if (this.searchNextEnabled != value)
                {
                    this.searchNextEnabled = value;
                    this.FirePropertyChanged(nameof(this.SearchNextEnabled));
                    this.SearchNextCommand.ExecutionEnabled = value;
                }
            }
        }

        public string SearchIndexCounter
        {
            get => this.searchIndexCounter;
            set
            {
                if (this.searchIndexCounter != value)
                {
                    this.searchIndexCounter = value;
                    this.FirePropertyChanged(nameof(this.SearchIndexCounter));
                }
            }
        }

        public int SearchSelectionStart
        {
            get => this.searchSelectionStart;
            set
            {
                if (this.searchSelectionStart != value)
                {
                    this.searchSelectionStart = value;
                    this.FirePropertyChanged(nameof(this.SearchSelectionStart));
                }
            }
        }

        public int SearchSelectionLength
        {
            get => this.searchSelectionLength;
            set
            {
                if (this.searchSelectionLength != value)
                {
                    this.searchSelectionLength = value;
                    this.FirePropertyChanged(nameof(this.SearchSelectionLength));
                }
            }
        }

        public OrganizationalUnit CurrentSearchItem
        {
            get => this.currentSearchItem;
            // Clears the highlight on the old unit before marking the new one, so at most one unit
            // holds IsSearchSelection through this property.
            set
            {
                if (this.currentSearchItem != value)
                {
                    if (this.currentSearchItem != null)
                    {
                        this.currentSearchItem.IsSearchSelection = false;
                    }

                    this.currentSearchItem = value;

                    if (this.currentSearchItem != null)
                    {
                        this.currentSearchItem.IsSearchSelection = true;
                    }

                    this.FirePropertyChanged(nameof(this.CurrentSearchItem));
                }
            }
        }

        public ADSearchViewModel(ActiveDirectoryViewModel adViewModel, IDispatcher dispatcher, IMessageBox messageBox) : base(dispatcher)
        {
            this.adViewModel = adViewModel;
            this.messageBox = messageBox;
            // Both commands run the step methods, which return Tasks queued to the thread pool.
            this.SearchNextCommand = new AsyncCommand
            {
                Action = this.GetNextSearchItem,
                Dispatcher = dispatcher
            };
            this.SearchPrevCommand = new AsyncCommand
            {
                Action = this.GetPrevSearchItem,
                Dispatcher = dispatcher
            };
        }

        /// <summary>
        /// Clearing SearchOU already drops the results through SearchTextEntry. The lock block then
        /// also resets the index, and the remaining lines return focus, buttons and counter to the
        /// empty state.
        /// </summary>
        public void Initialize()
        {
            Logger.Debug("-----> Called Initialize");
            this.SearchOU = string.Empty;
            lock (this.searchLock)
            {
                this.searchResults = null;
                this.currentSearchResultsIndex = -1;
            }
            this.IsSearchOUFocused = false;
            this.SearchNextEnabled = false;
            this.SearchPrevEnabled = false;
            this.SearchIndexCounter = string.Empty;
        }

        /// <summary>
        /// With live results and enough text this steps forward; otherwise it focuses the search
        /// box and asks for its whole text to be selected.
        /// </summary>
        public void ExecuteNextSearch()
        {
            Logger.Debug($"-----> Called ExecuteNextSearch searchResults:{searchResults != null}");
            if (this.searchResults != null && (this.SearchOU?.Length ?? 0) >= MinNumberCharsRequired)
            {
                this.GetNextSearchItem();
            }
            else
            {
                this.IsSearchOUFocused = true;
                this.SearchSelectionLength = this.SearchOU.Length;
                this.SearchSelectionStart = 0;
            }
        }

        /// <summary>
        /// Mirrors ExecuteNextSearch for the backward direction.
        /// </summary>
        public void ExecutePrevSearch()
        {
            Logger.Debug($"-----> Called ExecutePrevSearch searchResults:{searchResults != null}");
            if (this.searchResults != null && (this.SearchOU?.Length ?? 0) >= MinNumberCharsRequired)
            {
                this.GetPrevSearchItem();
            }
            else
            {
                this.IsSearchOUFocused = true;
                this.SearchSelectionLength = this.SearchOU.Length;
                this.SearchSelectionStart = 0;
            }
        }

        /// <summary>
        /// Results are dropped under the lock, so a step already queued for the old list sees a
        /// different reference and quits. With two or more characters a Next step follows, which
        /// finds the results null and runs a new search.
        /// </summary>
        private void SearchTextEntry()
        {
            lock (this.searchLock)
            {
                this.CurrentSearchItem = null;
                this.searchResults = null;
            }

            if (this.searchOU.Length >= MinNumberCharsRequired)
            {
                this.GetNextSearchItem();
            }
            else
            {
                this.UpdateSearchNavigationControls();
            }
        }

        /// <summary>
        /// Unlike the Next step, this never builds results; when there are none it only refreshes
        /// the controls.
        /// </summary>
        private System.Threading.Tasks.Task GetPrevSearchItem()
        {
            Logger.Debug("-----> Called GetPrevSearchItem");
            // Captured on the calling thread before queuing, so the check inside the lock can tell
            // whether the text changed in between.
            var results = this.searchResults;
            return System.Threading.Tasks.Task.Run(() =>
            {
                lock (this.searchLock)
                {
                    // A step started for results that a newer text has since replaced does nothing.
                    if (results != this.searchResults)
                    {
                        return;
                    }

                    if (this.searchResults != null && this.searchResults.Any())
                    {
                        this.currentSearchResultsIndex--;
                        // Wraps from the first match to the last: with three matches at index 0,
                        // the index becomes -1 and then 2, and the counter reads 3/3.
                        if (currentSearchResultsIndex < 0)
                        {
                            this.currentSearchResultsIndex = this.searchResults.Count - 1;
                        }

                        var item = this.searchResults[currentSearchResultsIndex];

                        if (item != null) 
                        {
                            item.IsExpanded = true;
                            this.CurrentSearchItem = item;
                        }
                    }

                    this.UpdateSearchNavigationControls();
                }
            });
        }

        private System.Threading.Tasks.Task GetNextSearchItem()
        {
            Logger.Debug("-----> Called GetNextSearchItem");
            var results = this.searchResults;
            return System.Threading.Tasks.Task.Run(() =>
            {
                lock (this.searchLock)
                {
                    // A step started for results that a newer text has since replaced does nothing.
                    if (results != this.searchResults)
                    {
                        return;
                    }

                    // First step after a text change: builds the match list from the whole tree,
                    // turns an empty list into null, and leaves the index at -1 so the increment
                    // below lands on the first match.
                    if (this.searchResults == null)
                    {
                        Logger.Debug("-----> Looking for " + this.SearchOU);
                        this.searchResults = this.SearchTree(this.SearchOU, this.adViewModel.OUs);
                        Logger.Debug($"-----> Total items found: '{this.searchResults.Count()}'");
                        this.currentSearchResultsIndex = this.searchResults.Count();
                        if (!this.searchResults.Any())
                        {
                            this.searchResults = null;
                        }

                        this.currentSearchResultsIndex = -1;
                    }

                    if (this.searchResults != null && this.searchResults.Any())
                    {
                        this.currentSearchResultsIndex++;
                        // Wraps past the end: with three matches at index 2, the index becomes 3
                        // and then 0, and the counter shows 1/3.
                        if (this.currentSearchResultsIndex >= this.searchResults.Count)
                        {
                            this.currentSearchResultsIndex = 0;
                        }

                        var item = this.searchResults[this.currentSearchResultsIndex];
                        if (item != null)
                        {
                            item.IsExpanded = true;
                            this.CurrentSearchItem = item;
                        }
                    }

                    // Runs inside the lock on the pool thread, so the change notifications it
                    // raises come from that thread.
                    this.UpdateSearchNavigationControls();
                }
            });
        }

        /// <summary>
        /// Case-insensitive match anywhere in the name under the invariant culture, so "es" matches
        /// both "Sales" and "Research".
        /// </summary>
        private bool ContainsSubstring(OrganizationalUnit ou, string target)
        {
            return ou.Name.IndexOf(target, StringComparison.InvariantCultureIgnoreCase) != -1;
        }

        /// <summary>
        /// Walks depth-first, parent before children, in tree order; a matching unit comes before
        /// any matching descendants, and each match is listed once per place it occurs in the tree.
        /// </summary>
        private List<OrganizationalUnit> SearchTree(string target, IEnumerable<OrganizationalUnit> root)
        {
            var result = new List<OrganizationalUnit>();

            foreach (var ou in root)
            {
                if (this.ContainsSubstring(ou, target))
                {
                    result.Add(ou);
                }

                if (ou.Children.Any())
                {
                    result.AddRange(this.SearchTree(target, ou.Children));
                }
            }

            return result;
        }

        /// <summary>
        /// Sets one of three states. Under two characters both buttons are off and the counter is
        /// empty. Enough text with no matches shows 0/0. Otherwise both buttons are on and the
        /// counter shows the one-based position over the total, such as 2/5 for index 1 of five
        /// matches.
        /// </summary>
        private void UpdateSearchNavigationControls()
        {
            if (this.SearchOU.Length >= MinNumberCharsRequired)
            {
                if (this.searchResults != null && this.searchResults.Any())
                {
                    int total = this.searchResults.Count();
                    int index = this.currentSearchResultsIndex + 1;
                    this.SearchNextEnabled = true;
                    this.SearchPrevEnabled = true;
                    this.SearchIndexCounter = string.Format("{0}/{1}", index, total);
                }
                else
                {
                    this.SearchNextEnabled = false;
                    this.SearchPrevEnabled = false;
                    this.SearchIndexCounter = "0/0";
                }
            }
            else
            {
                this.SearchNextEnabled = false;
                this.SearchPrevEnabled = false;
                this.SearchIndexCounter = string.Empty;
            }

            Logger.Debug(
                $"Index: {currentSearchResultsIndex} SearchResults: {searchResults?.Count ?? 0} range: {SearchIndexCounter} Prev={searchPrevEnabled} Next={searchNextEnabled}");
        }
    }
}
