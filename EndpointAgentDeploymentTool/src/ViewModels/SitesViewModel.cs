/*
 * Backs the customer picker. It lists the service's customers sorted by company name and filters
 * them through the WPF default collection view as the search text changes. Choosing a customer
 * runs the login command. Every read of Customers rebuilds the list, so RefreshCustomers only
 * raises the change and lets the binding pull fresh data. The login command exchanges a customer
 * id for a token, then either fills the shared login view model or signs the user out.
 */
using DrameRex.Domain;
using DrameRex.Domain.DataContract;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace EndpointAgentDeploymentTool.ViewModels
{
    public class SitesViewModel : NotifyPropertyChangedBase
    {
        private ActionWithParam<OneViewCustomer> loginCommand;
        private readonly IOneViewService oneViewService;
        private readonly ILoginViewModel loginViewModel;
        private readonly INebulaCommunication nebulaCommunication;
        private readonly INavHost navHost;
        /// <summary>
        /// Replaced with a new sorted list on each Customers read. The filter is attached to the
        /// default view of whichever list is current.
        /// </summary>
        private List<OneViewCustomer> customers = new List<OneViewCustomer>();
        private string searchText = string.Empty;
        private string selectedName = string.Empty;

        public SitesViewModel(IOneViewService oneViewService, ILoginViewModel loginViewModel, INebulaCommunication nebulaCommunication, INavHost navHost)
        {
            this.oneViewService = oneViewService;
            this.loginViewModel = loginViewModel;
            this.nebulaCommunication = nebulaCommunication;
            this.navHost = navHost;
        }

        public List<OneViewCustomer> Customers
        {
            get
            {
                // When the service has no customers, the previous list is returned unchanged.
                if (oneViewService.Customers != null)
                {
                    customers.Clear();
                    foreach (var cust in oneViewService.Customers)
                    {
                        customers.Add(cust);
                    }
                    // Sorting builds a new list object rather than reordering the old one in
                    // place.
                    customers = customers.OrderBy(o => o.CompanyName).ToList();
                    // The new list has a view of its own, so an active search is applied to it.
                    if (!string.IsNullOrEmpty(this.searchText))
                    {
                        this.ApplySearchFilters();
                    }
                }
                return customers;
            }
        }

        public ActionWithParam<OneViewCustomer> LoginCommand
        {
            get
            {
                // Created on first read and reused from then on.
                if (loginCommand == null)
                {
                    loginCommand = new ActionWithParam<OneViewCustomer>(ExecuteLoginCommand);
                }
                return loginCommand;
            }
        }

        public string SearchText
        {
            get
            {
                return this.searchText;
            }
            set
            {
                // Equal text returns early, so there is no re-filter and no notification.
                if (this.searchText == value)
                {
                    return;
                }

                this.searchText = value;
                // The filter is applied before the change is announced. An empty search string
                // matches every customer, because IndexOf of an empty string returns 0.
                this.ApplySearchFilters();
                this.OnPropertyChanged("SearchText");
            }
        }

        public string SelectedName
        {
            get
            {
                return selectedName;
            }
            set
            {
                selectedName = value;
                this.OnPropertyChanged("SelectedName");
            }
        }

        /// <summary>
        /// Raises Customers so bound views read the getter again, which rebuilds and re-sorts the
        /// list from the service.
        /// </summary>
        public void RefreshCustomers()
        {
            OnPropertyChanged("Customers");
        }

        /// <summary>
        /// Exchanges the customer's id for a token. On success it copies the account token and the
        /// service's login details into the shared login view model, and the authentication flags
        /// are set only after those fields. On failure it stores a timeout message and signs out
        /// through the navigation host.
        /// </summary>
        private async void ExecuteLoginCommand(OneViewCustomer customer)
        {
            bool result = await oneViewService.GetNebulaUserToken(customer.Id);
            if (result)
            {
                var accountInfo = await nebulaCommunication.GetAccountInformation();
                loginViewModel.AccountToken = accountInfo.AccountToken;
                loginViewModel.DisplayName = oneViewService.NebulaLoginInfo.DisplayName;
                loginViewModel.Role = oneViewService.NebulaLoginInfo.Role;
                loginViewModel.AccountId = oneViewService.NebulaLoginInfo.AccountId;
                SelectedName = customer.CompanyName;
                loginViewModel.IsAuthenticated = true;
                loginViewModel.IsOneViewAuthenticated = false;
            }
            else
            {
                loginViewModel.AuthError = "Session has timed out. Please sign in again.";
                this.navHost.SignOut();
            }
        }

        private void ApplySearchFilters()
        {
            // Uses the default view of the current list instance. A list that Customers has since
            // replaced has a different view.
            var view = CollectionViewSource.GetDefaultView(customers);
            if (view != null)
            {
                view.Filter = FilterPredicate;
            }
        }

        /// <summary>
        /// Keeps a customer whose company name, full name or email contains the search text,
        /// ignoring case, checked in that order. A non-customer item produces null, and null &gt;=
        /// 0 is false, so such an item is excluded.
        /// </summary>
        private bool FilterPredicate(object item)
        {
            var customer = item as OneViewCustomer;

            if (customer?.CompanyName.IndexOf(this.searchText, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (customer?.FullName.IndexOf(this.searchText, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (customer?.Email.IndexOf(this.searchText, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }
    }
}
